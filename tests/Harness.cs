using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

/// <summary>
/// One running server on free ports with its own data folder. Http talks to it as the dashboard
/// does; Core runs a job behind the licence check the way Operation hands it on, with an admin
/// session (the licence itself stays refused).
/// </summary>
sealed class Harness : IDisposable
{
    internal readonly string Data = Path.Combine(Path.GetTempPath(), "gym-test-" + Guid.NewGuid().ToString("N"));
    internal int Port = FreePort();
    internal GymServer Server;
    internal string Cookie = "";
    internal static readonly string Web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
    internal Harness(bool demo = false) { Server = new GymServer(Web, Data, Port, demo); }
    /// <summary>Stops the server and starts the program again on the same data folder.</summary>
    internal void Restart() { Server.Dispose(); Port = FreePort(); Cookie = ""; Server = new GymServer(Web, Data, Port, false); }
    internal static int FreePort()
    {
        for (;;)
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            try { var next = new TcpListener(IPAddress.Any, port + 1); next.Start(); next.Stop(); return port; } catch (SocketException) { }
        }
    }
    internal static Dictionary<string, object> Parse(string json) { return (Dictionary<string, object>)GymServer.Json().DeserializeObject(json); }
    internal static string Serialize(object value) { return GymServer.Json().Serialize(value); }
    /// <summary>Returns the status code and body; sends the key, cookie and a JSON body on POST.</summary>
    internal Tuple<int, string> Http(string method, string path, object body = null, Dictionary<string, string> headers = null)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        request.Method = method; request.AllowAutoRedirect = false; request.Proxy = null; request.Timeout = 30000;
        if (Cookie != "") request.Headers["Cookie"] = Cookie;
        if (headers != null) foreach (var h in headers) request.Headers[h.Key] = h.Value;
        if (method == "POST")
        {
            request.Headers["X-Gym-Key"] = Server.Key; request.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(Serialize(body ?? new object()));
            request.ContentLength = bytes.Length; using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        using (response) using (var reader = new StreamReader(response.GetResponseStream()))
        {
            string set = response.Headers["Set-Cookie"];
            if (set != null) Cookie = set.Split(';')[0];
            return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
        }
    }
    /// <summary>POSTs and returns the parsed reply; a non-200 reply throws with the server's error.</summary>
    internal Dictionary<string, object> Post(string path, object body = null)
    {
        var r = Http("POST", path, body);
        if (r.Item1 != 200) throw new InvalidOperationException(Parse(r.Item2)["error"] as string ?? r.Item2);
        return Parse(r.Item2);
    }
    internal void SignIn(string password = "correct horse 1")
    {
        if (Convert.ToBoolean(Parse(Http("GET", "/api/info").Item2)["needsSetup"])) Post("/api/setup", new { password, confirmation = password });
        else Post("/api/login", new { name = "admin", password });
    }
    internal static Session Admin() { return new Session { name = "admin", role = "admin", permissions = GymPagePermissions.Pages, expires = DateTime.UtcNow.AddHours(1) }; }
    /// <summary>Runs a job the way Operation hands it to OperationCore, past the licence check.</summary>
    internal Dictionary<string, object> Core(string path, object body, Session user = null) { return (Dictionary<string, object>)CoreValue(path, body, user); }
    internal object CoreValue(string path, object body, Session user = null)
    {
        user = user ?? Admin();
        var input = Parse(Serialize(body));
        object result;
        lock (Field<object>("gate"))
        {
            try
            {
                user.pagePermissionAuthorized = (bool)Call("AuthorizePageOperation", path, user);
                result = Call("OperationCore", path, input, user);
            }
            finally { user.pagePermissionAuthorized = false; }
        }
        return GymServer.Json().DeserializeObject(Serialize(result));
    }
    internal object Call(string name, params object[] args)
    {
        var method = typeof(GymServer).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        try { return method.Invoke(method.IsStatic ? null : Server, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
    internal T Field<T>(string name) { return (T)typeof(GymServer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Server); }
    internal Store Db { get { return Field<Store>("db"); } }
    public void Dispose() { Server.Dispose(); try { Directory.Delete(Data, true); } catch { } }
}
