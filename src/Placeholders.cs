using System;
using System.Collections.Generic;
static class AkuvoxApi
{
    const string Unfinished = "The Akuvox adapter is not available in this build yet.";
    internal static Dictionary<string, object> ProbeSystem(Device d, bool legacy) { throw new NotSupportedException(Unfinished); }
    internal static string Text(Dictionary<string, object> reply, string key) { object v; return reply != null && reply.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : ""; }
    internal static Dictionary<string, object> SystemStatus(Device d) { throw new NotSupportedException(Unfinished); }
    internal static object DescribeConnection(Device d, Dictionary<string, object> system, bool checkRelays) { throw new NotSupportedException(Unfinished); }
    internal static VerificationResult Verify(Device d, Member m) { throw new NotSupportedException(Unfinished); }
    internal static void Open(Device d, int door, int seconds) { throw new NotSupportedException(Unfinished); }
    internal static object ReaderCapabilities(Device d) { throw new NotSupportedException(Unfinished); }
    internal static object ReadCard(Device d) { throw new NotSupportedException(Unfinished); }
    internal static void Sync(Device d, Member m) { throw new NotSupportedException(Unfinished); }
    internal static List<ImportCandidate> ReadPeople(Device d) { throw new NotSupportedException(Unfinished); }
    internal static object DoorState(Device d, int door) { throw new NotSupportedException(Unfinished); }
}
static class AccessEventMonitor
{
    internal sealed class Result { public EntryEvent[] events = new EntryEvent[0]; public string[] serialCursor = new string[0]; public DateTimeOffset cursor; }
    internal static bool Supports(string model) { return false; }
    internal static System.Threading.Tasks.Task<string[]> FindCursors(string host, int port, string username, string secret, DateTimeOffset cursor, int skip, System.Threading.CancellationToken token) { throw new NotSupportedException(); }
    internal static System.Threading.Tasks.Task<Result> Poll(string host, int port, string username, string secret, DateTimeOffset cursor, bool serialCursorKnown, string[] serials, DateTimeOffset now, System.Threading.CancellationToken token) { throw new NotSupportedException(); }
    internal static string Format(DateTimeOffset time) { return time.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture); }
}
static class TerminalEnrollment
{
    internal static object Capabilities(Device d, int webPort) { throw new NotSupportedException("Terminal enrollment is not available in this build yet."); }
    internal static TerminalBiometricResult Collect(Device d, int webPort, string method, Member m, int finger, byte[] photo) { throw new NotSupportedException("Terminal enrollment is not available in this build yet."); }
}
