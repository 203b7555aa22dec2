/*
 * Admin-side tests drive the server through a Harness that signs in, calls core API paths and
 * exposes the database and the data folder. They check four things. An operator account is held to
 * its granted pages and actions, and the last enabled admin can't be disabled. A logo must be a
 * real image, and backup and reset work, with reset leaving a snapshot behind. Mobile links carry
 * a member token that revocation replaces, while the portal port refuses requests without a
 * licence. Without activation, only switching online off succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

public class AdminTests
{
    [Fact]
    public void OperatorIsLimitedToItsPagesAndLastAdminStays()
    {
        using (var h = new Harness())
        {
            h.SignIn();
            // This operator may only add and search. The lookup below uses "front.desk", so the
            // stored name is lower case.
            h.Core("/api/user/save", new { name = "Front.Desk", password = "desk password", role = "operator", enabled = "true", permissions = new[] { "add", "search" } });
            // Disabling the only enabled admin is refused.
            Assert.Equal("Keep at least one enabled Admin.", Assert.Throws<Exception>(() => h.Core("/api/user/save", new { name = "admin", enabled = "false" })).Message);
            // Builds an operator session valid for one hour through the server's AccountSession.
            var desk = (Session)h.Call("AccountSession", h.Db.accounts.Single(a => a.name == "front.desk"), DateTime.UtcNow.AddHours(1));
            // Saving a member is allowed under the add permission.
            h.Core("/api/member/save", MemberPlanTests.Member("1001"), desk);
            // Door listing is a page the operator lacks and plan saving is an action it lacks, and
            // the two refusals use different messages.
            Assert.Equal("Your account does not have permission for this page.", Assert.Throws<Exception>(() => h.Core("/api/doors/list", new { deviceId = "x" }, desk)).Message);
            Assert.Equal("Your account does not have permission for this action.", Assert.Throws<Exception>(() => h.Core("/api/plan/save", new { name = "x" }, desk)).Message);
            // The operator's state leaves out the user list entirely and shows no history.
            var state = h.Core("/api/state", new { }, desk);
            Assert.Null(state["users"]);
            Assert.Empty(state["history"].As());
        }
    }

    [Fact]
    public void ClubLogoBackupAndReset()
    {
        using (var h = new Harness())
        {
            h.SignIn();
            string png;
            // A real 20×10 PNG, base64-encoded for the data URL.
            using (var bitmap = new System.Drawing.Bitmap(20, 10)) using (var stream = new MemoryStream()) { bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png); png = Convert.ToBase64String(stream.ToArray()); }
            h.Core("/api/gym/save", new { name = "Iron Club", address = "Main street", phone = "0750", logo = "data:image/png;base64," + png });
            Assert.StartsWith("data:image/png;base64,", h.Db.gym.logo);
            // "AAAA" decodes to three zero bytes, which are not an image, so the save is refused.
            Assert.Contains("valid PNG/JPG logo", Assert.Throws<Exception>(() => h.Core("/api/gym/save", new { name = "Iron Club", logo = "data:image/png;base64,AAAA" })).Message);
            h.Core("/api/member/save", MemberPlanTests.Member("1001"));
            var backup = h.Post("/api/maintenance/backup");
            Assert.EndsWith(".adtgym", (string)backup["fileName"]);
            // The backup is the data folder's gym.bin byte for byte, encoded as base64.
            Assert.Equal(File.ReadAllBytes(Path.Combine(h.Data, "gym.bin")), Convert.FromBase64String((string)backup["base64"]));
            // A lower-case confirmation is rejected; only the full phrase on the next line resets.
            Assert.Contains("Type RESET", Assert.Throws<Exception>(() => h.Core("/api/maintenance/reset", new { confirmation = "reset" })).Message);
            h.Core("/api/maintenance/reset", new { confirmation = "RESET BRARANIX GYM" });
            // Reset empties the members and keeps one account, and it leaves exactly one
            // before-reset backup in the data folder.
            Assert.Empty(h.Db.members);
            Assert.Single(Directory.GetFiles(h.Data, "before-reset-*.adtgym"));
            Assert.Single(h.Db.accounts);
        }
    }

    [Fact]
    public void MobileLinksRevokeAndPortalStaysBehindLicence()
    {
        using (var h = new Harness())
        {
            // The mobile portal listens one port above the main server.
            Assert.Equal(h.Port + 1, h.Core("/api/mobile/config", new { })["port"]);
            // A public origin that is not HTTPS is refused.
            Assert.Contains("HTTPS origin", Assert.Throws<Exception>(() => h.Core("/api/mobile/settings", new { enabled = "true", publicOrigin = "http://club.example" })).Message);
            h.Core("/api/mobile/settings", new { enabled = "true", publicOrigin = "https://club.example" });
            h.Core("/api/member/save", MemberPlanTests.Member("1001"));
            var url = (string)h.Core("/api/mobile/link", new { memberId = "1001", language = "ar" })["url"];
            var token = h.Db.members[0].mobileToken;
            // The link carries the token, member id, URL-encoded name and language after the "#".
            Assert.Contains("#token=" + token + "&member=1001&name=Rana%20Aziz&lang=ar", url);
            // A second link reuses the same token; it is the third "="-separated piece, cut at the
            // next "&".
            Assert.Equal(token, (string)h.Core("/api/mobile/link", new { memberId = "1001" })["url"].ToString().Split('=')[2].Split('&')[0]);
            h.Core("/api/mobile/revoke", new { memberId = "1001" });
            // Revoking replaces the stored token, so links built earlier no longer carry the
            // current one.
            Assert.NotEqual(token, h.Db.members[0].mobileToken);
            Assert.Equal("Mobile Test Member", h.Core("/api/mobile/test-member", new { })["name"]);
            // The portal's own licence check comes first, so an unlicensed portal serves nothing.
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + (h.Port + 1) + "/");
            var error = Assert.Throws<WebException>(() => request.GetResponse());
            // The refusal arrives as HTTP 400, so GetResponse throws a WebException that carries
            // the response.
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
        }
    }

    [Fact]
    public void OnlineStatusProvisionAndSwitchingOffWithoutOnlineLicence()
    {
        using (var h = new Harness())
        {
            var status = h.Core("/api/online/status", new { });
            Assert.Equal("https://gym-service.example", status["url"]);
            // Without activation, the status reports licensed as false.
            Assert.Equal(false, status["licensed"]);
            // Switching online off is the one save accepted without the licence.
            Assert.Equal(false, h.Core("/api/online/save", new { enabled = "false" })["enabled"]);
            // Everything else, the provision file included, needs the online licence first.
            foreach (var path in new[] { "/api/online/provision", "/api/online/save", "/api/online/sync" })
                Assert.Contains("Local BRARANIX GYM activation is required", Assert.Throws<InvalidOperationException>(() => h.Core(path, new { enabled = "true" })).Message);
            // The portal address is built from the club slug.
            Assert.Equal("https://club.gym.vendor.example/", h.Call("ClubPortalFromSlug", "club"));
        }
    }
}
