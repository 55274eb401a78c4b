/*
 * Stand-in for Windows' WScript.Shell COM object, which Mono cannot activate
 * (Type.GetTypeFromProgID throws NotImplementedException there). It patches
 * Type.GetTypeFromProgID so that "WScript.Shell" names the managed WScriptShell below, and
 * Marshal.FinalReleaseComObject so that it lets go of such a non-COM object, then runs the
 * installer's own Main with the remaining arguments. It also stands in for the Windows shell's
 * start of a program (Process.Start with UseShellExecute), which Mono cannot do for the installed
 * "Neuro Desktop.exe", a Windows program: it records the path, one line per start, in the file
 * that SHELL_OPEN_LOG names, or on standard output. Usage:
 *   mono ShortcutLauncher.exe "Neuro Desktop Setup.exe" [switches]
 * A shortcut's Save writes a text file at the shortcut's path holding its target, working folder,
 * icon location and description, one "Name=value" line each.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace ShortcutLauncher;

static class Launcher
{
    [STAThread]
    static void Main(string[] args)
    {
        var harmony = new Harmony("stubs.shortcut-launcher");
        harmony.Patch(typeof(Type).GetMethod(nameof(Type.GetTypeFromProgID), [typeof(string)]),
            prefix: new HarmonyMethod(typeof(Launcher), nameof(GetTypeFromProgID)));
        harmony.Patch(typeof(Marshal).GetMethod(nameof(Marshal.FinalReleaseComObject)),
            prefix: new HarmonyMethod(typeof(Launcher), nameof(FinalReleaseComObject)));
        harmony.Patch(typeof(Process).GetMethod(nameof(Process.Start), [typeof(ProcessStartInfo)]),
            prefix: new HarmonyMethod(typeof(Launcher), nameof(ShellStart)));

        var installer = Assembly.LoadFrom(args[0]);
        installer.EntryPoint!.Invoke(null, [args.Skip(1).ToArray()]);
    }

    static bool GetTypeFromProgID(string progID, ref Type? __result)
    {
        if (!string.Equals(progID, "WScript.Shell", StringComparison.OrdinalIgnoreCase))
            return true;
        __result = typeof(WScriptShell);
        return false;
    }

    static bool ShellStart(ProcessStartInfo startInfo, ref Process? __result)
    {
        if (!startInfo.UseShellExecute)
            return true;
        string? log = Environment.GetEnvironmentVariable("SHELL_OPEN_LOG");
        if (string.IsNullOrEmpty(log))
            Console.WriteLine($"started: {startInfo.FileName}");
        else
            File.AppendAllText(log, startInfo.FileName + Environment.NewLine);
        __result = null;
        return false;
    }

    static bool FinalReleaseComObject(object o, ref int __result)
    {
        if (Marshal.IsComObject(o))
            return true;
        __result = 0;
        return false;
    }
}

public sealed class WScriptShell
{
    public WshShortcut CreateShortcut(string pathLink) => new(pathLink);
}

public sealed class WshShortcut(string fullName)
{
    public string FullName { get; } = fullName;
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
    public string Description { get; set; } = "";

    public void Save() => File.WriteAllLines(FullName,
    [
        $"TargetPath={TargetPath}",
        $"WorkingDirectory={WorkingDirectory}",
        $"IconLocation={IconLocation}",
        $"Description={Description}",
    ]);
}
