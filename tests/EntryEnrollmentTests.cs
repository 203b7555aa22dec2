/*
 * Integration tests that run a server through Harness against a simulated access terminal started
 * by StandIns.Hikvision and fed by HikvisionTests.Present. The first test saves two card members,
 * pushes them to the terminal, turns on the entry monitor and presents cards. It then checks that
 * visits and visit points change only for entries on the configured reader, and that an entry
 * arriving while the server's lock is held is recorded once after the lock is released. The second
 * test drives enrollment on the terminal: collecting a card, capturing a fingerprint and uploading
 * a face photo, each repeated to show the already-present answer. It also sends a face photo to a
 * device on the SDK adapter.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class EntryEnrollmentTests
{
    /// <summary>
    /// Writes the generated JPEG to face.jpg in the shared temp folder, creating the folder first
    /// and overwriting any earlier file, then returns the path.
    /// </summary>
    internal static string JpegFile() { var file = System.IO.Path.Combine(StandIns.Temp, "face.jpg"); System.IO.Directory.CreateDirectory(StandIns.Temp); System.IO.File.WriteAllBytes(file, Convert.FromBase64String(Jpeg())); return file; }
    /// <summary>
    /// Draws a 120×120 image: a flat background and an ellipse covering x 30–90 and y 20–100, so it
    /// is centred across. The image is saved as JPEG and returned as Base64, the form the
    /// face-photo route takes in its photo field.
    /// </summary>
    static string Jpeg()
    {
        using (var bitmap = new System.Drawing.Bitmap(120, 120)) using (var g = System.Drawing.Graphics.FromImage(bitmap)) using (var stream = new MemoryStream())
        {
            g.Clear(System.Drawing.Color.Bisque); g.FillEllipse(System.Drawing.Brushes.Brown, 30, 20, 60, 80);
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg); return Convert.ToBase64String(stream.ToArray());
        }
    }
    /// <summary>
    /// Builds a member body for /api/member/save with one assigned device and a fixed validity
    /// window. The name is picked from the id, with one name shared by every id other than the two
    /// listed.
    /// </summary>
    static object Member(string id, string plan, string card, string[] methods, string device) { return new { id, name = id == "1001" ? "Dana Karim" : id == "1002" ? "Lana Hassan" : "Aram Jalal", methods, card, start = "2026-01-01T08:00", end = "2030-01-01T08:00", plan, deviceIds = new[] { device } }; }

    [Fact]
    public void VisitsCountedFromEntryReaderOnce()
    {
        // The returned array holds the terminal's ISAPI port first and its SDK port second; only
        // the ISAPI port is used in this test.
        var ports = StandIns.Hikvision("entry-pass-3");
        using (var h = new Harness())
        {
            var id = HikvisionTests.Device(h, "hik-isapi", ports[0], "entry-pass-3");
            // A plan in the visits unit with a duration of 10, so a member on it starts with 10
            // entries to spend; its generated id is read back from the reply.
            var visits = (string)((System.Collections.Generic.Dictionary<string, object>)h.Core("/api/plan/save", new { name = "Ten visits", unit = "visits", duration = "10", currency = "IQD" })["plan"])["id"];
            h.Core("/api/member/save", Member("1001", visits, "555001", new[] { "card" }, id));
            h.Core("/api/member/save", Member("1002", "30", "555002", new[] { "card" }, id));
            var device = h.Db.devices.Single();
            // Member 1001 goes to the terminal through VendorSdk directly and member 1002 through
            // the sync route, so both ways of pushing a member are exercised before entries
            // arrive.
            VendorSdk.Sync(device, h.Db.members[0]);
            h.Core("/api/member/sync", new { id = "1002", deviceId = id });
            // Only reader 1 is configured as an entry reader, so a card presented on reader 2 is
            // expected to leave visits and points unchanged.
            h.Core("/api/device/entry-monitor", new { deviceId = id, enabled = "true", readers = "1" });
            // Gives the monitor a little over a second after being enabled before the first card
            // is presented.
            Thread.Sleep(1100);
            HikvisionTests.Present(ports[0], "card", "555001", 1);
            // The same card on reader 2 is the entry that must not become a second visit for 1001.
            HikvisionTests.Present(ports[0], "card", "555001", 2);
            HikvisionTests.Present(ports[0], "card", "555002", 1);
            // Polls every 100 ms, up to 250 times (about 25 seconds), until two visits exist.
            for (int i = 0; i < 250 && h.Db.visits.Count < 2; i++) Thread.Sleep(100);
            Assert.Equal(new[] { "1001", "1002" }, h.Db.visits.Select(v => v.memberId).OrderBy(x => x).ToArray());
            // One counted entry on the ten-visit plan: 10 − 1 = 9. The reader-2 presentation took
            // nothing.
            Assert.Equal(9, h.Db.members[0].pointsRemaining);
            // While a request holds the store, the monitor records nothing; then it records the
            // new entry once, and the earlier two are not counted again.
            lock (h.Field<object>("gate"))
            {
                // Harness.Core takes this same lock around every job, so holding it here stands in
                // for a request in progress while this fourth presentation reaches the terminal.
                HikvisionTests.Present(ports[0], "card", "555001", 1);
                Thread.Sleep(20000);
                Assert.Equal(2, h.Db.visits.Count);
            }
            // After release, waits up to about 10 seconds for the held-back entry to be recorded.
            for (int i = 0; i < 100 && h.Db.visits.Count < 3; i++) Thread.Sleep(100);
            Assert.Equal(3, h.Db.visits.Count);
            // The second counted entry for 1001 brings its points from 9 to 8.
            Assert.Equal(8, h.Db.members[0].pointsRemaining);
        }
    }

    [Fact]
    public void TerminalCollectsCardFingerAndFacePhotos()
    {
        var ports = StandIns.Hikvision("enroll-pass-4");
        using (var h = new Harness())
        {
            // Two device records share one simulated terminal: this one on the ISAPI adapter at
            // the first port, the next on the SDK adapter at the second.
            var id = HikvisionTests.Device(h, "hik-isapi", ports[0], "enroll-pass-4");
            var sdk = HikvisionTests.Device(h, "hik-sdk", ports[1], "enroll-pass-4");
            // The ISAPI port is passed as webPort on enrollment and face routes, including the
            // later upload to the SDK device.
            var web = ports[0].ToString();
            Assert.Equal(true, h.Core("/api/enrollment/capabilities", new { deviceId = id, webPort = web })["fingerprint"]);
            // The card is presented before the collect call, so the terminal already has a card
            // read for the collect request to report.
            HikvisionTests.Present(ports[0], "card", "999111", 0);
            Assert.Contains("999111", (string)h.Core("/api/enrollment/collect", new { deviceId = id, webPort = web, method = "card" })["message"]);
            h.Core("/api/member/save", Member("1002", "30", "", new[] { "fingerprint", "face" }, id));
            h.Core("/api/member/save", Member("1003", "30", "", new[] { "face" }, sdk));
            h.Core("/api/member/sync", new { id = "1002", deviceId = id });
            h.Core("/api/member/sync", new { id = "1003", deviceId = sdk });
            // Puts a finger read for member 1002 on the terminal so the fingerprint collect that
            // follows has something to capture.
            HikvisionTests.Present(ports[0], "finger", "1002", 0);
            Assert.Equal(true, h.Core("/api/enrollment/collect", new { deviceId = id, webPort = web, method = "fingerprint", memberId = "1002", finger = "2" })["enrolled"]);
            // Repeating the same member and finger reports alreadyPresent instead of enrolling
            // again.
            Assert.Equal(true, h.Core("/api/enrollment/collect", new { deviceId = id, webPort = web, method = "fingerprint", memberId = "1002", finger = "2" })["alreadyPresent"]);
            // Finger numbers are accepted from 1 to 10; 11 is refused with this exact message.
            Assert.Equal("Choose finger 1 to 10.", Assert.Throws<Exception>(() => h.Core("/api/enrollment/collect", new { deviceId = id, webPort = web, method = "fingerprint", memberId = "1002", finger = "11" })).Message);
            var photo = Jpeg();
            Assert.Equal(true, h.Core("/api/face-photo/upload", new { id = "1002", deviceId = id, photo })["enrolled"]);
            Assert.Equal(true, h.Core("/api/face-photo/upload", new { id = "1002", deviceId = id, photo })["alreadyPresent"]);
            // Member 1003 is assigned only to the SDK device, and the upload for it still carries
            // the ISAPI webPort.
            Assert.Equal(true, h.Core("/api/face-photo/upload", new { id = "1003", deviceId = sdk, webPort = web, photo })["enrolled"]);
            // The newest history entry, written by the last upload, must name the face upload.
            Assert.Contains("Upload member face", h.Db.history.Last().action);
        }
    }
}
