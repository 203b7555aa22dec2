/*
 * Tests the start-fresh reset through the harness's HTTP API. An email already stored as the
 * recovery address is flagged on send and refused on reset. A new address gets a challenge whose
 * code comes from relay mail sent after a recorded time, and the reset also needs the confirmation
 * box. After success the running instance refuses state requests until restarted. The restart
 * leaves one account with the new email, a 32-character profile generation, the new admin
 * password, and one backup directory holding gym.bin.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class StartFreshTests
{
    [Fact]
    public void NewAdminIsStagedThenAppliedAtNextStart()
    {
        StandIns.Maker();
        using (var h = new Harness())
        {
            h.SignIn();
            h.Db.accounts[0].recoveryEmail = "old@club.example";
            var used = h.Post("/api/start-fresh/send", new { email = "old@club.example" });
            Assert.Equal(true, used["alreadyUsed"]);
            Assert.Contains("already registered", Assert.Throws<InvalidOperationException>(() => h.Post("/api/start-fresh", new { email = "old@club.example", confirmed = true })).Message);
            // The time is taken before the send, so the code lookup is given a starting point no
            // later than the mail.
            var sent = DateTime.UtcNow;
            var challenge = (string)h.Post("/api/start-fresh/send", new { email = "new@club.example" })["challengeId"];
            var code = StandIns.Code(StandIns.RelayMail, sent);
            var body = new { email = "new@club.example", challengeId = challenge, code, password = "fresh start 9", confirmation = "fresh start 9", confirmed = false };
            // Every field is valid except confirmed, so the confirmation check alone produces this
            // error.
            Assert.Equal("Check the box to confirm the reset.", Assert.Throws<InvalidOperationException>(() => h.Post("/api/start-fresh", body)).Message);
            Assert.Equal(true, h.Post("/api/start-fresh", new { email = "new@club.example", challengeId = challenge, code, password = "fresh start 9", confirmation = "fresh start 9", confirmed = true })["success"]);
            Assert.Equal("Close and reopen the app to finish creating your new account.", Assert.Throws<InvalidOperationException>(() => h.Post("/api/state")).Message);
            h.Restart();
            Assert.Single(h.Db.accounts);
            Assert.Equal("new@club.example", h.Db.accounts[0].recoveryEmail);
            Assert.Equal(32, ((string)Harness.Parse(h.Http("GET", "/api/info").Item2)["profileGeneration"]).Length);
            h.Post("/api/login", new { name = "admin", password = "fresh start 9" });
            // Single fails on zero or several matches, so exactly one backup must sit beside the
            // data directory.
            var backup = Directory.GetDirectories(Path.GetDirectoryName(h.Data), Path.GetFileName(h.Data) + "-backup-*").Single();
            Assert.True(File.Exists(Path.Combine(backup, "gym.bin")));
            // Removing the backup keeps later runs' Single lookup from finding this one.
            Directory.Delete(backup, true);
        }
    }
}
