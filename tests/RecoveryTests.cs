/*
 * Tests of password recovery by email, run over HTTP through Harness with a signed-in admin. The
 * first test checks the SMTP settings rules, which ports are allowed, the required fields, and
 * keeping or clearing the stored password. It then enrols a recovery address with a code that the
 * local SMTP server writes to a folder. The second test locks the admin out with wrong passwords,
 * then resets the password with a code sent through the relay and signs in with the new one. A
 * last check calls GymEmailRecovery directly to show that code expiry follows the clock passed to
 * Send and Consume.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class RecoveryTests
{
    [Fact]
    public void MailSettingsRulesThenEnrollThroughSmtp()
    {
        // Starts the local SMTP server on port 2525, which also starts the relay servers first.
        StandIns.Smtp();
        using (var h = new Harness())
        {
            h.SignIn();
            // Port 25 is outside the allowed set, so the save fails and Post throws with the
            // server's error text.
            var bad = Assert.Throws<InvalidOperationException>(() => h.Post("/api/recovery/settings", new { save = "yes", enabled = "true", host = "localhost", port = "25", from = "gym@club.example" }));
            Assert.Equal("Choose SMTP port 465, 587 or 2525.", bad.Message);
            bad = Assert.Throws<InvalidOperationException>(() => h.Post("/api/recovery/settings", new { save = "yes", enabled = "true", host = "localhost", port = "2525", from = "" }));
            Assert.StartsWith("Enter the SMTP host, sender address", bad.Message);
            h.Post("/api/recovery/settings", new { save = "yes", enabled = "false", host = "localhost", port = "2525", from = "gym@club.example", username = "mailer", password = "secret" });
            // An empty password on a later save keeps the stored one, so hasPassword stays true.
            Assert.Equal(true, h.Post("/api/recovery/settings", new { save = "yes", enabled = "false", host = "localhost", port = "2525", from = "gym@club.example", username = "mailer", password = "" })["hasPassword"]);
            // Clears the stored password and empties the username while enabling recovery, so the
            // following send goes to the SMTP server on 2525 with no login.
            h.Post("/api/recovery/settings", new { save = "yes", enabled = "true", host = "localhost", port = "2525", from = "gym@club.example", username = "", clearPassword = "true" });
            // Taken before the send so StandIns.Code only looks at mail written from this moment
            // on.
            var sent = DateTime.UtcNow;
            var challenge = (string)h.Post("/api/recovery/send", new { purpose = "enroll", email = "owner@club.example" })["challengeId"];
            var code = StandIns.Code(StandIns.SmtpMail, sent);
            Assert.Equal("owner@club.example", h.Post("/api/recovery/enroll", new { challengeId = challenge, email = "owner@club.example", code })["email"]);
            Assert.Equal("owner@club.example", h.Db.accounts[0].recoveryEmail);
        }
    }

    [Fact]
    public void LockedOutAdminResetsThroughRelayAndSignsIn()
    {
        // Starts the relay servers, whose mail folder receives the reset code.
        StandIns.Maker();
        using (var h = new Harness())
        {
            h.SignIn();
            h.Db.accounts[0].recoveryEmail = "boss@club.example";
            h.Post("/api/logout");
            // Five wrong passwords in a row, each answered with 400.
            for (int i = 0; i < 5; i++) Assert.Equal(400, h.Http("POST", "/api/login", new { name = "admin", password = "wrong password" }).Item1);
            // The correct password is still refused once the attempt limit is reached.
            Assert.Contains("Too many attempts", h.Http("POST", "/api/login", new { name = "admin", password = "correct horse 1" }).Item2);
            var sent = DateTime.UtcNow;
            var challenge = (string)h.Post("/api/recovery/send", new { purpose = "reset", name = "admin", email = "boss@club.example" })["challengeId"];
            var code = StandIns.Code(StandIns.RelayMail, sent);
            // Picks a six-digit code certain to differ from the real one.
            var wrong = code == "000000" ? "111111" : "000000";
            Assert.Equal("Invalid or expired verification code.", Assert.Throws<InvalidOperationException>(() => h.Post("/api/recovery/verify-reset", new { purpose = "reset", name = "admin", email = "boss@club.example", challengeId = challenge, code = wrong })).Message);
            // A matching code is exchanged for a reset token, which the reset call then takes in
            // its place.
            var token = (string)h.Post("/api/recovery/verify-reset", new { purpose = "reset", name = "admin", email = "boss@club.example", challengeId = challenge, code })["resetToken"];
            h.Post("/api/recovery/reset", new { purpose = "reset", name = "admin", email = "boss@club.example", resetToken = token, password = "new password 2", confirmation = "new password 2" });
            // The new password signs in even though the lockout above refused the old one.
            h.Post("/api/login", new { name = "admin", password = "new password 2" });
            Assert.Equal(200, h.Http("POST", "/api/state").Item1);
        }
        // A relay-issued code lasts ten minutes by the clock that Send and Consume are given.
        var recovery = new GymEmailRecovery(() => new GymRecoveryMailSettings());
        // Three hours ahead of real time: if expiry used the wall clock instead of the passed
        // clock, the later Consume would not be one minute after Send.
        var clock = DateTime.UtcNow.AddHours(3);
        // The real time is kept apart from the shifted clock because StandIns.Code filters mail
        // files by their real write time.
        var sentAt = DateTime.UtcNow;
        var id = recovery.Send("desk@club.example", "reset", "admin", true, clock);
        Assert.Equal("desk@club.example", recovery.Consume(id, "desk@club.example", "reset", "admin", StandIns.Code(StandIns.RelayMail, sentAt), clock.AddMinutes(1)));
    }
}
