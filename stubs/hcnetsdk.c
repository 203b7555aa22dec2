/*
 * Stand-in for Hikvision's HCNetSDK native library, for trying and testing only (not part of the
 * program). It exports only the functions that src/VendorSdk.cs calls. NET_DVR_Login_V30 logs in
 * to the Hikvision terminal stand-in (stubs/hikvision_terminal.py) on its SDK port, and
 * NET_DVR_STDXMLConfig forwards each ISAPI pass-through request to it over that port:
 *   LOGIN user password\n            -> OK session\n | ERR code\n
 *   REQ session method url length\n body -> RES status length\n body | ERR code\n
 * Built by stubs/build-sdk.sh into stubs/out/libHCNetSDK.so.
 */
#include <arpa/inet.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef struct { uint32_t dwSize; void *lpRequestUrl; uint32_t dwRequestUrlLen; void *lpInBuffer; uint32_t dwInBufferSize; uint32_t dwRecvTimeOut;
                 uint8_t byForceEncrpt, byNumOfMultiPart, byMIMEType, byRes1; uint32_t dwSendTimeOut; uint8_t byRes[24]; } NET_DVR_XML_CONFIG_INPUT;
typedef struct { uint32_t dwSize; void *lpOutBuffer; uint32_t dwOutBufferSize, dwReturnedXMLSize; void *lpStatusBuffer; uint32_t dwStatusSize; uint8_t byRes[32]; } NET_DVR_XML_CONFIG_OUTPUT;

enum { NET_DVR_PASSWORD_ERROR = 1, NET_DVR_NOINIT = 3, NET_DVR_NETWORK_FAIL_CONNECT = 7, NET_DVR_NETWORK_RECV_TIMEOUT = 10,
       NET_DVR_PARAMETER_ERROR = 17, NET_DVR_USERNOTEXIST = 47, NET_DVR_ISAPI_ERROR = 23 };
#define MAX_USERS 64
static struct { int used; char host[256]; int port; char session[64]; } users[MAX_USERS];
static int initialised, last_error;

int NET_DVR_Init(void) { initialised = 1; return 1; }
int NET_DVR_Cleanup(void) { initialised = 0; memset(users, 0, sizeof users); return 1; }
unsigned int NET_DVR_GetSDKVersion(void) { return (6u << 24) | (1u << 16) | (9u << 8) | 48u; }
unsigned int NET_DVR_GetLastError(void) { return (unsigned int)last_error; }

static int dial(const char *host, int port) {
    struct addrinfo hints = {0}, *found; char service[16]; int fd = -1;
    hints.ai_socktype = SOCK_STREAM; snprintf(service, sizeof service, "%d", port);
    if (getaddrinfo(host, service, &hints, &found) != 0) return -1;
    for (struct addrinfo *a = found; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        struct timeval t = {10, 0};
        setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &t, sizeof t);
        if (fd >= 0 && connect(fd, a->ai_addr, a->ai_addrlen) != 0) { close(fd); fd = -1; }
    }
    freeaddrinfo(found);
    return fd;
}
static int send_all(int fd, const void *data, size_t size) {
    for (const char *p = data; size > 0;) { ssize_t n = send(fd, p, size, 0); if (n <= 0) return 0; p += n; size -= (size_t)n; }
    return 1;
}
static int read_line(int fd, char *line, size_t size) {
    size_t i = 0;
    while (i + 1 < size) { char c; if (recv(fd, &c, 1, 0) != 1) return 0; if (c == '\n') break; line[i++] = c; }
    line[i] = 0; return 1;
}
static int read_all(int fd, char *data, size_t size) {
    for (size_t got = 0; got < size;) { ssize_t n = recv(fd, data + got, size - got, 0); if (n <= 0) return 0; got += (size_t)n; }
    return 1;
}

int NET_DVR_Login_V30(const char *ip, unsigned short port, const char *user, const char *password, void *device_info) {
    char line[256]; int fd, slot;
    if (!initialised) { last_error = NET_DVR_NOINIT; return -1; }
    for (slot = 0; slot < MAX_USERS && users[slot].used; slot++) {}
    if (slot == MAX_USERS || strlen(ip) >= sizeof users[0].host) { last_error = NET_DVR_PARAMETER_ERROR; return -1; }
    if ((fd = dial(ip, port)) < 0) { last_error = NET_DVR_NETWORK_FAIL_CONNECT; return -1; }
    snprintf(line, sizeof line, "LOGIN %s %s\n", user, password);
    int ok = send_all(fd, line, strlen(line)) && read_line(fd, line, sizeof line);
    close(fd);
    if (!ok) { last_error = NET_DVR_NETWORK_RECV_TIMEOUT; return -1; }
    if (strncmp(line, "OK ", 3) != 0) { last_error = strncmp(line, "ERR ", 4) == 0 ? atoi(line + 4) : NET_DVR_PASSWORD_ERROR; return -1; }
    if (device_info) memset(device_info, 0, 80);
    users[slot].used = 1; users[slot].port = port;
    snprintf(users[slot].host, sizeof users[slot].host, "%s", ip);
    snprintf(users[slot].session, sizeof users[slot].session, "%s", line + 3);
    return slot;
}
int NET_DVR_Logout(int user) {
    if (user < 0 || user >= MAX_USERS || !users[user].used) { last_error = NET_DVR_USERNOTEXIST; return 0; }
    users[user].used = 0; return 1;
}

/* The request line is "METHOD URL\r\n"; the reply body goes to the output buffer, or to the status
   buffer when the terminal answers with an error status. */
int NET_DVR_STDXMLConfig(int user, NET_DVR_XML_CONFIG_INPUT *in, NET_DVR_XML_CONFIG_OUTPUT *out) {
    char request[2048], method[16], url[2000], line[128]; int fd, status; unsigned long length;
    if (user < 0 || user >= MAX_USERS || !users[user].used) { last_error = NET_DVR_USERNOTEXIST; return 0; }
    if (!in || !out || in->dwRequestUrlLen >= sizeof request) { last_error = NET_DVR_PARAMETER_ERROR; return 0; }
    memcpy(request, in->lpRequestUrl, in->dwRequestUrlLen); request[in->dwRequestUrlLen] = 0;
    if (sscanf(request, "%15s %1999s", method, url) != 2) { last_error = NET_DVR_PARAMETER_ERROR; return 0; }
    if ((fd = dial(users[user].host, users[user].port)) < 0) { last_error = NET_DVR_NETWORK_FAIL_CONNECT; return 0; }
    char head[2200];
    snprintf(head, sizeof head, "REQ %s %s %s %u\n", users[user].session, method, url, in->lpInBuffer ? in->dwInBufferSize : 0u);
    int ok = send_all(fd, head, strlen(head)) && (!in->lpInBuffer || send_all(fd, in->lpInBuffer, in->dwInBufferSize)) && read_line(fd, line, sizeof line);
    if (!ok) { close(fd); last_error = NET_DVR_NETWORK_RECV_TIMEOUT; return 0; }
    if (strncmp(line, "ERR ", 4) == 0) { close(fd); last_error = atoi(line + 4); return 0; }
    if (sscanf(line, "RES %d %lu", &status, &length) != 2) { close(fd); last_error = NET_DVR_NETWORK_RECV_TIMEOUT; return 0; }
    char *body = malloc(length + 1);
    ok = body && read_all(fd, body, length);
    close(fd);
    if (!ok) { free(body); last_error = NET_DVR_NETWORK_RECV_TIMEOUT; return 0; }
    body[length] = 0;
    if (status >= 400) {
        if (out->lpStatusBuffer && out->dwStatusSize) snprintf(out->lpStatusBuffer, out->dwStatusSize, "%s", body);
        free(body); last_error = NET_DVR_ISAPI_ERROR; return 0;
    }
    if (length > out->dwOutBufferSize) { free(body); last_error = NET_DVR_PARAMETER_ERROR; return 0; }
    memcpy(out->lpOutBuffer, body, length); out->dwReturnedXMLSize = (uint32_t)length;
    free(body); return 1;
}
