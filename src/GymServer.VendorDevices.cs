/*
 * Validates and applies door-controller settings, lists and opens configured doors, sends a
 * member's permissions to a device, and runs a read-only ZKTeco connection probe.
 * ValidateVendorConfig checks the raw settings dictionary, then ApplyVendorConfig copies it onto a
 * Device, which VendorDoors, VendorOpen and VendorSync then use. Door commands and permission
 * sends are logged and saved before the device is contacted, then logged and saved again on
 * acceptance or failure. This way the audit trail keeps the attempt even when its outcome is
 * unknown. Akuvox devices take their own validation and API path, and the other listed adapters go
 * through VendorSdk.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
partial class GymServer
{
    static readonly byte[] GymRememberedSignInPurpose = Encoding.UTF8.GetBytes("BRARANIX GYM remembered staff sessions");
    /// <summary>
    /// Matches compares only host and port, so two devices that differ only in adapter or transport
    /// still match.
    /// </summary>
    private sealed class DeviceConnection { public string Id, Host; public int Port; public DateTime CheckedAt; public bool Matches(Device device) => Host == device.host && Port == device.port; public string Status = "checking"; }
    private sealed class GymRememberedSignIn { public string tokenHash; public string name; public string credential; public long expiresUtcTicks; }
    /// <summary>
    /// Throws with a user-facing message at the first rule that fails. Adapters outside the list
    /// pass without checks, and ApplyVendorConfig then treats them as ZKTeco.
    /// </summary>
    static void ValidateVendorConfig(Dictionary<string, object> b, string adapter)
    {
        // Akuvox returns here before the generic checks, so the "akuvox" entry in the list below
        // is never reached by this method.
        if (adapter == "akuvox") { ValidateAkuvoxConfig(b, false); return; }
        if (!new[] { "dahua-sdk","hik-sdk","hik-isapi","akuvox" }.Contains(adapter)) return;
        if (!int.TryParse(S(b, "port"), out var port) || port < 1 || port > 65535) throw new Exception("Enter the device's configured port (1–65535).");
        if (!System.Text.RegularExpressions.Regex.IsMatch(S(b, "host"), @"^[A-Za-z0-9][A-Za-z0-9.:-]{0,127}$") || Uri.CheckHostName(S(b, "host")) == UriHostNameType.Unknown) throw new Exception("Enter the device IP address or host name without a URL or port.");
        // The password may be empty, because ApplyVendorConfig can keep a stored secret in that
        // case.
        if (S(b, "username").Length < 1 || S(b, "username").Length > 63 || S(b, "password").Length > 63) throw new Exception("Enter a valid SDK account; username and password support up to 63 characters.");
        if (!int.TryParse(S(b, "doorCount"), out var doors) || doors < 1 || doors > 32) throw new Exception("Configure 1–32 doors for this profile.");
        if (!System.Text.RegularExpressions.Regex.IsMatch(S(b, "doorRights"), @"^[0-9, ]{1,100}$")) throw new Exception("Enter the allowed member door numbers.");
        var requestedNames = DoorNames(b);
        // For example, doorCount 2 with three names fails.
        if (requestedNames.Length > doors || requestedNames.Any(n => n.Length > 80)) throw new Exception("Provide up to one name per door, at most 80 characters each.");
        if (!System.Text.RegularExpressions.Regex.IsMatch(S(b, "planTemplate"), @"^[0-9]{1,3}$")) throw new Exception("Enter the device's existing access-plan template number.");
        // This is required for every SDK adapter that reaches this check, not only Dahua.
        if (!int.TryParse(S(b, "timeSection"), out var timeSection) || timeSection < 0 || timeSection > 255) throw new Exception("Dahua time-section number must be 0–255.");
        if (adapter == "hik-isapi" && !new[] { "http","https" }.Contains(S(b, "transport"))) throw new Exception("Choose HTTP or HTTPS.");
        var validation = new Device { doorRights = S(b, "doorRights"), doorCount = doors };
        // VendorSdk.Rights runs on a throwaway Device that holds only the rights and the door
        // count. Any exception it raises aborts validation.
        VendorSdk.Rights(validation);
    }
    /// <summary>
    /// Host is compared case-insensitively and the other fields exactly. The result decides whether
    /// the stored secret belongs to the same endpoint.
    /// </summary>
    static bool SameVendorEndpoint(Device d, string adapter, string host, int port, string transport) => d.adapter == adapter && string.Equals(d.host, host, StringComparison.OrdinalIgnoreCase) && d.port == port && d.transport == transport;
    /// <summary>
    /// Assumes ValidateVendorConfig has passed, because int.Parse throws on a missing or bad port
    /// or door count.
    /// </summary>
    static void ApplyVendorConfig(Device d, Dictionary<string, object> b, string adapter)
    {
        var host = S(b, "host").Trim();
        var transport = S(b, "transport");
        // For non-vendor adapters only manufacturer and fingerprint change, and every other field
        // is left as it was.
        if (!new[] { "dahua-sdk","hik-sdk","hik-isapi","akuvox" }.Contains(adapter)) { d.manufacturer = "ZKTeco"; d.akuCertificateFingerprint = ""; return; }
        var port = int.Parse(S(b, "port"));
        var preserveSecret = SameVendorEndpoint(d, adapter, host, port, transport);
        var username = S(b, "username");
        var secret = S(b, "password");
        var preserveUsername = preserveSecret && string.Equals(d.username, username, StringComparison.Ordinal);
        // The fingerprint is kept only for Akuvox over HTTPS. An explicitly sent value wins;
        // otherwise the old one survives only if the endpoint is unchanged.
        if (adapter != "akuvox" || transport != "https") d.akuCertificateFingerprint = "";
        else if (b.ContainsKey("akuCertificateFingerprint")) d.akuCertificateFingerprint = AkuvoxHttps.NormalizeFingerprint(S(b, "akuCertificateFingerprint"));
        else if (!preserveSecret) d.akuCertificateFingerprint = "";
        d.manufacturer = adapter == "akuvox" ? "Akuvox" : adapter == "dahua-sdk" ? "Dahua" : "Hikvision";
        d.host = host; d.port = port; d.username = username;
        // A blank password keeps the stored secret, except when Akuvox is involved and the
        // endpoint or username changed. For example, if an Akuvox host changes and the password is
        // left blank, the secret becomes "".
        if (secret != "" || (!preserveUsername && (adapter == "akuvox" || d.adapter == "akuvox"))) d.secret = secret;
        d.transport = transport; d.doorCount = int.Parse(S(b, "doorCount")); d.doorNames = DoorNames(b);
        d.doorRights = S(b, "doorRights"); d.planTemplate = S(b, "planTemplate");
        d.timeSection = adapter == "akuvox" ? 255 : int.Parse(S(b, "timeSection"));
    }

    /// <summary>
    /// A name falls back to "Door n". Positions step by 130 (0, 130, 260). A door is selected if
    /// any comma-separated entry parses to its number, so "1, 3" selects doors 1 and 3.
    /// </summary>
    object VendorDoors(Device d, bool isDemo = false) => new { isDemo, unit = d.adapter == "akuvox" ? "seconds" : "device", doors = Enumerable.Range(1, d.doorCount).Select(i => new { id = i.ToString(), name = d.doorNames.ElementAtOrDefault(i - 1) ?? "Door " + i, position = (i - 1) * 130, selected = d.doorRights.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x.Trim(), out var n) && n == i).Contains(true) }).ToArray() };
    static int VendorDoorNumber(Device d, string id)
    {
        if (!int.TryParse(id, out var door) || door < 1 || door > d.doorCount) throw new Exception("Select a configured door on this device.");
        return door;
    }
    /// <summary>
    /// Seconds reaches only the Akuvox call; SDK devices use their own configured duration.
    /// </summary>
    object VendorOpen(Device d, string id, Session u, int seconds = 3)
    {
        var door = VendorDoorNumber(d, id);
        // Logging and saving come before the device call, so the start entry persists even if the
        // call never returns.
        Log(u.name, "Door command started", d.id + "/" + id, d.name + (d.adapter == "akuvox" ? " / " + seconds + " seconds" : " / device-configured opening duration"));
        Save();
        try {
            // On any exception the catch logs an unknown outcome, saves, and rethrows without
            // retrying.
            if (d.adapter == "akuvox") AkuvoxApi.Open(d, door, seconds); else VendorSdk.Open(d, door);
            Log(u.name, "Door command accepted by device", d.id + "/" + id, "Physical opening not independently verified"); Save();
            return new { message = d.adapter == "akuvox" ? "Akuvox accepted the timed relay trigger. Physical door opening is not independently verified." : "Device SDK/API accepted the open command. Opening duration follows the device configuration. Verify the sensor or the physical door." };
        } catch { Log(u.name, "Door outcome unknown", d.id + "/" + id, "No automatic retry; check device state"); Save(); throw; }
    }
    object VendorSync(Device d, Member m, Session u)
    {
        // A member with any qr or nfc method is refused entirely, even if they also have other
        // methods.
        if (m.methods.Any(x => x == "qr" || x == "nfc")) throw new Exception("Identification method is not configured for this connection.");
        // Akuvox is exempt, so its secret may be empty here.
        if (d.secret == "" && d.adapter != "akuvox") throw new Exception("Save the device account password first.");
        // The "Sending" state is saved before the device call, so a crash leaves the outcome
        // visibly unknown.
        BeginDelivery(m, d); Log(u.name, "Permission send started", m.id, d.manufacturer + " / " + d.name); m.sync = "Sending · outcome unknown"; Save();
        // On failure the catch marks the delivery unknown through UnknownDelivery, saves, and
        // rethrows.
        try { VendorSdk.Sync(d, m); m.sync = "Device accepted · access unverified"; Log(u.name, "Permission accepted by device", m.id, "Verify membership dates and enrolled credentials on hardware"); Save(); return CompleteDelivery(m, d, u, true); }
        catch { UnknownDelivery(m, d); m.sync = "Unknown · verify before retry"; Log(u.name, "Permission outcome unknown", m.id, "Verify terminal before retrying; partial writes may exist"); Save(); throw; }
    }
    object ProbeZk(Dictionary<string,object> b, Session u)
    {
        Require(u, "admin");
        // Only IPv4 literals are accepted; host names and IPv6 are rejected.
        if (!IPAddress.TryParse(S(b,"host"), out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !int.TryParse(S(b,"port"), out var port) || port < 1 || port > 65535) throw new Exception("Enter a valid device IPv4 address and port.");
        var bytes = ip.GetAddressBytes();
        if (!(bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31))) throw new Exception("Use a private LAN device address.");
        // The confirmation must be exactly "True" or "true".
        if (S(b,"confirm") != "True" && S(b,"confirm") != "true") throw new Exception("Confirm the read-only live test.");
        string ping = "", tcp = "", detail = ""; bool connected = false;
        try { using var p = new System.Net.NetworkInformation.Ping(); ping = p.Send(ip, 1500).Status.ToString(); } catch(Exception e) { ping = "Unavailable: " + e.GetType().Name; }
        // If the connect task faults, Wait throws AggregateException, so InnerException exposes
        // the socket error type. GetResult surfaces a fault on a connect that completed in time.
        try { using var client = new TcpClient(); var connect = client.ConnectAsync(ip, port); tcp = connect.Wait(2500) ? "Open" : "Timeout"; if(tcp == "Open") connect.GetAwaiter().GetResult(); } catch(Exception e) { tcp = "No TCP connection: " + (e.InnerException ?? e).GetType().Name; }
        var helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZK-Probe.exe");
        if (File.Exists(helper))
        {
            // The host passes the IPv4 check above, so the argument string holds no spaces.
            var psi = new ProcessStartInfo(helper, S(b,"host") + " " + port) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            // Reading standard output starts before waiting, so a full output pipe cannot stall
            // the helper until the timeout.
            using var proc = Process.Start(psi); var output = proc.StandardOutput.ReadToEndAsync();
            // After 15 seconds the helper is killed and its output is not parsed. If the JSON
            // lacks "detail", the lookup throws and the catch reports no valid result.
            if (!proc.WaitForExit(15000)) { proc.Kill(); detail = "SDK handshake timed out. No write or door command sent."; }
            else try { var r = Json().Deserialize<Dictionary<string,object>>(output.Result.Trim()); connected = r.ContainsKey("connected") && Convert.ToBoolean(r["connected"]); detail = Convert.ToString(r["detail"]); }
            catch { connected = false; detail = "SDK helper returned no valid result."; }
        } else detail = "SDK test helper is missing.";
        // Only a read-only test entry is logged; nothing is written to the device.
        Log(u.name, "Read-only ZKTeco connection test", S(b,"host") + ":" + port, "ICMP=" + ping + "; TCP=" + tcp + "; SDK connected=" + connected);
        Save();
        // Time is local time in sortable format. Success is reported only when the helper's
        // connected flag is true.
        return new { host = S(b,"host"), port, ping, tcp, sdk = detail, connected, live = true, time = DateTime.Now.ToString("s"), message = connected ? "SDK connection established. Hardware functions remain untested." : "No SDK connection was established. Ping alone does not confirm SDK/API access." };
    }

}
