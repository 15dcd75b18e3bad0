/*
 * Starts the overlay only when its executable sits in a folder named KUTU10_OVERLAY, taking that
 * folder's parent as the client directory. It reads one JSON line from standard input carrying an
 * endpoint, ticket, account and process id, and checks each value. It stores the endpoint and
 * ticket on BoxService, then runs a WPF application under a named mutex so only one instance runs
 * per session. Every failed check, and any exception, ends the process without output.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;

namespace BraroRo
{
    internal static class Program
    {
        [STAThread]
        public static void Main()
        {
            GameWindow.SetProcessDPIAware();
            // The trailing separator is trimmed so that GetFileName returns the folder name and
            // GetParent returns the folder that contains it.
            var overlayDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var clientDirectory = Directory.GetParent(overlayDirectory);
            if (clientDirectory == null || !string.Equals(Path.GetFileName(overlayDirectory), "KUTU10_OVERLAY", StringComparison.OrdinalIgnoreCase)) return;

            Bootstrap bootstrap;
            Uri endpoint;
            try
            {
                var line = Console.In.ReadLine();
                // ReadLine returns null once standard input is closed; a line over 2048 characters
                // is rejected before it is deserialized.
                if (line == null || line.Length > 2048) return;
                bootstrap = new JavaScriptSerializer().Deserialize<Bootstrap>(line);
                if (bootstrap == null || !Uri.TryCreate(bootstrap.Endpoint, UriKind.Absolute, out endpoint)) return;
                // Plain http is accepted only when the host is a loopback address.
                var trustedScheme = endpoint.Scheme == Uri.UriSchemeHttps || (endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback);
                // The path must match exactly. The ticket must be 64 lowercase hex characters, and
                // the account 1 to 15 lowercase letters, digits or underscores.
                if (!trustedScheme
                    || endpoint.AbsolutePath != "/api/launcher/hesap/kutu"
                    || string.IsNullOrEmpty(bootstrap.Ticket) || !Regex.IsMatch(bootstrap.Ticket, "^[0-9a-f]{64}$")
                    || string.IsNullOrEmpty(bootstrap.Account) || !Regex.IsMatch(bootstrap.Account, "^[a-z0-9_]{1,15}$"))
                    return;
            }
            catch (Exception) { return; }

            BoxService.Endpoint = endpoint;
            BoxService.Ticket = bootstrap.Ticket;

            using (var mutex = new Mutex(false, "Local\\BraroRoBox10Overlay"))
            {
                // A zero timeout returns at once; false means another process in this session
                // already holds the mutex.
                if (!mutex.WaitOne(0)) return;
                try
                {
                    try
                    {
                        // With OnExplicitShutdown, Run keeps going after windows close until
                        // Shutdown is called.
                        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                        new Overlay(application, clientDirectory.FullName, overlayDirectory, bootstrap.Account, bootstrap.BootstrapPID);
                        application.Run();
                    }
                    catch (Exception) { }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        public sealed class Bootstrap
        {
            public string Endpoint { get; set; }
            public string Ticket { get; set; }
            public string Account { get; set; }
            public int BootstrapPID { get; set; }
        }
    }
}
