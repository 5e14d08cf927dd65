/*
 * Entry point for a setup program that installs or uninstalls an add-in for the supported host
 * versions. It loads the configuration first and exits with code 1 if that fails. It then takes
 * one of three paths. The /removelegacy switch removes the old version directly. The /silent
 * switch runs Silent, which reports its outcome through exit codes. With neither switch, it shows
 * the setup wizard form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BimQualitySetup
{
    internal static class Program
    {
        // declare this process DPI-aware so the wizard
        // is rendered at the real resolution instead of being bitmap-scaled on hi-DPI screens
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // Switches are lowercased so they match in any case, but the set loses their order, so
            // positional values are read from args instead.
            var opt = new HashSet<string>(
                args.Select(a => a.ToLowerInvariant()));

            Config cfg;
            try
            {
                cfg = Config.Load();
            }
            catch (Exception x)
            {
                // No log entry is written here, because the log line for this run only comes after
                // a successful load.
                MessageBox.Show("This setup file is damaged: " + x.Message,
                    "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            bool uninstall = opt.Contains("/uninstall");
            bool silent = opt.Contains("/silent");

            Engine.Log("---- " + cfg.Product + " " + cfg.Version + " setup " + string.Join(" ", args));

            // self-elevation to standalone-remove the old version
            if (opt.Contains("/removelegacy"))
            {
                // The second raw argument names the backup directory; without it a new one is made
                // from the config.
                string backup = args.Length > 1 ? args[1] : Engine.NewBackupDir(cfg);
                try { return Engine.RemoveLegacy(cfg, backup); }
                catch (Exception x) { Engine.Log(x.ToString()); return 1; }
            }

            // Silent mode returns before DPI and visual-style setup, since it shows no window.
            if (silent) return Silent(cfg, uninstall);

            // A failure of the DPI call is ignored and setup goes on.
            try { SetProcessDPIAware(); }
            catch { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new SetupForm(cfg, uninstall));
            return 0;
        }

        /// <summary>
        /// Exit codes are 0 for success, 1 for any exception, 2 when no supported version is found,
        /// 3 while the host is running and 4 when the old version stays.
        /// </summary>
        private static int Silent(Config cfg, bool uninstall)
        {
            Engine.Status = s => Engine.Log(s);
            try
            {
                if (uninstall)
                {
                    // Only versions with the product installed are checked for running instances.
                    var running = Engine.RunningRevit(cfg.Versions.Where(v => Engine.IsInstalledFor(cfg, v)).ToList());
                    if (running.Count > 0)
                    {
                        Engine.Log("Revit is running");
                        return 3;
                    }
                    Engine.Uninstall(cfg);
                    Engine.ScheduleProgramDirDelete(cfg);
                    return 0;
                }

                var vers = Engine.InstalledRevit(cfg);
                if (vers.Count == 0)
                {
                    Engine.Log("No supported Revit found");
                    return 2;
                }

                var open = Engine.RunningRevit(vers);
                if (open.Count > 0)
                {
                    Engine.Log("Revit is running");
                    return 3;
                }

                if (Engine.LegacyFiles(cfg).Count > 0)
                {
                    string backup;
                    // The old version must be gone before Install runs; on refusal the backup
                    // value is logged.
                    if (!Engine.RemoveLegacyWithPrompt(cfg, out backup))
                    {
                        Engine.Log("Old version not removed: " + backup);
                        return 4;
                    }
                }

                Engine.Install(cfg, vers);
                return 0;
            }
            catch (Exception x)
            {
                Engine.Log(x.ToString());
                return 1;
            }
        }
    }
}
