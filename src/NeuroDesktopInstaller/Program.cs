/*
 * Installs or removes the application depending on command-line switches. Main sends /uninstall to
 * Uninstall, /quiet to a direct Install call, and anything else to the setup window, whose button
 * runs the same Install on a worker thread. Install stops a running copy in the target folder,
 * extracts the embedded zip, copies the running executable in as the uninstaller, then writes
 * shortcuts and, optionally, the uninstall registry key. That key is shared state: its
 * InstallLocation picks the folder on later runs and its DisplayVersion switches the window into
 * update mode.
 */
#pragma warning disable CA1416
using Microsoft.Win32;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace NeuroDesktopInstaller;

static class Program
{
    const string AppName = "Neuro Desktop";
    const string Version = "1.0.41";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BralerelInc.NeuroDesktop";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // /uninstall is checked first, so it wins over every other switch.
        if (args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Uninstall();
            return;
        }

        bool silent = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
        // Strips the five-character "/dir=" prefix and surrounding quotes, so /dir="D:\Apps\Neuro"
        // becomes D:\Apps\Neuro; only silent mode uses this value.
        string? directory = args.FirstOrDefault(a => a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase))?[5..].Trim('"');
        bool noRegister = args.Any(a => a.Equals("/no-register", StringComparison.OrdinalIgnoreCase));
        bool noShortcuts = args.Any(a => a.Equals("/no-shortcuts", StringComparison.OrdinalIgnoreCase));
        // Silent mode shows no window, so any exception from Install ends the process unhandled.
        if (silent)
            Install(directory ?? DefaultInstallDirectory(), !noShortcuts, !noRegister);
        else
            Application.Run(new InstallerForm());
    }

    /// <summary>
    /// Reuses the folder recorded by an earlier registered install, so updates land over the
    /// existing copy; otherwise it falls back to a folder under Program Files.
    /// </summary>
    static string DefaultInstallDirectory()
    {
        using var key = Registry.LocalMachine.OpenSubKey(UninstallKey);
        string? existing = key?.GetValue("InstallLocation") as string;
        return !string.IsNullOrWhiteSpace(existing)
            ? existing
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bralerel Inc", AppName);
    }

    static string? InstalledVersion()
    {
        using var key = Registry.LocalMachine.OpenSubKey(UninstallKey);
        return key?.GetValue("DisplayVersion") as string;
    }

    static void Install(string installDirectory, bool createDesktopShortcut, bool register)
    {
        string appExe = Path.Combine(installDirectory, "Neuro Desktop.exe");
        // The running app is stopped first so its files are not locked when extraction overwrites
        // them.
        StopInstalledApplication(appExe);

        Directory.CreateDirectory(installDirectory);
        // The trailing separator makes the prefix check exact: "C:\Neuro2\x" does not pass as
        // inside "C:\Neuro". One the folder already ends with, as a drive root does, is not doubled.
        string directoryPrefix = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var payload = typeof(Program).Assembly.GetManifestResourceStream("NeuroDesktop.Payload.zip")
            ?? throw new InvalidOperationException("The installer payload is missing."))
        using (var archive = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                string destination = Path.GetFullPath(Path.Combine(directoryPrefix, entry.FullName));
                // An entry such as "..\evil.dll" resolves outside the folder and aborts the whole
                // install.
                if (!destination.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installer payload contains an invalid path.");
                // Zip directory entries have an empty Name because FullName ends with a slash.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }
        }

        string uninstallExe = Path.Combine(installDirectory, "Uninstall Neuro Desktop.exe");
        // The installer copies itself in as the uninstaller; launched later with /uninstall, Main
        // routes it to Uninstall, which treats its own folder as the install folder.
        File.Copy(Environment.ProcessPath!, uninstallExe, true);

        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Neuro Desktop.lnk"), appExe, installDirectory);
        string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Neuro Desktop.lnk");
        // Leaving the box unchecked also removes a desktop shortcut left by an earlier install.
        if (createDesktopShortcut)
            CreateShortcut(desktopShortcut, appExe, installDirectory);
        else if (File.Exists(desktopShortcut))
            File.Delete(desktopShortcut);

        if (register)
        {
            // Windows lists the app under installed programs from these values; InstallLocation
            // and DisplayVersion are also read back by DefaultInstallDirectory and
            // InstalledVersion.
            using var key = Registry.LocalMachine.CreateSubKey(UninstallKey)!;
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "BralerelInc");
            key.SetValue("DisplayIcon", appExe);
            key.SetValue("InstallLocation", installDirectory);
            key.SetValue("UninstallString", $"\"{uninstallExe}\" /uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    static void Uninstall()
    {
        // The install folder is taken from the uninstaller's own location, not from the registry.
        var directory = Path.GetDirectoryName(Environment.ProcessPath)!;
        if (MessageBox.Show("Remove Neuro Desktop from this PC?\n\nYour Neuro settings will be kept.", "Uninstall Neuro Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        string appExe = Path.Combine(directory, "Neuro Desktop.exe");
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            // Only processes whose executable is this folder's copy are killed; failures such as
            // access denied on MainModule or an already exited process are ignored.
            try { if (string.Equals(process.MainModule?.FileName, appExe, StringComparison.OrdinalIgnoreCase)) process.Kill(entireProcessTree: true); } catch { }
        }
        DeleteIfPresent(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Neuro Desktop.lnk"));
        DeleteIfPresent(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Neuro Desktop.lnk"));
        // Passing false means a missing key, for example after an unregistered silent install,
        // raises no error.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        // The folder cannot be removed while this process runs from it, so a detached shell first
        // waits about two seconds (three pings one second apart), giving this process time to
        // exit, then deletes the folder recursively.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/d /c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"{directory}\"") { CreateNoWindow = true, UseShellExecute = false });
    }

    static void DeleteIfPresent(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    static void StopInstalledApplication(string appExe)
    {
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            try
            {
                if (!string.Equals(process.MainModule?.FileName, appExe, StringComparison.OrdinalIgnoreCase))
                    continue;
                process.CloseMainWindow();
                // The app gets 2.5 seconds to close its main window on its own before the whole
                // process tree is killed.
                if (!process.WaitForExit(2500))
                    process.Kill(entireProcessTree: true);
            }
            catch { }
        }
    }

    static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // Shortcuts are made through the late-bound WScript.Shell COM object, so every member call
        // below is resolved at run time.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows shortcut support is unavailable."))!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        // ",0" selects the first icon resource inside the target executable.
        shortcut.IconLocation = targetPath + ",0";
        shortcut.Description = AppName;
        shortcut.Save();
        // Releases the COM references right away rather than waiting for garbage collection.
        Marshal.FinalReleaseComObject(shortcut);
        Marshal.FinalReleaseComObject(shell);
    }

    /// <summary>
    /// The setup window; it always installs into DefaultInstallDirectory and always writes the
    /// registry key.
    /// </summary>
    sealed class InstallerForm : Form
    {
        /// <summary>
        /// Checked by default; its value becomes Install's createDesktopShortcut argument.
        /// </summary>
        readonly CheckBox desktopShortcut = new() { Text = "Create a desktop shortcut", AutoSize = true, Checked = true };
        readonly Button installButton = new() { Text = "Install", Width = 116, Height = 36 };
        /// <summary>
        /// Docked to the bottom, it reports progress and the final outcome.
        /// </summary>
        readonly Label status = new() { AutoSize = false, Height = 26, Dock = DockStyle.Bottom, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };

        internal InstallerForm()
        {
            Text = "Neuro Desktop Setup";
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
            ClientSize = new(520, 300);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = System.Drawing.Color.FromArgb(246, 247, 251);
            Font = new System.Drawing.Font("Segoe UI", 10F);

            string? installedVersion = InstalledVersion();
            // Any recorded DisplayVersion puts the window in update mode, changing the title,
            // version line, description and button text.
            bool isUpdate = !string.IsNullOrWhiteSpace(installedVersion);
            var title = new Label { Text = isUpdate ? "Update Neuro Desktop" : "Install Neuro Desktop", Font = new System.Drawing.Font("Segoe UI Semibold", 20F), AutoSize = true, Location = new(32, 30) };
            var subtitle = new Label { Text = isUpdate ? $"Version {installedVersion}  →  {Version}" : $"Version {Version}  •  Windows x64", ForeColor = System.Drawing.Color.FromArgb(85, 90, 105), AutoSize = true, Location = new(35, 76) };
            var description = new Label { Text = isUpdate ? "This updates your existing Neuro Desktop installation.\nYour desktop files, shortcuts, and Neuro settings will be preserved." : "Neuro Desktop will be installed for this PC.\nYour desktop files and existing Neuro settings will be preserved.", AutoSize = true, Location = new(35, 118) };
            desktopShortcut.Location = new(35, 178);
            installButton.Location = new(368, 218);
            installButton.Text = isUpdate ? "Update" : "Install";
            installButton.BackColor = System.Drawing.Color.FromArgb(72, 145, 245);
            installButton.ForeColor = System.Drawing.Color.White;
            installButton.FlatStyle = FlatStyle.Flat;
            installButton.FlatAppearance.BorderSize = 0;
            status.Padding = new(35, 0, 0, 0);
            status.ForeColor = System.Drawing.Color.FromArgb(70, 75, 90);
            installButton.Click += InstallClicked;
            Controls.AddRange(new Control[] { title, subtitle, description, desktopShortcut, installButton, status });
        }

        async void InstallClicked(object? sender, EventArgs e)
        {
            // Disabling both controls blocks a second click or a change of the shortcut choice
            // while Install runs.
            installButton.Enabled = false;
            desktopShortcut.Enabled = false;
            status.Text = "Installing…";
            try
            {
                // Task.Run keeps the window responsive during extraction; exceptions from Install
                // rethrow here at the await.
                await Task.Run(() => Install(DefaultInstallDirectory(), desktopShortcut.Checked, register: true));
                status.Text = "Installation complete.";
                installButton.Text = "Launch";
                installButton.Enabled = true;
                // The install handler is swapped for a launch handler, so the next click starts
                // the installed app instead of installing again.
                installButton.Click -= InstallClicked;
                installButton.Click += (_, _) =>
                {
                    // DefaultInstallDirectory now reads the InstallLocation just written, so this
                    // is the executable that was installed.
                    Process.Start(new ProcessStartInfo(Path.Combine(DefaultInstallDirectory(), "Neuro Desktop.exe")) { UseShellExecute = true });
                    Close();
                };
            }
            catch (Exception ex)
            {
                // Controls are re-enabled after the error so the user can retry with the same
                // handler.
                MessageBox.Show(this, ex.Message, "Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                status.Text = "Installation failed.";
                installButton.Enabled = true;
                desktopShortcut.Enabled = true;
            }
        }
    }
}
