/*
 * Integration tests for the two terminal adapters, run against the simulated terminal that
 * StandIns.Hikvision starts on an ISAPI port and an SDK port. Device adds a device record directly
 * to the store and then saves its settings through /api/device/save. Present pushes a card or
 * finger read into the simulator. Reachability polls the background connection check. The ISAPI
 * test walks through saving, testing, syncing and verifying a member, doors, reading and importing
 * users that were added on the terminal itself, and the event archive. It also checks that a wrong
 * port gives disconnected and a wrong password gives the refusal message. The SDK test repeats
 * connection, sync and door opening over the SDK port and reads the SDK self-test report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

public class HikvisionTests
{
    /// <summary>
    /// Posts the kind, value and reader number as JSON to the simulator's /_try/present endpoint
    /// and returns its parsed reply. Reader 0 is used by the enrollment tests, while readers 1 and
    /// 2 stand for door readers.
    /// </summary>
    internal static Dictionary<string, object> Present(int port, string kind, string value, int reader)
    {
        using (var web = new WebClient()) return Harness.Parse(web.UploadString("http://127.0.0.1:" + port + "/_try/present", Harness.Serialize(new { kind, value, reader })));
    }
    /// <summary>A device record as creation leaves it (creation itself needs the licence), then its settings saved through the route.</summary>
    internal static string Device(Harness h, string adapter, int port, string password)
    {
        // The record needs only an id and adapter before the save route fills in host, port,
        // account, doors and capabilities.
        var id = Guid.NewGuid().ToString("N");
        h.Db.devices.Add(new Device { id = id, adapter = adapter });
        // The SDK adapter is given the tcp transport and ISAPI the http one. Two doors with door
        // rights "1" leave the later validation free to reject a right that names door 3.
        h.Core("/api/device/save", new { id, name = adapter + " terminal", adapter, model = "DS-K1T320MFWX", host = "127.0.0.1", port = port.ToString(), transport = adapter == "hik-sdk" ? "tcp" : "http", username = "admin", password, doorCount = "2", doorRights = "1", planTemplate = "1", timeSection = "0", capabilities = new[] { "card", "face", "fingerprint", "password" }, department = "1", levelIds = "", isReader = "true" });
        return id;
    }

    /// <summary>Reads the reachability until the background check has answered.</summary>
    internal static string Reachability(Harness h)
    {
        // Starts as "checking" so the loop runs at least once. It polls every 100 ms, up to 100
        // times (about 10 seconds), and returns whatever status it last read, which may still be
        // "checking".
        string status = "checking";
        // Reads only the first entry of the status list, which matches the single device each test
        // creates.
        for (int i = 0; i < 100 && status == "checking"; i++) { status = (string)h.CoreValue("/api/device/connection-status", new { }).As()[0]["status"]; Thread.Sleep(100); }
        return status;
    }

    [Fact]
    public void IsapiDeviceTestSendVerifyDoorsImportArchive()
    {
        var ports = StandIns.Hikvision("device-pass-1");
        using (var h = new Harness())
        {
            var id = Device(h, "hik-isapi", ports[0], "device-pass-1");
            // Door rights "1,3" name door 3 on a two-door device, so the save is refused and the
            // message gives the allowed range 1–2.
            Assert.Contains("Door rights must name doors 1–2", Assert.Throws<Exception>(() => h.Core("/api/device/save", new { id, name = "x", adapter = "hik-isapi", host = "127.0.0.1", port = "80", transport = "http", username = "admin", doorCount = "2", doorRights = "1,3", planTemplate = "1", timeSection = "0", capabilities = new[] { "card" }, department = "1" })).Message);
            Assert.Equal("connected", Reachability(h));
            Assert.Contains("DS-K1T320MFWX", (string)h.Core("/api/connection/test", new { deviceId = id })["message"]);
            h.Core("/api/member/save", new { id = "1001", name = "Rana Aziz", methods = new[] { "card" }, card = "777001", start = "2026-01-01T08:00", end = "2027-01-01T08:00", plan = "30", deviceIds = new[] { id } });
            var sent = h.Core("/api/member/sync", new { id = "1001", deviceId = id });
            Assert.Equal("verified", sent["status"]);
            // Renames member 1001 directly on the terminal, outside the server, so the verify that
            // follows finds the device's name and the local name apart.
            using (var web = new WebClient { Credentials = new NetworkCredential("admin", "device-pass-1") })
                web.UploadString("http://127.0.0.1:" + ports[0] + "/ISAPI/AccessControl/UserInfo/Modify?format=json", "PUT", "{\"UserInfo\":{\"employeeNo\":\"1001\",\"name\":\"Someone Else\"}}");
            var verify = h.Core("/api/sync/verify", new { memberId = "1001", deviceId = id });
            Assert.Equal("not-matched", verify["status"]);
            // The mismatch message reports the field, then the device value, then the local value.
            Assert.Contains("name: device \"Someone Else\", local \"Rana Aziz\"", (string)verify["message"]);
            Assert.Equal(2, h.Core("/api/doors/list", new { deviceId = id })["doors"].As().Count);
            h.Core("/api/door/open", new { deviceId = id, doorId = "1", seconds = "3", confirm = "true" });
            Assert.Equal("Open", ((Dictionary<string, object>)h.Core("/api/door/state", new { deviceId = id, doorId = "1" })["data"])["relay"]);
            // Creates user 2002 directly on the terminal, so a read shows one member the server
            // already has and one it does not.
            using (var web = new WebClient { Credentials = new NetworkCredential("admin", "device-pass-1") })
                web.UploadString("http://127.0.0.1:" + ports[0] + "/ISAPI/AccessControl/UserInfo/SetUp?format=json", "{\"UserInfo\":{\"employeeNo\":\"2002\",\"name\":\"Omar Said\",\"Valid\":{\"enable\":true,\"beginTime\":\"2026-02-01T00:00:00\",\"endTime\":\"2026-12-31T23:59:59\"}}}");
            var read = h.Core("/api/sync/read", new { deviceId = id });
            var rows = read["rows"].As();
            Assert.Equal(new[] { "1001", "2002" }, rows.Select(r => (string)r["id"]).OrderBy(x => x).ToArray());
            // The import is keyed by the token returned from the read, and picks only 2002 from
            // the rows that read listed.
            var imported = h.Core("/api/sync/import", new { token = read["token"], ids = new[] { "2002" }, confirm = "true" });
            Assert.Equal(1, imported["added"]);
            // A member brought in by import starts suspended.
            Assert.True(h.Db.members.Single(m => m.id == "2002").suspended);
            // One card presentation on reader 1 for the synced member becomes the single event
            // that the archive search from yesterday to today must return.
            Present(ports[0], "card", "777001", 1);
            var archive = h.Core("/api/archive", new { deviceId = id, from = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"), to = DateTime.Now.ToString("yyyy-MM-dd"), page = "1" });
            Assert.Equal(1, archive["total"]);
            Assert.Equal("1001", archive["rows"].As()[0]["employeeNo"]);
            // Points the stored device at a port with no listener, so the next background check
            // reports disconnected.
            h.Db.devices[0].port = Harness.FreePort();
            Assert.Equal("disconnected", Reachability(h));
            // A device that is never stored, with the right port but the wrong secret, is passed
            // straight to VendorSdk.Test to reach its refusal message.
            var wrong = new Device { id = "x", adapter = "hik-isapi", host = "127.0.0.1", port = ports[0], transport = "http", username = "admin", secret = "wrong", doorCount = 1 };
            Assert.Equal("The device refused the account. Check the username and password.", Assert.Throws<Exception>(() => VendorSdk.Test(wrong)).Message);
        }
    }

    [Fact]
    public void SdkDeviceThroughHcNetSdkAndSelfTest()
    {
        var ports = StandIns.Hikvision("sdk-pass-2");
        using (var h = new Harness())
        {
            // The SDK adapter is pointed at the second port the simulator opened.
            var id = Device(h, "hik-sdk", ports[1], "sdk-pass-2");
            Assert.Contains("through HCNetSDK", (string)h.Core("/api/connection/test", new { deviceId = id })["message"]);
            // Uses both card and password methods, so the sync to the SDK device carries an access
            // password as well as a card.
            h.Core("/api/member/save", new { id = "1001", name = "Rana Aziz", methods = new[] { "card", "password" }, card = "777001", accessPassword = "4321", start = "2026-01-01T08:00", end = "2027-01-01T08:00", plan = "30", deviceIds = new[] { id } });
            Assert.Equal("verified", h.Core("/api/member/sync", new { id = "1001", deviceId = id })["status"]);
            h.Core("/api/door/open", new { deviceId = id, doorId = "1", seconds = "3", confirm = "true" });
            var wrong = new Device { id = "x", adapter = "hik-sdk", host = "127.0.0.1", port = ports[1], username = "admin", secret = "wrong", doorCount = 1 };
            Assert.Equal("The device refused the SDK account. Check the username and password.", Assert.Throws<Exception>(() => VendorSdk.Test(wrong)).Message);
            // Serialising and parsing the self-test result turns it into a dictionary, whatever
            // type SelfTest returns.
            var report = Harness.Parse(Harness.Serialize(VendorSdk.SelfTest()));
            Assert.Equal(true, report["initialised"]);
            Assert.Equal("6.1.9.48", report["version"]);
        }
    }
}
