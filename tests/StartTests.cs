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
}
