/*
 * Collects credentials at a Hikvision terminal over its web port with ISAPI: a card read at the
 * terminal, a face or a fingerprint captured there for a member, or a face photo stored for the
 * member. hik-isapi devices use their own port and transport; hik-sdk devices the web port given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
/// <summary>
/// Every call goes through a temporary Device built by Web, so the stored Device is never changed.
/// </summary>
static class TerminalEnrollment
{
    /// <summary>
    /// The port is always webPort. A hik-isapi device keeps its own transport, and any other device
    /// uses HTTPS only on port 443. For example, a hik-sdk device with webPort 80 uses HTTP, and
    /// with webPort 443 it uses HTTPS.
    /// </summary>
    static Device Web(Device d, int webPort) { return new Device { id = d.id, adapter = "hik-isapi", host = d.host, port = webPort, username = d.username, secret = d.secret, transport = d.adapter == "hik-isapi" ? d.transport : webPort == 443 ? "https" : "http" }; }
    /// <summary>
    /// Elements match on local name, so XML namespaces are ignored. The first match wins, and "" is
    /// returned when none is found. Malformed XML makes XDocument.Parse throw.
    /// </summary>
    static string Field(string xml, string name) { return XDocument.Parse(xml).Root.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault() ?? ""; }
    internal static object Capabilities(Device d, int webPort)
    {
        var xml = VendorSdk.Isapi(Web(d, webPort), "GET", "/ISAPI/AccessControl/capabilities", null);
        // A flag is true only when the element text is exactly "true", so a missing element reads
        // as false.
        return new { card = Field(xml, "isSupportCaptureCardInfo") == "true", face = Field(xml, "isSupportCaptureFace") == "true", fingerprint = Field(xml, "isSupportCaptureFingerPrint") == "true" };
    }
    /// <summary>
    /// Any method other than "card" or "fingerprint" takes the face path. A null photo means the
    /// face is captured at the terminal.
    /// </summary>
    internal static TerminalBiometricResult Collect(Device d, int webPort, string method, Member member, int finger, byte[] photo)
    {
        var web = Web(d, webPort);
        if (method == "card")
        {
            var card = VendorSdk.Json(web, "GET", "/ISAPI/AccessControl/CaptureCardInfo?format=json", null);
            // The as cast yields null when CardInfo is not a dictionary, and the method then
            // throws.
            var info = card.ContainsKey("CardInfo") ? card["CardInfo"] as Dictionary<string, object> : null;
            string number = info == null ? "" : AkuvoxApi.Text(info, "cardNo");
            if (number == "") throw new Exception("The terminal did not read a card.");
            // Nothing is written to the terminal here; enrolled only reports that a card number
            // was read.
            return new TerminalBiometricResult { enrolled = true, message = "Card " + number + " read at the terminal." };
        }
        if (method == "fingerprint")
        {
            var held = VendorSdk.Json(web, "POST", "/ISAPI/AccessControl/FingerPrintUpload?format=json", new { FingerPrintCond = new { searchID = Guid.NewGuid().ToString("N"), employeeNo = member.id, fingerPrintID = finger } });
            var list = held.ContainsKey("FingerPrintInfo") ? held["FingerPrintInfo"] as Dictionary<string, object> : null;
            // The terminal is checked first, so an existing fingerprint for this finger number is
            // never overwritten. Any status other than "OK" moves on to capture.
            if (list != null && AkuvoxApi.Text(list, "status") == "OK") return new TerminalBiometricResult { alreadyPresent = true, message = "Finger " + finger + " is already enrolled for this member. Existing credential kept." };
            var data = Field(VendorSdk.Isapi(web, "POST", "/ISAPI/AccessControl/CaptureFingerPrint", "<CaptureFingerPrintCond><fingerNo>" + finger + "</fingerNo></CaptureFingerPrintCond>"), "fingerData");
            if (data == "") throw new Exception("The terminal did not capture a fingerprint.");
            // The captured fingerData is passed on as returned, without decoding.
            VendorSdk.Json(web, "POST", "/ISAPI/AccessControl/FingerPrintDownload?format=json", new { FingerPrintCfg = new { employeeNo = member.id, enableCardReader = new[] { 1 }, fingerPrintID = finger, fingerType = "normalFP", fingerData = data } });
            return new TerminalBiometricResult { enrolled = true, message = "Finger " + finger + " enrolled at the terminal." };
        }
        // The search uses library FDID "1" and member.id, the same values Upload writes, so a face
        // stored earlier is found here.
        var faces = VendorSdk.Json(web, "POST", "/ISAPI/Intelligent/FDLib/FDSearch?format=json", new { searchResultPosition = 0, maxResults = 1, faceLibType = "blackFD", FDID = "1", FPID = member.id });
        // Only "0" or an empty value lets enrollment continue; for example, "1" keeps the existing
        // face.
        if (AkuvoxApi.Text(faces, "totalMatches") != "0" && AkuvoxApi.Text(faces, "totalMatches") != "") return new TerminalBiometricResult { alreadyPresent = true, message = "Already registered on this device. Existing credential kept." };
        if (photo == null)
        {
            var captured = Field(VendorSdk.Isapi(web, "POST", "/ISAPI/AccessControl/CaptureFaceData", "<CaptureFaceDataCond><captureInfrared>false</captureInfrared><dataType>binary</dataType></CaptureFaceDataCond>"), "faceData");
            if (captured == "") throw new Exception("The terminal did not capture a face.");
            // Convert.FromBase64String throws FormatException when faceData is not valid Base64.
            photo = Convert.FromBase64String(captured);
        }
        Upload(web, member, photo);
        return new TerminalBiometricResult { enrolled = true, message = "Face enrollment confirmed by the terminal." };
    }
    /// <summary>
    /// Stores the face picture for the member in the terminal's face library: a multipart request
    /// with the record as JSON and the JPEG.
    /// </summary>
    static void Upload(Device web, Member member, byte[] jpeg)
    {
        // A new boundary is made for each request, so it is very unlikely to appear inside the
        // JPEG bytes.
        string boundary = "gym" + Guid.NewGuid().ToString("N"), record = GymServer.Json().Serialize(new { faceLibType = "blackFD", FDID = "1", FPID = member.id });
        // The head ends with the blank line that opens the image part, and the tail closes the
        // body with the final "--" boundary.
        byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"FaceDataRecord\"\r\nContent-Type: application/json\r\n\r\n" + record + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"img\"; filename=\"face.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n"), tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
        // The JPEG bytes go into the body raw, between head and tail, with no text encoding.
        var body = head.Concat(jpeg).Concat(tail).ToArray();
        VendorSdk.Isapi(web, "POST", "/ISAPI/Intelligent/FDLib/FaceDataRecord?format=json", body, "multipart/form-data; boundary=" + boundary);
    }
}
