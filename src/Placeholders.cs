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
