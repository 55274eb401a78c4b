using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace NeuroDesktop.Tests.Installer;

/// <summary>
/// One Xvfb display for all installer tests; they run one after another in one class. -noreset
/// keeps it from resetting when its last client leaves, which refuses a client that starts meanwhile.
/// </summary>
public sealed class XvfbDisplay : IDisposable
{
    readonly Process server;

    public XvfbDisplay()
    {
        server = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24 -nolisten tcp -noreset") { RedirectStandardOutput = true })!;
        Name = ":" + server.StandardOutput.ReadLine()!.Trim();
    }

    public string Name { get; }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }
}

/// <summary>
/// A working folder of its own for each run of the built installer under Mono, laid out as the
/// README's start command lays it out: the registry under registry/, HOME (with Desktop/) under
/// home/, and Mono's empty Program Files and Start menu paths in the working folder itself.
/// </summary>
public sealed class InstallerHost : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string SetupExe = Built("src/NeuroDesktopInstaller/bin/{0}/net48/Neuro Desktop Setup.exe");
    static readonly string LauncherExe = Built("stubs/ShortcutLauncher/bin/{0}/net48/ShortcutLauncher.exe");

    readonly string display;
    readonly List<Process> started = [];

    public InstallerHost(string display)
    {
        this.display = display;
        Folder = Directory.CreateTempSubdirectory("neuro-installer-").FullName;
        Directory.CreateDirectory(Path.Combine(Folder, "home", "Desktop"));
    }

    public string Folder { get; }
    public string DefaultInstallFolder => Path.Combine(Folder, "Bralerel Inc", "Neuro Desktop");
    public string StartMenuShortcut => Path.Combine(Folder, "Programs", "Neuro Desktop.lnk");
    public string DesktopShortcut => Path.Combine(Folder, "home", "Desktop", "Neuro Desktop.lnk");
    public string ShellOpenLog => Path.Combine(Folder, "shell-open.log");

    /// <summary>The uninstall key's values, or null while the key is absent.</summary>
    public Dictionary<string, string>? UninstallKey()
    {
        string file = Path.Combine(Folder, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "bralerelinc.neurodesktop", "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value)
            : null;
    }

    /// <summary>Starts an installer .exe through the launcher stand-in, as the README does.</summary>
    public Process Start(string exe, params string[] switches) =>
        StartMono([LauncherExe, exe, .. switches]);

    /// <summary>Starts an installer .exe on plain Mono, without the stand-in.</summary>
    public Process StartWithoutLauncher(string exe, params string[] switches) =>
        StartMono([exe, .. switches]);

    Process StartMono(string[] arguments)
    {
        var info = OnDisplay("mono", arguments);
        info.WorkingDirectory = Folder;
        info.RedirectStandardError = true;
        info.Environment["HOME"] = Path.Combine(Folder, "home");
        info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
        info.Environment["PATH"] = Path.Combine(Root, "stubs", "path") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["SHELL_OPEN_LOG"] = ShellOpenLog;
        var process = Process.Start(info)!;
        started.Add(process);
        return process;
    }

    /// <summary>Runs to the end and returns the exit code with standard error.</summary>
    public static (int ExitCode, string Error) Finish(Process process)
    {
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "the installer did not exit");
        return (process.ExitCode, error.Result);
    }

    /// <summary>
    /// Mono names each control's X window after its text. xdotool's search cannot match the
    /// non-ASCII letters of a name, so they match anything there, and the full name is compared.
    /// </summary>
    public string WaitForWindow(string text)
    {
        string pattern = "^" + Regex.Replace(Regex.Escape(text), @"[^\x00-\x7F]", ".*") + "$";
        string? window = null;
        WaitUntil(() => (window = Xdotool("search", "--name", pattern).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(w => Xdotool("getwindowname", w).TrimEnd('\n') == text)) != null, $"window \"{text}\"");
        return window!;
    }

    public void Click(string text)
    {
        string window = WaitForWindow(text);
        Thread.Sleep(500);
        Xdotool("mousemove", "--window", window, "10", "10", "click", "1");
    }

    public static void WaitUntil(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Gave up waiting for " + what);
            Thread.Sleep(250);
        }
    }

    string Xdotool(params string[] arguments)
    {
        using var process = Process.Start(OnDisplay("xdotool", arguments))!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    ProcessStartInfo OnDisplay(string program, string[] arguments)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        info.Environment["DISPLAY"] = display;
        return info;
    }

    public void Dispose()
    {
        foreach (var process in started.Where(p => !p.HasExited))
            process.Kill();
        Directory.Delete(Folder, recursive: true);
    }

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "NeuroDesktop.slnx")))
            directory = directory.Parent!;
        return directory.FullName;
    }

    static string Built(string pattern) =>
        new[] { "Debug", "Release" }.Select(c => Path.Combine(Root, string.Format(pattern, c)))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
}
