/*
 * Entry point. Reads the update site from UpdateFeed.BaseUrl, or from the first argument when one
 * is given, and opens the launcher window for the folder the exe runs from. The arguments are
 * passed on, each quoted, so that a launcher restarted by its self-update gets the same ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HunterAcademy.Update;

namespace HunterAcademy.Update.Launcher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            RemoteSource remote = new RemoteSource(args.Length > 0 ? args[0] : UpdateFeed.BaseUrl);
            string relaunchArgs = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
            Application.Run(new LauncherForm(Path.GetDirectoryName(Application.ExecutablePath), remote, relaunchArgs));
        }
    }
}
