/*
 * Drives Akuvox terminals over their HTTP APIs with the device account. The new_api profile uses
 * the REST form (/api/TARGET/ACTION); the x915-api and legacy-access profiles use the older form,
 * one POST to /api naming target and action. Both answer {retcode, message, data}. HTTPS requests
 * carry the saved certificate pin (AkuvoxHttps.Configure). A member is a user whose UserID is the
 * member id; while its membership is current, its Schedule pairs the always-open schedule with each
 * relay it may open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
static class AkuvoxApi
{
    const string AlwaysSchedule = "1001";
    internal static string Text(Dictionary<string, object> reply, string key) { object v; return reply != null && reply.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
    /// <summary>
    /// Model and FirmwareVersion, through the new API or, with legacy, the older form. Firmware
    /// without the new API answers 404 there, which throws AkuvoxEndpointUnavailable.
    /// </summary>
    internal static Dictionary<string, object> ProbeSystem(Device d, bool legacy)
    {
        var data = Call(d, legacy, "system", "info", null);
        return data.ContainsKey("Status") ? data["Status"] as Dictionary<string, object> ?? data : data;
    }
    internal static Dictionary<string, object> SystemStatus(Device d) { return ProbeSystem(d, d.akuApiProfile != "new_api"); }
    static int[] Relays(Device d)
    {
        var data = Call(d, d.akuApiProfile != "new_api", "relay", "status", null);
        return data.ContainsKey("relays") ? ((System.Collections.IEnumerable)data["relays"]).Cast<object>().Select(Convert.ToInt32).ToArray() : new int[0];
    }
    internal static object DescribeConnection(Device d, Dictionary<string, object> system, bool checkRelays)
    {
        string model = Text(system, "Model"), firmware = Text(system, "FirmwareVersion"); int relays = -1;
        if (checkRelays)
        {
            relays = Relays(d).Length;
            if (relays < d.doorCount) throw new Exception("This Akuvox device reports " + relays + " relay(s), but the settings name " + d.doorCount + ".");
        }
        return new { model, firmware, profile = d.akuApiProfile, relays, message = "Connected to Akuvox " + model + " (firmware " + firmware + ") with the " + d.akuApiProfile + " API" + (relays >= 0 ? "; " + relays + " relay(s)." : ".") };
    }
    /// <summary>
    /// "decimal-hex" writes a decimal card number as the hexadecimal code the reader reports.
    /// </summary>
    static string Card(Device d, string card) { return card == "" || d.akuCardFormat != "decimal-hex" ? card : ulong.Parse(card, CultureInfo.InvariantCulture).ToString("X", CultureInfo.InvariantCulture); }
    /// <summary>
    /// No relay rights while suspended or outside start–end (start inclusive, end exclusive).
    /// </summary>
    static string Schedule(Device d, Member m) { return m.suspended || DateTime.Now < GymServer.Date(m.start) || DateTime.Now >= GymServer.Date(m.end) ? "" : string.Join(",", VendorSdk.Rights(d).Select(r => AlwaysSchedule + "-" + r)); }
    static Dictionary<string, object> User(Device d, string id)
    {
        var data = Call(d, d.akuApiProfile != "new_api", "user", "get", new { UserID = id });
        return Users(data).FirstOrDefault(u => Text(u, "UserID") == id);
    }
    static IEnumerable<Dictionary<string, object>> Users(Dictionary<string, object> data) { return data.ContainsKey("item") ? ((System.Collections.IEnumerable)data["item"]).OfType<Dictionary<string, object>>() : new Dictionary<string, object>[0]; }
    internal static void Sync(Device d, Member m)
    {
        var user = new { UserID = m.id, Name = m.name, CardCode = Card(d, m.card), PrivatePIN = m.methods.Contains("password") ? m.accessPassword : "", Schedule = Schedule(d, m) };
        Call(d, d.akuApiProfile != "new_api", "user", User(d, m.id) == null ? "add" : "set", new { item = new[] { user } });
    }
    internal static VerificationResult Verify(Device d, Member m)
    {
        const string scope = "ID, name, card, suspension and relay rights. Biometric enrollment and physical access are not verified.";
        var user = User(d, m.id);
        if (user == null) return new VerificationResult { scope = scope, differences = new[] { "User " + m.id + " is not on the device." } };
        var differences = new List<string>();
        foreach (var field in new[] { Tuple.Create("name", "Name", m.name), Tuple.Create("card", "CardCode", Card(d, m.card)), Tuple.Create("relay rights", "Schedule", Schedule(d, m)) })
            if (Text(user, field.Item2) != field.Item3) differences.Add(field.Item1 + ": device \"" + Text(user, field.Item2) + "\", local \"" + field.Item3 + "\"");
        return new VerificationResult { scope = scope, matched = differences.Count == 0, differences = differences.ToArray() };
    }
    internal static List<ImportCandidate> ReadPeople(Device d)
    {
        return Users(Call(d, d.akuApiProfile != "new_api", "user", "get", new { })).Select(u => {
            string card = Text(u, "CardCode"); ulong number;
            if (d.akuCardFormat == "decimal-hex" && card != "" && ulong.TryParse(card, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number)) card = number.ToString(CultureInfo.InvariantCulture);
            return new ImportCandidate { id = Text(u, "UserID"), name = Text(u, "Name"), card = card };
        }).ToList();
    }
    /// <summary>
    /// The timed relay trigger: the relay opens for the given seconds.
    /// </summary>
    internal static void Open(Device d, int door, int seconds) { Call(d, d.akuApiProfile != "new_api", "relay", "trig", new { num = door, delay = seconds }); }
    /// <summary>
    /// The A05V2 reports its relay through the web API (AkuvoxFace.ReadRelayA); the others through
    /// the relay status, 1 open.
    /// </summary>
    internal static object DoorState(Device d, int door)
    {
        string relay = AkuvoxFace.Supports(d) ? new AkuvoxFace(d).ReadRelayA() : Relays(d).Skip(door - 1).Select(x => x == 1 ? "Open" : "Closed").DefaultIfEmpty("Unknown").First();
        return new { data = new { connect = "Online", relay, sensor = "Not reported", alarm = "Not reported" } };
    }
    internal static object ReaderCapabilities(Device d)
    {
        var system = SystemStatus(d);
        return new { model = Text(system, "Model"), card = d.capabilities.Contains("card"), face = false, fingerprint = false, message = "Cards are read at the Akuvox reader; faces and fingerprints are enrolled on the terminal." };
    }
    internal static object ReadCard(Device d)
    {
        string card = Text(Call(d, d.akuApiProfile != "new_api", "card", "last", null), "CardCode"); ulong number;
        if (card == "") throw new Exception("No card was presented at the Akuvox reader.");
        if (d.akuCardFormat == "decimal-hex" && ulong.TryParse(card, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number)) card = number.ToString(CultureInfo.InvariantCulture);
        return new { card, message = "Card " + card + " read at the Akuvox reader." };
    }
    /// <summary>
    /// One API call; returns the reply's data. The new form is GET /api/TARGET/ACTION without a
    /// body and POST with {data}; the older form is POST /api with {target, action, data}.
    /// </summary>
    static Dictionary<string, object> Call(Device d, bool legacy, string target, string action, object data)
    {
        string url = (d.transport == "https" ? "https" : "http") + "://" + d.host + ":" + d.port + (legacy ? "/api" : "/api/" + target + "/" + action);
        object body = legacy ? new { target, action, data } : data == null ? null : (object)new { data };
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = body == null ? "GET" : "POST"; request.Credentials = new NetworkCredential(d.username, d.secret); request.Proxy = null; request.AllowAutoRedirect = false;
        request.Timeout = request.ReadWriteTimeout = 10000; request.ServicePoint.Expect100Continue = false;
        AkuvoxHttps.Configure(request, d.akuCertificateFingerprint);
        try
        {
            if (body != null) { byte[] bytes = Encoding.UTF8.GetBytes(GymServer.Json().Serialize(body)); request.ContentType = "application/json"; request.ContentLength = bytes.Length; using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length); }
            using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var reply = GymServer.Json().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (reply == null || Text(reply, "retcode") != "0") throw new Exception("Akuvox did not confirm the request" + (Text(reply, "message") == "" ? "." : ": " + Text(reply, "message")));
                return reply.ContainsKey("data") ? reply["data"] as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
            }
        }
        catch (WebException e)
        {
            var response = e.Response as HttpWebResponse;
            if (response == null)
            {
                if (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure) throw new Exception("The Akuvox HTTPS certificate failed verification. Compare it with the saved fingerprint.");
                throw new Exception("No connection to the Akuvox device at " + d.host + ":" + d.port + ". Check its address, port and transport.");
            }
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.NotFound && !legacy) throw new AkuvoxEndpointUnavailable();
                if (response.StatusCode == HttpStatusCode.Unauthorized) throw new Exception("The Akuvox device refused the API account. Check the username and password.");
                throw new Exception("The Akuvox device refused the request (" + (int)response.StatusCode + ").");
            }
        }
        catch (ArgumentException) { throw new Exception("The Akuvox device answered in a form this program does not read."); }
    }
}
