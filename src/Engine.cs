/*
 * Finds installed Revit versions, writes the add-in's embedded files into each version's per-user
 * Addins folder or deletes them, and moves older machine-wide copies from ProgramData into a new
 * backup folder. Status is a progress callback that the UI replaces; it starts as a no-op, so
 * calls made before that do nothing. Removing the ProgramData copies runs this executable again
 * with the runas verb and a /removelegacy argument, then checks whether the files are gone.
 */
using System.Diagnostics;

namespace BimQualitySetup;

internal static class Engine
{
    public static Action<string> Status = s => { };

    static string Env(string variable) => Environment.GetEnvironmentVariable(variable);
    static string Addins(string variable, string v) => Path.Combine(Env(variable), "Autodesk", "Revit", "Addins", v);
    static string RevitExe(string v) => Path.Combine(Env("ProgramFiles"), "Autodesk", "Revit " + v, "Revit.exe");
    static string ProgramDir(Config cfg) => Path.Combine(Env("LOCALAPPDATA"), cfg.Product);
    /// <summary>
    /// For each configured version, looks in that version's Addins folder under the given root,
    /// skips versions whose folder does not exist, and collects every file whose name starts with
    /// the product name and a dot.
    /// </summary>
    static List<string> Files(Config cfg, string variable) => cfg.Versions.Select(v => Addins(variable, v))
        .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, cfg.Product + ".*")).ToList();

    public static void Log(string s) =>
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "BimQualitySetup.log"), $"{DateTime.Now:s} {s}{Environment.NewLine}");

    public static List<string> InstalledRevit(Config cfg) => cfg.Versions.Where(v => File.Exists(RevitExe(v))).ToList();

    /// <summary>
    /// Matches on the full executable path, so a running Revit of a different version does not
    /// count; processes whose MainModule cannot be read throw and are treated as non-matching.
    /// </summary>
    public static List<string> RunningRevit(List<string> vers) => vers.Where(v => Process.GetProcessesByName("Revit")
        .Any(p => { try { return p.MainModule.FileName == RevitExe(v); } catch { return false; } })).ToList();

    public static bool IsInstalledFor(Config cfg, string v) => File.Exists(Path.Combine(Addins("APPDATA", v), cfg.Product + ".addin"));

    public static List<string> LegacyFiles(Config cfg) => Files(cfg, "ProgramData");

    public static string NewBackupDir(Config cfg)
    {
        string path = Path.Combine(Env("LOCALAPPDATA"), $"{cfg.Product} backup {DateTime.Now:yyyy-MM-dd HHmmss}"), dir = path;
        // If a folder with the same timestamp already exists, appends a counter starting at 2
        // until the name is free.
        for (int i = 2; Directory.Exists(dir); i++) dir = path + " " + i;
        return Directory.CreateDirectory(dir).FullName;
    }

    public static int RemoveLegacy(Config cfg, string backup)
    {
        foreach (var f in LegacyFiles(cfg))
        {
            Status("Moving " + f);
            // Keeps the version folder name as a subfolder, so files with the same name from
            // different versions do not overwrite each other in the backup.
            var dir = Directory.CreateDirectory(Path.Combine(backup, Path.GetFileName(Path.GetDirectoryName(f))));
            File.Move(f, Path.Combine(dir.FullName, Path.GetFileName(f)));
        }
        return 0;
    }

    public static bool RemoveLegacyWithPrompt(Config cfg, out string backup)
    {
        backup = NewBackupDir(cfg);
        // Blocks until the elevated copy exits; a declined elevation prompt or a failed start is
        // only logged.
        try { Process.Start(new ProcessStartInfo(typeof(Engine).Assembly.Location, $"/removelegacy \"{backup}\"") { Verb = "runas" }).WaitForExit(); }
        catch (Exception x) { Log(x.Message); }
        // Success is judged by checking the ProgramData folders again, not by the child's exit
        // code.
        return LegacyFiles(cfg).Count == 0;
    }

    public static void Install(Config cfg, List<string> vers)
    {
        var setup = typeof(Engine).Assembly;
        foreach (var v in vers)
        {
            Status("Installing for Revit " + v);
            var dir = Directory.CreateDirectory(Addins("APPDATA", v)).FullName;
            // Writes out every embedded resource except the config under its resource name,
            // replacing existing files.
            foreach (var name in setup.GetManifestResourceNames().Where(n => n != "setup.xml"))
                using (var f = File.Create(Path.Combine(dir, name))) setup.GetManifestResourceStream(name).CopyTo(f);
        }
        File.Copy(setup.Location, Path.Combine(Directory.CreateDirectory(ProgramDir(cfg)).FullName, "Setup.exe"), true);
    }

    /// <summary>
    /// Deletes matching files in every configured version's folder, not only the versions listed in
    /// the form.
    /// </summary>
    public static void Uninstall(Config cfg) => Files(cfg, "APPDATA").ForEach(File.Delete);

    public static void ScheduleProgramDirDelete(Config cfg)
    {
        var dir = ProgramDir(cfg);
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { Process.Start("cmd.exe", $"/c timeout 5 & rd /s /q \"{dir}\""); }
    }
}
