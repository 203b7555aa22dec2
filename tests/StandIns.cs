/*
 * Starts the local helper processes the tests need: relay servers, an SMTP server and terminal
 * simulators. Each is run from the project root, and the pid of each is written to a pids file in
 * a per-run temp folder. Start checks that the port is free, launches the program through bash
 * with output sent to a log, and waits until the port accepts connections. The relay and SMTP
 * servers are wrapped in Lazy, so they start at most once per run, and the SMTP server forces the
 * relay setup first. Terminal simulators are started anew on fresh ports for each call. Code reads
 * six-digit verification codes back out of the mail folders the servers write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Starts the stand-ins of stubs/ and the real SMTP server for the tests, each once, and ends them
/// when the test run ends.
/// </summary>
static class StandIns
{
    /// <summary>
    /// Located once by walking up from the test binary folder to the folder holding Gym.csproj.
    /// </summary>
    internal static readonly string Root = FindRoot();
    /// <summary>
    /// A fresh folder per run holds the mail folders, feed, logs and pids file.
    /// </summary>
    internal static readonly string Temp = Path.Combine(Path.GetTempPath(), "gym-standins-" + Guid.NewGuid().ToString("N"));
    internal static string RelayMail { get { return Path.Combine(Temp, "relay-mail"); } }
    internal static string Feed { get { return Path.Combine(Temp, "feed"); } }
    internal static string SmtpMail { get { return Path.Combine(Temp, "smtp-mail"); } }
    /// <summary>
    /// Runs the local CA setup script to completion, then starts the relay servers and waits until
    /// port 443 answers.
    /// </summary>
    static readonly Lazy<Process> maker = new Lazy<Process>(() => {
        Run("bash", Path.Combine(Root, "stubs", "setup-local-ca.sh"));
        return Start("python3", "stubs/maker_servers.py --mail " + RelayMail + " --feed " + Feed, 443);
    });
    static readonly Lazy<Process> smtp = new Lazy<Process>(() => {
        // Forcing maker first means the CA setup script has run before the SMTP server is started
        // with the certificate and key under stubs/out.
        maker.Value.ToString();
        return Start("/usr/bin/python3", "-m aiosmtpd -n -l localhost:2525 --tlscert stubs/out/server.crt --tlskey stubs/out/server.key -c aiosmtpd.handlers.Mailbox " + SmtpMail, 2525);
    });
    /// <summary>
    /// Reading Value is what starts the Lazy; ToString only consumes the result.
    /// </summary>
    internal static void Maker() { maker.Value.ToString(); }
    /// <summary>A Hikvision terminal stand-in on free ports, ISAPI and SDK, with the given account.</summary>
    internal static int[] Hikvision(string password)
    {
        // Two separate free ports; FreePort also checks that the port just above each one is free.
        int isapi = Harness.FreePort(), sdk = Harness.FreePort();
        // Waits only on the ISAPI port before returning both ports.
        Start("python3", "stubs/hikvision_terminal.py --port " + isapi + " --sdk-port " + sdk + " --password " + password, isapi);
        return new[] { isapi, sdk };
    }
    internal static void Smtp() { smtp.Value.ToString(); }
    static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Gym.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
    internal static void Run(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Root }))
        {
            p.WaitForExit();
            // A non-zero exit code from the setup step stops the run with the command line in the
            // message.
            if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " exited " + p.ExitCode);
        }
    }
    internal static Process Start(string file, string args, int port, string host = "127.0.0.1")
    {
        Directory.CreateDirectory(Temp);
        // A successful connection means something already listens, and the exception thrown inside
        // is not a SocketException, so it escapes. A refused connection is caught, and start-up
        // continues.
        try { using (new TcpClient(host, port)) throw new InvalidOperationException("Port " + port + " is taken; stop what listens there before the tests."); } catch (SocketException) { }
        // tests/run ends every process listed in the pids file when the run ends.
        var log = Path.Combine(Temp, Path.GetFileName(file) + "-" + port + ".log");
        // exec replaces bash with the program itself, so the pid written to the pids file belongs
        // to the server, and both output streams go to its log.
        var p = Process.Start(new ProcessStartInfo("bash", "-c \"exec " + file + " " + args + " > " + log + " 2>&1\"") { UseShellExecute = false, WorkingDirectory = Root });
        File.AppendAllText(Path.Combine(Temp, "pids"), p.Id + "\n");
        // Polls every 100 ms, up to 100 times (about 10 seconds), until the port accepts a
        // connection.
        for (int i = 0; i < 100; i++)
        {
            try { using (var c = new TcpClient(host, port)) return p; } catch (SocketException) { }
            // Stops waiting as soon as the process has died, instead of running out the full
            // timeout.
            if (p.HasExited) throw new InvalidOperationException(file + " " + args + " exited " + p.ExitCode);
            Thread.Sleep(100);
        }
        throw new TimeoutException(file + " did not listen on " + port);
    }
    /// <summary>Waits for the newest six-digit code written into a mail folder after the given time.</summary>
    internal static string Code(string folder, DateTime after)
    {
        for (int i = 0; i < 100; i++)
        {
            // Takes the most recently written file in the folder tree whose write time is no
            // earlier than one second before the given time. It gives null while the folder does
            // not exist yet.
            var file = Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => File.GetLastWriteTimeUtc(f) >= after.AddSeconds(-1)).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault() : null;
            if (file != null)
            {
                // The code is the first six digits that follow "code is: " in the mail text. A
                // file without that pattern is ignored, and the loop retries.
                var match = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(file), @"code is: ([0-9]{6})");
                if (match.Success) return match.Groups[1].Value;
            }
            Thread.Sleep(100);
        }
        // Reached after about 10 seconds without a matching file.
        throw new TimeoutException("No code arrived in " + folder);
    }
}
