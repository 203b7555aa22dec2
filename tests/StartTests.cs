/*
 * Covers startup against a fresh harness. The first test checks that info reports setup needed and
 * the three-part assembly version, that logout leads to 401, that a second sign-in works, and that
 * the license reads inactive. The second test checks the open redirect, the page's app.js
 * reference, the dashboard key rule and a 404 for a path above the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void ConsoleStartAnswersInfoAndSetupThenSignIn()
    {
        using (var h = new Harness())
        {
            var info = Harness.Parse(h.Http("GET", "/api/info").Item2);
            Assert.Equal(true, info["needsSetup"]);
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(3), info["version"]);
            h.SignIn();
            Assert.Equal("admin", ((Dictionary<string, object>)h.Post("/api/state")["user"])["name"]);
            h.Post("/api/logout");
            Assert.Equal(401, h.Http("POST", "/api/state").Item1);
            h.SignIn();
            Assert.Equal(false, ((Dictionary<string, object>)h.Post("/api/state")["license"])["active"]);
        }
    }

    [Fact]
    public void DashboardPageAndKeyAreServed()
    {
        using (var h = new Harness())
        {
            var open = h.Http("GET", "/api/open");
            Assert.Equal(302, open.Item1);
            var page = h.Http("GET", "/");
            Assert.Contains("src=\"/app.js\"", page.Item2);
            Assert.Contains("X-Gym-Key", h.Http("GET", "/app.js").Item2);
            // Without the reconnect header the key request is refused; with it the body carries
            // the server's own key.
            Assert.Equal(403, h.Http("GET", "/api/dashboard-key").Item1);
            var reconnect = h.Http("GET", "/api/dashboard-key", null, new Dictionary<string, string> { { "X-Gym-Reconnect", "1" } });
            Assert.Equal(h.Server.Key, Harness.Parse(reconnect.Item2)["key"]);
            Assert.Equal(404, h.Http("GET", "/../gym.bin").Item1);
        }
    }
}
