/*
 * Drives the updater through its HTTP endpoints against a feed that a python stub script fills.
 * Feed writes an installer file with given text and publishes it under a version. Settle polls
 * while busy. The test toggles automatic updates, then expects same version to report current and
 * a higher one available. A replaced setup file must fail verification, while republishing lets
 * download reach ready. Install needs confirmation before the override receives the downloaded
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

public class UpdateTests
{
    static void Feed(string version, string content)
    {
        var installer = Path.Combine(StandIns.Temp, "installer.bin");
        File.WriteAllText(installer, content);
        StandIns.Run("python3", "stubs/maker_servers.py feed " + installer + " " + version + " --feed " + StandIns.Feed);
    }
    static Dictionary<string, object> Settle(Harness h, Dictionary<string, object> status)
    {
        // Polls every 100 ms up to 200 times, about 20 seconds. It returns the last status even if
        // still busy, leaving the caller's assertion to fail.
        for (int i = 0; i < 200 && (bool)status["busy"]; i++) { Thread.Sleep(100); status = h.Post("/api/update/status"); }
        return status;
    }

    [Fact]
    public void PreferencesCheckDownloadVerifyAndInstall()
    {
        StandIns.Maker();
        using (var h = new Harness())
        {
            h.SignIn();
            Assert.Equal(GymDesktopUpdater.Feed, h.Post("/api/update/preferences")["feed"]);
            Assert.Equal(true, h.Post("/api/update/preferences", new { save = "yes", automatic = "true" })["automatic"]);
            // Waits for any work started by enabling automatic updates before switching it off and
            // checking by hand.
            Settle(h, h.Post("/api/update/status"));
            Assert.Equal(false, h.Post("/api/update/preferences", new { save = "yes", automatic = "false" })["automatic"]);
            Feed("1.0.0", "same version");
            Assert.Equal("current", Settle(h, h.Post("/api/update/check"))["status"]);
            Feed("1.0.2", "good installer");
            // The published setup file is overwritten after Feed ran, so the download below is
            // expected to fail verification.
            File.WriteAllText(Path.Combine(StandIns.Feed, "Setup-1.0.2.exe"), "evil installer");
            Assert.Equal("available", Settle(h, h.Post("/api/update/check"))["status"]);
            var refused = Settle(h, h.Post("/api/update/download"));
            Assert.Equal("error", refused["status"]);
            Assert.Contains("Installer verification failed", (string)refused["message"]);
            // Publishing the same text again replaces the altered file, letting the next download
            // pass.
            Feed("1.0.2", "good installer");
            Assert.Equal("ready", Settle(h, h.Post("/api/update/download"))["status"]);
            Assert.Equal("Confirm installation from this Windows computer.", Assert.Throws<InvalidOperationException>(() => h.Post("/api/update/install", new { confirmed = "no" })).Message);
            string started = null;
            // The override takes the installer path instead of starting it, so its content can be
            // read back.
            h.Field<GymDesktopUpdater>("gymUpdater").InstallerOverride = file => started = file;
            Assert.Equal("installing", h.Post("/api/update/install", new { confirmed = "yes" })["status"]);
            Assert.Equal("good installer", File.ReadAllText(started));
        }
    }
}
