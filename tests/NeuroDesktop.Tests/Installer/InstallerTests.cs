/*
 * Drives the built installer end to end through InstallerHost: each test gets its own working
 * folder on the shared Xvfb display, runs the setup either quietly or through its window, and then
 * inspects the installed files, the shortcut text files, the shell-open log and the uninstall
 * registry key. Quiet runs are judged by exit code and standard error, while windowed runs are
 * steered by control text with Click and WaitForWindow. Mono.Cecil rebuilds the setup with a
 * crafted payload for the path-escape case.
 */
using System.IO.Compression;
using Mono.Cecil;
using Xunit;
using static NeuroDesktop.Tests.Installer.InstallerHost;

namespace NeuroDesktop.Tests.Installer;

/// <summary>The built installer and uninstaller, run under Mono and Xvfb as the README starts them.</summary>
public class InstallerTests(XvfbDisplay display) : IClassFixture<XvfbDisplay>
{
    [Fact]
    public void QuietInstallFillsTheFolderShortcutsAndKeyAndLaterRunsReuseTheRecordedFolder()
    {
        using var host = new InstallerHost(display.Name);
        // The folder lies under host.Folder, so the host's Dispose removes it with everything
        // else.
        string folder = Path.Combine(host.Folder, "Apps", "Neuro");
        string appExe = Path.Combine(folder, "Neuro Desktop.exe");

        // The quotes are part of the switch text, so the installer must accept a quoted folder.
        Assert.Equal(0, Finish(host.Start(SetupExe, "/quiet", $"/dir=\"{folder}\"")).ExitCode);

        Assert.True(File.Exists(Path.Combine(folder, "Neuro Desktop.dll")));
        // The uninstaller must be a byte-for-byte copy of the setup, which the key's
        // UninstallString then runs with /uninstall.
        Assert.Equal(File.ReadAllBytes(SetupExe), File.ReadAllBytes(Path.Combine(folder, "Uninstall Neuro Desktop.exe")));
        // These are the four Name=value lines that WshShortcut.Save writes, in its order;
        // IconLocation carries icon index 0 after a comma.
        string[] shortcut = [$"TargetPath={appExe}", $"WorkingDirectory={folder}", $"IconLocation={appExe},0", "Description=Neuro Desktop"];
        Assert.Equal(shortcut, File.ReadAllLines(host.StartMenuShortcut));
        Assert.Equal(shortcut, File.ReadAllLines(host.DesktopShortcut));
        // UninstallKey reads values.xml under the registry folder that MONO_REGISTRY_PATH points
        // at, and the ! asserts that the key was written.
        var key = host.UninstallKey()!;
        Assert.Equal(folder, key["InstallLocation"]);
        Assert.Equal("1.0.41", key["DisplayVersion"]);
        Assert.Equal($"\"{Path.Combine(folder, "Uninstall Neuro Desktop.exe")}\" /uninstall", key["UninstallString"]);

        // Rerunning without /dir after deleting the app shows that the folder recorded in the key
        // is reused: the exe reappears, and the default Bralerel Inc folder never appears.
        File.Delete(appExe);
        Assert.Equal(0, Finish(host.Start(SetupExe, "/quiet")).ExitCode);
        Assert.True(File.Exists(appExe));
        Assert.False(Directory.Exists(host.DefaultInstallFolder));

        // A trailing separator on the folder must still put the files inside it.
        string slashed = Path.Combine(host.Folder, "Slashed") + Path.DirectorySeparatorChar;
        Assert.Equal(0, Finish(host.Start(SetupExe, "/quiet", "/no-register", $"/dir=\"{slashed}\"")).ExitCode);
        Assert.True(File.Exists(Path.Combine(slashed, "Neuro Desktop.exe")));
    }

    [Fact]
    public void NoRegisterAndNoShortcutsSkipTheKeyAndRemoveAnEarlierDesktopShortcut()
    {
        using var host = new InstallerHost(display.Name);
        // This stale desktop shortcut must be deleted by /no-shortcuts, while the Start menu
        // shortcut is still created.
        File.WriteAllText(host.DesktopShortcut, "from an earlier install");

        Assert.Equal(0, Finish(host.Start(SetupExe, "/no-shortcuts", "/quiet", "/no-register")).ExitCode);

        Assert.True(File.Exists(Path.Combine(host.DefaultInstallFolder, "Neuro Desktop.exe")));
        Assert.False(File.Exists(host.DesktopShortcut));
        Assert.True(File.Exists(host.StartMenuShortcut));
        Assert.Null(host.UninstallKey());
    }

    [Fact]
    public void APayloadEntryThatLeavesTheFolderAbortsTheInstall()
    {
        using var host = new InstallerHost(display.Name);
        string tampered = Path.Combine(host.Folder, "tampered", "Neuro Desktop Setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(tampered)!);
        // The zip holds one entry whose name climbs one level out of the extraction folder;
        // disposing the archive writes the zip, and leaveOpen keeps the stream open for ToArray.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("../evil.txt").Open()))
            writer.Write("outside");
        // Cecil swaps the embedded payload for the crafted zip and writes the result to a separate
        // folder, so the built SetupExe is left untouched.
        using (var assembly = AssemblyDefinition.ReadAssembly(SetupExe))
        {
            var resources = assembly.MainModule.Resources;
            resources.Remove(resources.Single(r => r.Name == "NeuroDesktop.Payload.zip"));
            resources.Add(new EmbeddedResource("NeuroDesktop.Payload.zip", ManifestResourceAttributes.Public, zip.ToArray()));
            assembly.Write(tampered);
        }

        // Extracting into host.Folder/app, "../evil.txt" would land at host.Folder/evil.txt, so
        // the run must fail with InvalidDataException, create no such file and leave no shortcut.
        var (exitCode, error) = Finish(host.StartWithoutLauncher(tampered, "/quiet", $"/dir={Path.Combine(host.Folder, "app")}"));

        Assert.NotEqual(0, exitCode);
        Assert.Contains("InvalidDataException", error);
        Assert.False(File.Exists(Path.Combine(host.Folder, "evil.txt")));
        Assert.False(File.Exists(host.StartMenuShortcut));
    }

    [Fact]
    public void TheWindowInstallsThenLaunchStartsTheInstalledAppAndCloses()
    {
        using var host = new InstallerHost(display.Name);
        var setup = host.Start(SetupExe);
        host.WaitForWindow("Install Neuro Desktop");

        host.Click("Install");
        host.WaitForWindow("Installation complete.");
        // The folder is read back from the key; Path.Combine leaves an absolute appExe unchanged
        // and resolves a relative one against the working folder.
        string appExe = Path.Combine(host.UninstallKey()!["InstallLocation"], "Neuro Desktop.exe");
        Assert.True(File.Exists(Path.Combine(host.Folder, appExe)));
        Assert.True(File.Exists(host.DesktopShortcut));

        // The launcher's ShellStart prefix records shell starts in ShellOpenLog instead of
        // starting anything, so the log must hold appExe exactly once.
        host.Click("Launch");
        Assert.Equal(0, Finish(setup).ExitCode);
        Assert.Equal([appExe], File.ReadAllLines(host.ShellOpenLog));
    }

    [Fact]
    public void ARegisteredInstallTurnsTheWindowIntoAnUpdateOfItsFolder()
    {
        using var host = new InstallerHost(display.Name);
        string folder = Path.Combine(host.Folder, "Apps", "Neuro");
        Finish(host.Start(SetupExe, "/quiet", $"/dir={folder}"));
        // Deleting the exe lets the later Update be seen putting it back in the registered folder.
        File.Delete(Path.Combine(folder, "Neuro Desktop.exe"));

        host.Start(SetupExe);
        host.WaitForWindow("Update Neuro Desktop");
        // Installed and new versions are both 1.0.41 because the same build is run again; the
        // non-ASCII arrow becomes .* in the xdotool pattern and is checked by full name.
        host.WaitForWindow("Version 1.0.41  →  1.0.41");
        host.Click("Update");
        host.WaitForWindow("Installation complete.");

        Assert.True(File.Exists(Path.Combine(folder, "Neuro Desktop.exe")));
    }

    [Fact]
    public void AFailedInstallIsReportedAndCanBeRetried()
    {
        using var host = new InstallerHost(display.Name);
        // A directory sitting at the exe's path must make the install fail.
        string blocker = Path.Combine(host.DefaultInstallFolder, "Neuro Desktop.exe");
        Directory.CreateDirectory(blocker);

        host.Start(SetupExe);
        host.Click("Install");
        // The error box is captioned without a period, and the main window's status after OK ends
        // with one; no key may be written by the failed attempt.
        host.WaitForWindow("Installation failed");
        Assert.Null(host.UninstallKey());
        host.Click("OK");
        host.WaitForWindow("Installation failed.");

        // Pressing Install again in the same window must succeed once the blocker is gone, and
        // blocker is then a real file.
        Directory.Delete(blocker);
        host.Click("Install");
        host.WaitForWindow("Installation complete.");
        Assert.True(File.Exists(blocker));
    }

    [Fact]
    public void UninstallAsksFirstThenRemovesShortcutsKeyAndFolder()
    {
        using var host = new InstallerHost(display.Name);
        string folder = Path.Combine(host.Folder, "Apps", "Neuro");
        Finish(host.Start(SetupExe, "/quiet", $"/dir={folder}"));
        string uninstaller = Path.Combine(folder, "Uninstall Neuro Desktop.exe");

        // Even with /quiet, the uninstall must still ask first, and answering No exits 0 with the
        // shortcuts and key left in place.
        var declined = host.StartWithoutLauncher(uninstaller, "/quiet", "/uninstall");
        host.WaitForWindow("Uninstall Neuro Desktop");
        host.Click("No");
        Assert.Equal(0, Finish(declined).ExitCode);
        Assert.True(File.Exists(host.StartMenuShortcut) && File.Exists(host.DesktopShortcut) && host.UninstallKey() != null);

        var accepted = host.StartWithoutLauncher(uninstaller, "/uninstall");
        host.Click("Yes");
        Assert.Equal(0, Finish(accepted).ExitCode);
        Assert.False(File.Exists(host.StartMenuShortcut) || File.Exists(host.DesktopShortcut));
        Assert.Null(host.UninstallKey());
        // The folder's removal is polled rather than checked once, because it may finish after the
        // uninstaller has exited.
        WaitUntil(() => !Directory.Exists(folder), "the install folder to be removed");
    }
}
