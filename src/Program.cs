/*
 * Program.Main reads command-line flags to choose the port and data folder, then starts a
 * console-hosted server that blocks forever or the desktop window. A self-test flag instead writes
 * a JSON report from VendorSdk and exits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IOPath = System.IO.Path;

class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // Points relative paths at the executable's folder, wherever the program was launched
            // from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            int sdkSelfTestIndex = Array.IndexOf(args, "--sdk-self-test");
            if (sdkSelfTestIndex >= 0)
            {
                // The output path must follow the flag. If it is missing, the exception is caught
                // below and shown.
                File.WriteAllText(args[sdkSelfTestIndex + 1], GymServer.Json().Serialize(VendorSdk.SelfTest()));
                VendorSdk.Cleanup();
                return;
            }
            bool demo = args.Contains("--demo"), console = args.Contains("--console");
            int port = 8806;
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Demo mode uses its own folder, so demo data stays apart from real data, and --data
            // overrides either folder.
            string data = IOPath.Combine(local, "BRARANIX GYM", demo ? "demo" : "data");
            // The loop stops one short, so a flag in last position without a value is ignored. A
            // repeated flag takes its last value, and a non-numeric port throws into the catch.
            for (int i = 0; i < args.Length - 1; i++) { if (args[i] == "--port") port = int.Parse(args[i + 1]); if (args[i] == "--data") data = args[i + 1]; }
            string web = IOPath.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
            if (console)
                using (new GymServer(web, data, port, demo))
                {
                    Console.WriteLine("BRARANIX GYM listening on port " + port);
                    // Blocks for the lifetime of the process while the server runs, so ending the
                    // process is the way to stop it.
                    Thread.Sleep(Timeout.Infinite);
                }
            else
                GymDesktop.Run(web, data, port, demo);
        }
        catch (Exception error)
        {
            // Any startup failure, including bad arguments, is reported in a message box, even in
            // console mode.
            MessageBox.Show(error.Message, "BRARANIX GYM");
        }
    }
}
