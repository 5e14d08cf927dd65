/*
 * Builds the single setup window: install mode lists Revit versions found on disk, all ticked, and
 * uninstall mode lists versions that have the add-in manifest. The one button runs checks in
 * order, first Close, then nothing ticked, then Revit running, then legacy files remaining, before
 * it installs or uninstalls and turns into Close.
 */
using System.Windows.Forms;

namespace BimQualitySetup;

internal class SetupForm : Form
{
    public SetupForm(Config cfg, bool uninstall)
    {
        var text = new Label { Dock = DockStyle.Top };
        var list = new CheckedListBox { Dock = DockStyle.Fill };
        var button = new Button { Dock = DockStyle.Bottom, Text = uninstall ? "Uninstall" : "Install" };
        Text = $"{cfg.Product} {cfg.Version} Setup";
        Controls.AddRange(new Control[] { list, text, button });
        AcceptButton = button;
        Engine.Status = s => text.Text = s;
        var found = uninstall ? cfg.Versions.Where(v => Engine.IsInstalledFor(cfg, v)).ToList() : Engine.InstalledRevit(cfg);
        found.ForEach(v => list.Items.Add(v, true));
        if (!uninstall && found.Count == 0) { text.Text = "No supported Revit found"; button.Text = "Close"; }
        button.Click += (o, e) =>
        {
            // Uninstall ignores the ticks and uses every version found.
            var vers = uninstall ? found : list.CheckedItems.Cast<string>().ToList();
            // The button text serves as state: once it reads Close, a click only closes the form.
            if (button.Text == "Close") Close();
            else if (vers.Count == 0 && !uninstall) MessageBox.Show("Tick a Revit version.");
            else if (Engine.RunningRevit(vers).Count > 0) MessageBox.Show("Close Revit first.");
            else if (!uninstall && Engine.LegacyFiles(cfg).Count > 0 && !Engine.RemoveLegacyWithPrompt(cfg, out string backup))
                MessageBox.Show("Old version not removed, backup: " + backup);
            else
            {
                if (uninstall) { Engine.Uninstall(cfg); Engine.ScheduleProgramDirDelete(cfg); }
                else Engine.Install(cfg, vers);
                text.Text = "Done.";
                button.Text = "Close";
            }
        };
    }
}
