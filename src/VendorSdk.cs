/*
 * Talks to the door terminals of the kept adapters. Hikvision terminals are driven with ISAPI
 * requests that are written once here and sent either over HTTP(S) with the device account
 * (hik-isapi) or through HCNetSDK's ISAPI pass-through, NET_DVR_STDXMLConfig (hik-sdk). Akuvox
 * devices are handed to AkuvoxApi. Every member is a person whose employee number is the member id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
/// <summary>
/// Turns members and device settings into ISAPI requests for door terminals and reads people,
/// cards, door status, device details and access events back, while most entry points hand akuvox
/// devices to AkuvoxApi instead. JSON requests go through Json, which serialises the body and calls
/// the string Isapi. That method sends hik-sdk devices to the nested Sdk class and every other
/// device to the HTTP(S) overload. Search pages through the person and card lists that People and
/// Cards read. Sdk keeps process-wide state, one library initialisation and a cache of logins,
/// under a single lock that Cleanup releases.
/// </summary>
static class VendorSdk
{
    /// <summary>
    /// The door numbers that doorRights names; each must be a door of this device.
    /// </summary>
    internal static int[] Rights(Device d)
    {
        // Splitting on commas with RemoveEmptyEntries and trimming turns "1, 3,,2" into "1", "3"
        // and "2".
        var doors = d.doorRights.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        int door = 0;
        // An empty list or any entry that doesn't parse or lies outside 1..doorCount rejects the
        // whole string; no door is silently dropped. door is only the out target that TryParse
        // reuses inside the lambda.
        if (doors.Length == 0 || doors.Any(x => !int.TryParse(x, out door) || door < 1 || door > d.doorCount)) throw new Exception("Door rights must name doors 1–" + d.doorCount + " of this device.");
        // Parsing again can't fail after the check above. Duplicates are dropped and the result is
        // sorted, so "3,1,3" gives [1,3], the same order VerifyMember compares against.
        return doors.Select(int.Parse).Distinct().OrderBy(x => x).ToArray();
    }
    /// <summary>
    /// Turns the member's minute stamp into the seconds form that VerifyMember compares with the
    /// device, e.g. "2026-01-01T08:00" becomes "2026-01-01T08:00:00". Any other layout throws
    /// FormatException.
    /// </summary>
    static string Time(string stamp) { return DateTime.ParseExact(stamp, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture); }
    /// <summary>
    /// A suspended member keeps the person record with no door rights, so the terminal refuses it.
    /// </summary>
    internal static void Sync(Device d, Member m)
    {
        // Akuvox devices take their own sync path, and nothing below runs for them.
        if (d.adapter == "akuvox") { AkuvoxApi.Sync(d, m); return; }
        // Rights runs only for members who aren't suspended, so a bad doorRights string fails
        // their sync before any request is sent.
        var doors = m.suspended ? new int[0] : Rights(d);
        // The person is keyed by employeeNo, which is the member id. RightPlan gives each allowed
        // door the device's plan template; for a suspended member both doorRight and RightPlan are
        // empty.
        var person = new Dictionary<string, object> {
            { "employeeNo", m.id }, { "name", m.name }, { "userType", "normal" },
            { "Valid", new { enable = true, beginTime = Time(m.start), endTime = Time(m.end), timeType = "local" } },
            { "doorRight", string.Join(",", doors) },
            { "RightPlan", doors.Select(door => new { doorNo = door, planTemplateNo = d.planTemplate }).ToArray() } };
        // The password key is added only when the member uses password entry and has a non-empty
        // password; otherwise it is left out of the body.
        if (m.methods.Contains("password") && m.accessPassword != "") person["password"] = m.accessPassword;
        // The person is written before the card, which refers to it by employeeNo.
        Json(d, "POST", "/ISAPI/AccessControl/UserInfo/SetUp?format=json", new { UserInfo = person });
        // A member with an empty card sends no card request at all.
        if (m.card != "") Json(d, "POST", "/ISAPI/AccessControl/CardInfo/SetUp?format=json", new { CardInfo = new { employeeNo = m.id, cardNo = m.card, cardType = "normalCard" } });
    }
    /// <summary>
    /// Reads the member back from the device and records every field that differs from the local
    /// record; matched is true only when no difference was found. A person missing from the device
    /// gives a result holding that single difference.
    /// </summary>
    internal static VerificationResult VerifyMember(Device d, Member m)
    {
        if (d.adapter == "akuvox") return AkuvoxApi.Verify(d, m);
        // The search is filtered to this employee, and FirstOrDefault gives null when it returns
        // no rows.
        var person = People(d, m.id).FirstOrDefault();
        if (person == null) return new VerificationResult { differences = new[] { "Person " + m.id + " is not on the device." } };
        var differences = new List<string>();
        // Each mismatch becomes one line of text, e.g. a device name "A" against a local name "B"
        // gives: name: device "A", local "B".
        Action<string, string, string> compare = (what, device, local) => { if (device != local) differences.Add(what + ": device \"" + device + "\", local \"" + local + "\""); };
        // A record without a Valid block compares as an empty start and end, which never equal a
        // converted local stamp.
        var valid = person.ContainsKey("Valid") ? person["Valid"] as Dictionary<string, object> : null;
        compare("name", Text(person, "name"), m.name);
        compare("start", valid == null ? "" : Text(valid, "beginTime"), Time(m.start));
        compare("end", valid == null ? "" : Text(valid, "endTime"), Time(m.end));
        // The expected rights are computed just as Sync writes them, so a suspended member must
        // show an empty doorRight on the device.
        compare("door rights", Text(person, "doorRight"), string.Join(",", m.suspended ? new int[0] : Rights(d)));
        // Card rows are kept only when their employeeNo is the member's, then sorted and joined
        // with commas. One card compares directly with m.card, and no card gives "", which matches
        // a member without a card.
        compare("card", string.Join(",", Cards(d, m.id).Where(c => c.Key == m.id).Select(c => c.Value).OrderBy(c => c)), m.card);
        return new VerificationResult { matched = differences.Count == 0, differences = differences.ToArray() };
    }
    internal static void Open(Device d, int door)
    {
        // The body starts with "<", so the string Isapi sends it as application/xml.
        Isapi(d, "PUT", "/ISAPI/AccessControl/RemoteControl/door/" + door, "<RemoteControlDoor><cmd>open</cmd></RemoteControlDoor>");
    }
    /// <summary>
    /// Reads the terminal's work status; lock and magnetic sensor states are listed per door, 1 open.
    /// </summary>
    internal static object DoorState(Device d, int door)
    {
        if (d.adapter == "akuvox") return AkuvoxApi.DoorState(d, door);
        // A reply without an AcsWorkStatus dictionary leaves status null, and then both states
        // below report Unknown.
        var status = Json(d, "GET", "/ISAPI/AccessControl/AcsWorkStatus?format=json", null)["AcsWorkStatus"] as Dictionary<string, object>;
        // Door n is list index n-1. A missing list or one shorter than n gives Unknown, a 1 gives
        // Open and any other value Closed. For example, doorLockStatus [0,1] for door 2 gives
        // Open.
        Func<string, string> state = key => { var list = status != null && status.ContainsKey(key) ? status[key] as System.Collections.IList : null; return list == null || list.Count < door ? "Unknown" : Convert.ToInt32(list[door - 1]) == 1 ? "Open" : "Closed"; };
        // connect is reported as Online because the request above returned; a failure would have
        // thrown. The alarm state is not read.
        return new { data = new { connect = "Online", relay = state("doorLockStatus"), sensor = state("magneticStatus"), alarm = "Not reported" } };
    }
    internal static object Test(Device d)
    {
        if (d.adapter == "akuvox") return AkuvoxApi.DescribeConnection(d, AkuvoxApi.ProbeSystem(d, d.akuApiProfile != "new_api"), true);
        // deviceInfo answers in XML, so this goes through Isapi directly rather than through Json.
        var info = XDocument.Parse(Isapi(d, "GET", "/ISAPI/System/deviceInfo", null)).Root;
        // Elements are matched by local name, so the reply's XML namespace doesn't matter. A
        // missing element becomes an empty string.
        Func<string, string> field = name => (string)info.Elements().FirstOrDefault(e => e.Name.LocalName == name) ?? "";
        return new { model = field("model"), serialNumber = field("serialNumber"), firmware = field("firmwareVersion"), message = "Connected to " + field("deviceName") + " " + field("model") + " (serial " + field("serialNumber") + ", firmware " + field("firmwareVersion") + ") through " + (d.adapter == "hik-sdk" ? "HCNetSDK" : "ISAPI") + "." };
    }
    internal static List<ImportCandidate> ReadPeople(Device d)
    {
        if (d.adapter == "akuvox") return AkuvoxApi.ReadPeople(d);
        // All cards are fetched once without an employee filter and matched to people in memory,
        // rather than with one card search per person.
        var cards = Cards(d, null);
        return People(d, null).Select(p => {
            var valid = p.ContainsKey("Valid") ? p["Valid"] as Dictionary<string, object> : null; string id = Text(p, "employeeNo");
            // Only a person's first card is kept, and a person without a card gets "". Start and
            // end keep the device's seconds form.
            return new ImportCandidate { id = id, name = Text(p, "name"), card = cards.Where(c => c.Key == id).Select(c => c.Value).FirstOrDefault() ?? "", start = valid == null ? "" : Text(valid, "beginTime"), end = valid == null ? "" : Text(valid, "endTime") };
        }).ToList();
    }
    /// <summary>
    /// Pages through a search whose reply lists its matches under listKey until the device stops
    /// answering MORE.
    /// </summary>
    static List<Dictionary<string, object>> Search(Device d, string url, string condition, string reply, string listKey, string employee)
    {
        // One searchID serves every page of this search, and position counts the rows received so
        // far.
        var all = new List<Dictionary<string, object>>(); string id = Guid.NewGuid().ToString("N");
        // The cap bounds the loop if the device keeps answering MORE.
        for (int position = 0; position < 100000;)
        {
            // Asks for pages of up to 30 rows. Position advances by the rows actually returned, so
            // a page shorter than 30 still leaves the next request at the right offset.
            var cond = new Dictionary<string, object> { { "searchID", id }, { "searchResultPosition", position }, { "maxResults", 30 } };
            if (employee != null) cond["EmployeeNoList"] = new[] { new { employeeNo = employee } };
            // The condition is wrapped under its own key, e.g. {"UserInfoSearchCond": {...}}, and
            // the reply block is read from the key passed as reply.
            var result = Json(d, "POST", url, new Dictionary<string, object> { { condition, cond } })[reply] as Dictionary<string, object>;
            // A missing list key counts as an empty page, and entries that aren't objects are
            // dropped by OfType.
            var rows = result != null && result.ContainsKey(listKey) ? ((System.Collections.IEnumerable)result[listKey]).OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
            all.AddRange(rows); position += rows.Count;
            // Stops on a missing reply block, on any status other than MORE, or on an empty page.
            // The last case ends the loop when the device says MORE but sends no rows.
            if (result == null || Text(result, "responseStatusStrg") != "MORE" || rows.Count == 0) return all;
        }
        return all;
    }
    static List<Dictionary<string, object>> People(Device d, string employee) { return Search(d, "/ISAPI/AccessControl/UserInfo/Search?format=json", "UserInfoSearchCond", "UserInfoSearch", "UserInfo", employee); }
    /// <summary>
    /// Each card row becomes an (employeeNo, cardNo) pair, and one person may appear in several
    /// pairs.
    /// </summary>
    static List<KeyValuePair<string, string>> Cards(Device d, string employee) { return Search(d, "/ISAPI/AccessControl/CardInfo/Search?format=json", "CardInfoSearchCond", "CardInfoSearch", "CardInfo", employee).Select(c => new KeyValuePair<string, string>(Text(c, "employeeNo"), Text(c, "cardNo"))).ToList(); }
    /// <summary>
    /// One page of the terminal's access events between two local times, newest order as stored.
    /// </summary>
    internal static Dictionary<string, object> Events(Device d, DateTimeOffset from, DateTimeOffset to, int position, int count)
    {
        // Times carry their UTC offset through zzz, e.g. 2026-01-01T00:00:00+03:00. Each call
        // makes a new searchID, so every page is its own search starting at position.
        var cond = new { searchID = Guid.NewGuid().ToString("N"), searchResultPosition = position, maxResults = count, major = 5, minor = 0, startTime = from.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture), endTime = to.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) };
        // A reply without an AcsEvent dictionary gives an empty dictionary rather than null, so
        // callers can test keys directly.
        return Json(d, "POST", "/ISAPI/AccessControl/AcsEvent?format=json", new { AcsEventCond = cond })["AcsEvent"] as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    /// <summary>
    /// Every reply field in this class is read through AkuvoxApi.Text.
    /// </summary>
    static string Text(Dictionary<string, object> value, string key) { return AkuvoxApi.Text(value, key); }
    internal static Dictionary<string, object> Json(Device d, string method, string url, object body)
    {
        // A null body sends no body at all; any other body is serialised with the server's JSON
        // serializer.
        var text = Isapi(d, method, url, body == null ? null : GymServer.Json().Serialize(body));
        // A null parse result becomes an empty dictionary, and an ArgumentException from the
        // parser becomes a readable error.
        try { return GymServer.Json().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
        catch (ArgumentException) { throw new Exception("The device answered in a form this program does not read."); }
    }
    /// <summary>
    /// Sends one ISAPI request and returns the reply body. An ISAPI error reply becomes its status
    /// text.
    /// </summary>
    internal static string Isapi(Device d, string method, string url, string body)
    {
        // hik-sdk devices never reach HTTP; the same method, URL and body go through the HCNetSDK
        // pass-through instead.
        if (d.adapter == "hik-sdk") return Sdk.Send(d, method, url, body);
        // The content type follows the body's first character: "<" means XML, as in Open, and
        // anything else means JSON.
        return Isapi(d, method, url, body == null ? null : Encoding.UTF8.GetBytes(body), body != null && body.StartsWith("<") ? "application/xml" : "application/json");
    }
    /// <summary>
    /// The HTTP(S) form, for any body: JSON, XML or a multipart upload.
    /// </summary>
    internal static string Isapi(Device d, string method, string url, byte[] body, string contentType)
    {
        // Any transport value other than "https" gives a plain http URL.
        var request = (HttpWebRequest)WebRequest.Create((d.transport == "https" ? "https" : "http") + "://" + d.host + ":" + d.port + url);
        // The device account answers the HTTP authentication challenge. With no proxy and no
        // redirects, the request goes only to the configured host and port.
        request.Method = method; request.Credentials = new NetworkCredential(d.username, d.secret); request.Proxy = null; request.AllowAutoRedirect = false;
        // Connecting and reading each get 15 seconds. Turning Expect100Continue off sends the body
        // with the headers instead of waiting for a 100 reply.
        request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.ServicePoint.Expect100Continue = false;
        try
        {
            // ContentType and ContentLength must be set before the request stream is opened.
            if (body != null) { request.ContentType = contentType; request.ContentLength = body.Length; using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length); }
            using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }
        catch (WebException e)
        {
            // No response means the device was never reached, for example when the connection is
            // refused or times out.
            var response = e.Response as HttpWebResponse;
            if (response == null) throw new Exception("No connection to the device at " + d.host + ":" + d.port + ". Check its address, port and network.");
            using (response)
            {
                // A 401 gets its own message; every other HTTP error is turned into the device's
                // status text by Refusal.
                if (response.StatusCode == HttpStatusCode.Unauthorized) throw new Exception("The device refused the account. Check the username and password.");
                using (var reader = new StreamReader(response.GetResponseStream())) throw new Exception(Refusal(reader.ReadToEnd(), (int)response.StatusCode));
            }
        }
    }
    /// <summary>
    /// The message of an ISAPI ResponseStatus reply, in its JSON or XML form.
    /// </summary>
    static string Refusal(string reply, int status)
    {
        // text stays empty if the reply is neither parseable XML nor JSON. The catch swallows the
        // parse error, so at least the status number is still reported.
        string text = "";
        try
        {
            // In the XML form, statusString and subStatusCode are joined in document order, so "X"
            // and "Y" give "X / Y".
            if (reply.TrimStart().StartsWith("<")) text = string.Join(" / ", XDocument.Parse(reply).Root.Elements().Where(e => e.Name.LocalName == "statusString" || e.Name.LocalName == "subStatusCode").Select(e => e.Value));
            else { var json = GymServer.Json().Deserialize<Dictionary<string, object>>(reply); text = Text(json, "statusString") + " / " + Text(json, "subStatusCode"); }
        }
        catch { }
        // Trimming spaces and slashes catches the JSON case where both fields are empty and text
        // is only " / ". Then only the number shows, e.g. "The device refused the request (400).".
        return "The device refused the request (" + status + (text.Trim(' ', '/') == "" ? "" : ": " + text) + ").";
    }
    /// <summary>
    /// SelfTest and Cleanup pass straight to Sdk, which keeps the library state to itself.
    /// </summary>
    internal static object SelfTest() { return Sdk.SelfTest(); }
    internal static void Cleanup() { Sdk.Cleanup(); }

    /// <summary>
    /// HCNetSDK: only the functions called here are declared. One login is kept per device address
    /// and account; Cleanup logs them out and releases the library, which a later call initialises again.
    /// </summary>
    static class Sdk
    {
        /// <summary>
        /// The sequential layout mirrors the pass-through's input structure, and dwSize tells the
        /// library the structure's size. Send supplies a 24-byte byRes array to fill the fixed-size
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct XmlInput { public uint dwSize; public IntPtr lpRequestUrl; public uint dwRequestUrlLen; public IntPtr lpInBuffer; public uint dwInBufferSize; public uint dwRecvTimeOut; public byte byForceEncrpt, byNumOfMultiPart, byMIMEType, byRes1; public uint dwSendTimeOut; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)] public byte[] byRes; }
        [StructLayout(LayoutKind.Sequential)] struct XmlOutput { public uint dwSize; public IntPtr lpOutBuffer; public uint dwOutBufferSize, dwReturnedXMLSize; public IntPtr lpStatusBuffer; public uint dwStatusSize; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] byRes; }
        [DllImport("HCNetSDK")] static extern bool NET_DVR_Init();
        [DllImport("HCNetSDK")] static extern bool NET_DVR_Cleanup();
        [DllImport("HCNetSDK")] static extern uint NET_DVR_GetSDKVersion();
        [DllImport("HCNetSDK")] static extern uint NET_DVR_GetLastError();
        /// <summary>
        /// deviceInfo is an 80-byte buffer for the library to fill at login; Send allocates it and
        /// then discards it.
        /// </summary>
        [DllImport("HCNetSDK", CharSet = CharSet.Ansi)] static extern int NET_DVR_Login_V30(string ip, ushort port, string user, string password, byte[] deviceInfo);
        [DllImport("HCNetSDK")] static extern bool NET_DVR_Logout(int user);
        [DllImport("HCNetSDK")] static extern bool NET_DVR_STDXMLConfig(int user, ref XmlInput input, ref XmlOutput output);
        /// <summary>
        /// sync guards initialised and logins, and every library call in this class is made while
        /// it is held.
        /// </summary>
        static readonly object sync = new object();
        /// <summary>
        /// Login handles keyed by host:port/user/digest of the secret, so a changed password leads
        /// to a new login instead of reusing the old handle.
        /// </summary>
        static readonly Dictionary<string, int> logins = new Dictionary<string, int>();
        static bool initialised;
        /// <summary>
        /// Initialises once until Cleanup resets the flag. A failed initialisation throws with the
        /// library's last error code and leaves initialised false.
        /// </summary>
        static void Init() { if (!initialised && !NET_DVR_Init()) throw new Exception("HCNetSDK did not initialise (error " + NET_DVR_GetLastError() + ")."); initialised = true; }
        /// <summary>
        /// Maps the library error codes that have a known meaning to messages; any other code shows
        /// only its number.
        /// </summary>
        static string Error(Device d, uint code)
        {
            switch (code)
            {
                case 1: return "The device refused the SDK account. Check the username and password.";
                case 7: return "No connection to the device at " + d.host + ":" + d.port + ". Check its address, SDK port and network.";
                case 10: return "The device did not answer in time.";
                case 153: return "The device locked this SDK account after failed sign-ins. Wait, then try again.";
                default: return "HCNetSDK error " + code + ".";
            }
        }
        internal static string Send(Device d, string method, string url, string body)
        {
            lock (sync)
            {
                Init();
                // The secret enters the cache key only as a digest, so the plain secret is not
                // held in the dictionary.
                string key = d.host + ":" + d.port + "/" + d.username + "/" + GymEmailRecovery.Digest(d.secret);
                int user;
                if (!logins.TryGetValue(key, out user))
                {
                    // A negative handle means the login failed, and the reason is read from the
                    // last-error call straight afterwards.
                    user = NET_DVR_Login_V30(d.host, (ushort)d.port, d.username, d.secret, new byte[80]);
                    if (user < 0) throw new Exception(Error(d, NET_DVR_GetLastError()));
                    logins[key] = user;
                }
                // The request line is the method, a space, the URL and CRLF, e.g. "GET
                // /ISAPI/System/deviceInfo\r\n".
                byte[] request = Encoding.UTF8.GetBytes(method + " " + url + "\r\n"), input = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
                // The input buffer is at least one byte even for an empty body. The reply buffer
                // holds 1 MiB and the status buffer 4 KiB; the finally below frees all four.
                IntPtr req = Marshal.AllocHGlobal(request.Length), inp = Marshal.AllocHGlobal(Math.Max(1, input.Length)), outp = Marshal.AllocHGlobal(1 << 20), status = Marshal.AllocHGlobal(4096);
                try
                {
                    Marshal.Copy(request, 0, req, request.Length); Marshal.Copy(input, 0, inp, input.Length);
                    // An empty body is passed as a null pointer with size 0, and the receive
                    // timeout is 10 seconds.
                    var xin = new XmlInput { dwSize = (uint)Marshal.SizeOf(typeof(XmlInput)), lpRequestUrl = req, dwRequestUrlLen = (uint)request.Length, lpInBuffer = input.Length == 0 ? IntPtr.Zero : inp, dwInBufferSize = (uint)input.Length, dwRecvTimeOut = 10000, byRes = new byte[24] };
                    var xout = new XmlOutput { dwSize = (uint)Marshal.SizeOf(typeof(XmlOutput)), lpOutBuffer = outp, dwOutBufferSize = 1 << 20, lpStatusBuffer = status, dwStatusSize = 4096, byRes = new byte[32] };
                    if (!NET_DVR_STDXMLConfig(user, ref xin, ref xout))
                    {
                        uint code = NET_DVR_GetLastError();
                        string reply = Marshal.PtrToStringAnsi(status) ?? "";
                        // For the codes that Error reports as a refused account, no connection or
                        // no answer in time, the cached login is dropped and logged out, so the
                        // next Send logs in again.
                        if (code == 1 || code == 7 || code == 10) { logins.Remove(key); NET_DVR_Logout(user); throw new Exception(Error(d, code)); }
                        // Other failures report the device's status buffer through Refusal, with
                        // the SDK code in place of an HTTP status. An empty status buffer falls
                        // back to Error.
                        throw new Exception(reply.Trim() == "" ? Error(d, code) : Refusal(reply, (int)code));
                    }
                    // Only dwReturnedXMLSize bytes are copied, not the whole 1 MiB buffer.
                    byte[] output = new byte[xout.dwReturnedXMLSize]; Marshal.Copy(outp, output, 0, output.Length);
                    return Encoding.UTF8.GetString(output);
                }
                finally { Marshal.FreeHGlobal(req); Marshal.FreeHGlobal(inp); Marshal.FreeHGlobal(outp); Marshal.FreeHGlobal(status); }
            }
        }
        internal static object SelfTest()
        {
            // A missing library or entry point reports loaded as false. Any other failure, such as
            // Init throwing, keeps loaded true with initialised false.
            try
            {
                lock (sync) { Init(); uint v = NET_DVR_GetSDKVersion(); return new { loaded = true, initialised = true, version = (v >> 24) + "." + ((v >> 16) & 0xff) + "." + ((v >> 8) & 0xff) + "." + (v & 0xff) }; }
            }
            catch (Exception e) { return new { loaded = !(e is DllNotFoundException || e is EntryPointNotFoundException), initialised = false, message = e.Message }; }
        }
        internal static void Cleanup()
        {
            lock (sync)
            {
                // There is nothing to release if the library was never initialised or was already
                // cleaned up.
                if (!initialised) return;
                foreach (int user in logins.Values) NET_DVR_Logout(user);
                // After this, the next Send or SelfTest initialises again and logs in afresh.
                logins.Clear(); NET_DVR_Cleanup(); initialised = false;
            }
        }
    }
}
partial class GymServer
{
    /// <summary>
    /// The device's access events between the dates, 50 a page, shaped like the middleware archive.
    /// </summary>
    object ReadDeviceArchive(Device d, DateTime from, DateTime to, int page)
    {
        // akuvox devices are refused before any request is sent.
        if (d.adapter == "akuvox") throw new Exception("The event archive is read from Hikvision terminals.");
        // The dates count as whole days, so "to" becomes 23:59:59 on that day. Page 1 starts at
        // row 0 and page 3 at row 100. A DateTime that isn't UTC takes the local zone's offset.
        var events = VendorSdk.Events(d, new DateTimeOffset(from), new DateTimeOffset(to.AddDays(1).AddSeconds(-1)), (page - 1) * 50, 50);
        // A reply without InfoList gives no rows.
        var rows = events.ContainsKey("InfoList") ? ((System.Collections.IEnumerable)events["InfoList"]).OfType<Dictionary<string, object>>().Select(e => new { time = S(e, "time"), major = S(e, "major"), minor = S(e, "minor"), employeeNo = S(e, "employeeNoString"), name = S(e, "name"), cardNo = S(e, "cardNo"), door = S(e, "doorNo"), reader = S(e, "cardReaderNo"), serialNo = S(e, "serialNo") }).ToArray() : new object[0];
        // total is the device's totalMatches, or 0 when the key is absent.
        return new { rows, total = events.ContainsKey("totalMatches") ? events["totalMatches"] : 0, demo = false };
    }
}
