/*
 * Runs one end-to-end scenario against a terminal process started inside the gymaku network
 * namespace over HTTPS. The server reads the terminal's certificate fingerprint, detects the API
 * profile and model, and syncs and verifies an active and an expired member. The test then opens a
 * door, collects a card code from the device and uploads a face photo twice. At the end it
 * restarts the terminal and expects the pinned fingerprint to fail. Post talks to the terminal
 * directly so that Schedule can read back what the server wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Xunit;

public class AkuvoxTests
{
    const string Host = "10.231.7.2";
    static Process Terminal(string profile, string model, string firmware, int port, int relays)
    {
        // Every device option arrives as a command-line flag of the terminal script, and the port
        // and host go to StandIns.Start as well.
        return StandIns.Start("ip", "netns exec gymaku python3 stubs/akuvox_terminal.py --host " + Host + " --port " + port + " --https --profile " + profile + " --model " + model + " --firmware " + firmware + " --password aku-pass-5 --relays " + relays, port, Host);
    }
    /// <summary>
    /// Builds the device form that the save and test endpoints take; only the profile, model,
    /// fingerprint, port and door count change between calls.
    /// </summary>
    static object Settings(string id, string profile, string model, string fingerprint, int port, string doorCount) { return new { id, name = "Front door", adapter = "akuvox", akuApiProfile = profile, model, host = Host, port = port.ToString(), transport = "https", username = "admin", password = "aku-pass-5", doorCount, doorRights = "1", akuCertificateFingerprint = fingerprint, akuCardFormat = "decimal-hex", capabilities = new[] { "card", "face" }, department = "1", isReader = "true" }; }

    static string Post(string path, string body)
    {
        using (var web = new WebClient { Credentials = new NetworkCredential("admin", "aku-pass-5") })
        {
            // Certificate checks are off only for this direct call, and finally restores them so
            // that later requests in the process are checked again.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            try { return web.UploadString("https://" + Host + ":8443" + path, body); }
            finally { ServicePointManager.ServerCertificateValidationCallback = null; }
        }
    }
    static string Schedule(string member)
    {
        // Asks the terminal for one user. The reply's data.item list must hold exactly one entry,
        // and its Schedule string is returned.
        var reply = GymServer.Json().Deserialize<Dictionary<string, object>>(Post("/api", "{\"target\":\"user\",\"action\":\"get\",\"data\":{\"UserID\":\"" + member + "\"}}"));
        return (string)((System.Collections.IEnumerable)((Dictionary<string, object>)reply["data"])["item"]).Cast<Dictionary<string, object>>().Single()["Schedule"];
    }

    [Fact]
    public void A05V2DetectedPinnedSyncedOpenedAndFacesUploaded()
    {
        // Prepares the namespace the terminal runs in; the outer finally tears it down even when
        // an assertion fails.
        StandIns.Run("bash", "stubs/test-host.sh gymaku 7");
        try
        {
            var terminal = Terminal("legacy-access", "A05V2", "205.30.11.10", 8443, 1);
            using (var h = new Harness())
            {
                // This fingerprint is the value the device settings pin below.
                var certificate = h.Core("/api/connection/certificate", new { host = Host, transport = "https", port = "8443" });
                var fingerprint = (string)certificate["fingerprint"];
                var id = Guid.NewGuid().ToString("N");
                h.Db.devices.Add(new Device { id = id, adapter = "akuvox" });
                // With profile and model set to auto, the draft test detects the legacy-access
                // profile and one relay.
                Assert.Contains("legacy-access API; 1 relay", (string)h.Core("/api/connection/test-draft", Settings(id, "auto", "auto", fingerprint, 8443, "1"))["message"]);
                var saved = h.Core("/api/device/save", Settings(id, "auto", "auto", fingerprint, 8443, "1"));
                Assert.Equal("Detected connection settings saved.", saved["message"]);
                var device = h.Db.devices.Single();
                // Saving stored the detected profile and model in place of auto.
                Assert.Equal("legacy-access", device.akuApiProfile); Assert.Equal("A05V2", device.model);
                // Four doors with the X915 profile and model are refused.
                Assert.Equal("X915 legacy supports up to three native relays.", Assert.Throws<Exception>(() => h.Core("/api/device/save", Settings(id, "x915-api", "X915", fingerprint, 8443, "4"))).Message);
                h.Core("/api/member/save", new { id = "1001", name = "Rana Aziz", methods = new[] { "card", "face" }, card = "777001", start = "2026-01-01T08:00", end = "2036-01-01T08:00", plan = "30", deviceIds = new[] { id } });
                Assert.Equal("verified", h.Core("/api/member/sync", new { id = "1001", deviceId = id })["status"]);
                // This member's validity ended in the past.
                h.Core("/api/member/save", new { id = "1008", name = "Omar Haddad", methods = new[] { "card" }, card = "777008", start = "2025-01-01T08:00", end = "2025-06-01T08:00", plan = "30", deviceIds = new[] { id } });
                Assert.Equal("verified", h.Core("/api/member/sync", new { id = "1008", deviceId = id })["status"]);
                // The expired member gets an empty schedule, while the active one gets "1001-1".
                Assert.Equal("", Schedule("1008")); Assert.Equal("1001-1", Schedule("1001"));
                h.Core("/api/door/open", new { deviceId = id, doorId = "1", seconds = "5", confirm = "true" });
                Assert.Equal("Open", ((Dictionary<string, object>)h.Core("/api/door/state", new { deviceId = id, doorId = "1" })["data"])["relay"]);
                // The presented code BDB29 is hexadecimal for 777001, the decimal number that
                // collect returns under the decimal-hex card format.
                Post("/_try/card", "{\"code\":\"BDB29\"}");
                Assert.Equal("777001", h.Core("/api/enrollment/collect", new { deviceId = id, webPort = "8443", method = "card" })["card"]);
                var photo = Convert.ToBase64String(System.IO.File.ReadAllBytes(EntryEnrollmentTests.JpegFile()));
                Assert.Equal(true, h.Core("/api/face-photo/upload", new { id = "1001", deviceId = id, photo })["enrolled"]);
                // A second upload of the same photo keeps the face already on the device and
                // records that in history.
                Assert.Equal(true, h.Core("/api/face-photo/upload", new { id = "1001", deviceId = id, photo })["alreadyPresent"]);
                Assert.Contains("existing face preserved", h.Db.history.Last().detail);
                terminal.Kill(); terminal.WaitForExit();
                Terminal("legacy-access", "A05V2", "205.30.11.10", 8443, 1);
                // The restarted terminal's certificate no longer matches the saved fingerprint, so
                // the connection test fails.
                Assert.Equal("The Akuvox HTTPS certificate failed verification. Compare it with the saved fingerprint.", Assert.Throws<Exception>(() => h.Core("/api/connection/test", new { deviceId = id })).Message);
            }
        }
        finally { StandIns.Run("bash", "stubs/test-host.sh gymaku 7 down"); }
    }
}
