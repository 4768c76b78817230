/*
 * A launcher that logs in to a server whose base address is read from host.txt, brings local files
 * in line with the server's manifest, and then starts the program named in the login settings.
 * Every network call builds its client from host.txt, so that file must exist before any of them.
 * Command-line switches run parts of this path without a window: --set-host writes the host file,
 * --test-login prints the argument string, and --test-update checks, downloads and checks again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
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

        /// <summary>
        /// Returns 0 on success and 1 for a failed login or files still needed after an update. A
        /// switch applies only when the argument count also matches; anything else opens the
        /// window.
        /// </summary>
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
                var settings = AuthApi.Settings(r);
                Console.WriteLine("LOGIN OK");
                // The cast fails if webInfoContent is not a JSON object, and the lookup throws if
                // the key is absent.
                Console.WriteLine(GameSession.SerializeWebInfo((Dictionary<string, object>)settings["webInfoContent"]));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--test-update")
            {
                string lastStage = string.Empty;
                // Prints a stage only when it changes, so the per-file "Downloading" reports
                // appear once.
                var up = new Updater(args[1], p => {
                    if (p.Stage != lastStage) { Console.WriteLine(p.Stage); lastStage = p.Stage; }
                });
                var manifest = Updater.FetchManifest();
                var todo = up.Check(manifest);
                Console.WriteLine("Manifest: " + manifest.Count + " files, need " + todo.Count + " (" + Format.Bytes(todo.Sum(f => f.Size)) + ")");
                up.Download(todo);
                // Runs the check again against the same manifest, so files whose sizes still
                // differ count as failures.
                var after = up.Check(manifest);
                Console.WriteLine("After update, still needed: " + after.Count);
                return after.Count == 0 ? 0 : 1;
            }

            // Any failure here is swallowed so the window still opens.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
            return 0;
        }
    }

    static class GameHost
    {
        /// <summary>
        /// The relative path means host.txt lives in the current working directory, and any
        /// existing content is replaced.
        /// </summary>
        public static int Write(string host) { File.WriteAllText("host.txt", host); return 0; }
        /// <summary>
        /// A fresh client per call; relative names such as "manifest" resolve against this base
        /// address.
        /// </summary>
        public static WebClient Client() => new WebClient { BaseAddress = File.ReadAllText("host.txt") };
    }

    class LoginResult { public bool Ok; public string Error; public Dictionary<string, object> Settings; }

    static class AuthApi
    {
        /// <summary>
        /// Posts "user:password" as the body and maps the JSON reply onto Ok, Error and Settings.
        /// </summary>
        public static LoginResult Login(string user, string password) => new JavaScriptSerializer().Deserialize<LoginResult>(GameHost.Client().UploadString("cgi-bin/login", user + ":" + password));
        public static Dictionary<string, object> Settings(LoginResult r) => r.Settings;
    }

    static class GameSession
    {
        /// <summary>
        /// For example, {a=1, b=x} gives two tabs followed by "|a=1|b=x", and an empty dictionary
        /// gives just the two tabs.
        /// </summary>
        public static string SerializeWebInfo(Dictionary<string, object> info) => "\t\t" + string.Concat(info.Select(p => "|" + p.Key + "=" + p.Value));
    }

    class UpdateProgress { public string Stage; }

    class Updater
    {
        public class Entry { public string Name; public long Size; }

        string dir;
        Action<UpdateProgress> report;

        public Updater(string dir, Action<UpdateProgress> report) { this.dir = dir; this.report = report; }

        public static List<Entry> FetchManifest() => new JavaScriptSerializer().Deserialize<List<Entry>>(GameHost.Client().DownloadString("manifest"));

        public List<Entry> Check(List<Entry> manifest)
        {
            report(new UpdateProgress { Stage = "Checking" });
            // Only existence and length are compared, so a changed file of the same size counts as
            // current.
            return manifest.Where(f => { var file = new FileInfo(Path.Combine(dir, f.Name)); return !file.Exists || file.Length != f.Size; }).ToList();
        }

        public void Download(List<Entry> files)
        {
            foreach (var f in files)
            {
                report(new UpdateProgress { Stage = "Downloading" });
                GameHost.Client().DownloadFile(f.Name, Path.Combine(dir, f.Name));
            }
        }
    }

    static class Format
    {
        /// <summary>
        /// Divides by 1024*1024; for example, 1572864 gives "1.5 MB" and 0 gives "0 MB".
        /// </summary>
        public static string Bytes(long n) => (n / 1048576.0).ToString("0.##") + " MB";
    }

    class LauncherForm : Form
    {
        TextBox user = new TextBox(), password = new TextBox { Top = 25, UseSystemPasswordChar = true };
        Button play = new Button { Text = "Play", Top = 50 };

        public LauncherForm()
        {
            Text = "Alicia Unleashed";
            Controls.AddRange(new Control[] { user, password, play });
            play.Click += (s, e) =>
            {
                var r = AuthApi.Login(user.Text, password.Text);
                if (!r.Ok) { MessageBox.Show(r.Error); return; }
                // Progress appears in the title bar; everything runs on the UI thread, so the
                // window stays busy until the update ends.
                var up = new Updater(".", p => Text = p.Stage);
                up.Download(up.Check(Updater.FetchManifest()));
                var settings = AuthApi.Settings(r);
                // The serialized web info becomes the command line of the executable named in the
                // settings.
                Process.Start((string)settings["executableProgram"], GameSession.SerializeWebInfo((Dictionary<string, object>)settings["webInfoContent"]));
            };
        }
    }
}
