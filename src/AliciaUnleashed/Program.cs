using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace AliciaUnleashed
{
    static class Program
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // Dev/verification entry points that don't open the UI.
            if (args.Length == 2 && args[0] == "--set-host")
                return GameHost.Write(args[1]);
            if (args.Length == 3 && args[0] == "--test-login")
            {
                var r = AuthApi.Login(args[1], args[2]);
                if (!r.Ok) { Console.WriteLine("LOGIN FAILED: " + r.Error); return 1; }
                var s = AuthApi.Settings(r);
                Console.WriteLine("LOGIN OK");
                Console.WriteLine(GameSession.SerializeWebInfo((Dictionary<string, object>)s["webInfoContent"]));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--test-update")
            {
                string lastStage = string.Empty;
                var up = new Updater(args[1], p => {
                    if (p.Stage != lastStage) { Console.WriteLine(p.Stage); lastStage = p.Stage; }
                });
                var manifest = Updater.FetchManifest();
                var todo = up.Check(manifest);
                Console.WriteLine("Manifest: " + manifest.Count + " files, need " + todo.Count + " (" + Format.Bytes(todo.Sum(f => f.Size)) + ")");
                up.Download(todo);
                var after = up.Check(manifest);
                Console.WriteLine("After update, still needed: " + after.Count);
                return after.Count == 0 ? 0 : 1;
            }

            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
            return 0;
        }
    }
}
