/*
 * What Program.cs and ApplicationConfiguration.cs use from newer .NET and net48 lacks: the
 * process path, killing a process tree, the high-DPI mode call and index ranges. ProcessPath is
 * this installer's own .exe, also under Mono, whose process module is the mono binary.
 */
#pragma warning disable CA1416
using System.ComponentModel;
using System.Diagnostics;

internal static class Compatibility
{
    extension(Environment)
    {
        public static string? ProcessPath => typeof(Compatibility).Assembly.Location;
    }

    extension(Application)
    {
        /// <summary>Makes the process DPI-aware where Windows offers it; elsewhere it does nothing.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && highDpiMode != HighDpiMode.DpiUnaware && SetProcessDPIAware();
    }

    /// <summary>Kills the process and, when asked, each process started by it, children first.</summary>
    public static void Kill(this Process process, bool entireProcessTree)
    {
        if (entireProcessTree)
            foreach (var child in ChildProcesses(process.Id))
                try { child.Kill(entireProcessTree: true); } catch (Win32Exception) { } catch (InvalidOperationException) { }
        process.Kill();
    }

    static List<Process> ChildProcesses(int parentId)
    {
        var children = new List<Process>();
        using var searcher = new System.Management.ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {parentId}");
        foreach (var child in searcher.Get())
            try { children.Add(Process.GetProcessById(Convert.ToInt32(child["ProcessId"]))); } catch (ArgumentException) { }
        return children;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
}

namespace System.Windows.Forms
{
    /// <summary>The DPI modes that Application.SetHighDpiMode takes.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System
{
    /// <summary>A position counted from the start or, with ^, from the end.</summary>
    public readonly struct Index
    {
        readonly int value;

        public Index(int value, bool fromEnd = false) => this.value = fromEnd ? ~value : value;

        public int Value => value < 0 ? ~value : value;
        public bool IsFromEnd => value < 0;

        public int GetOffset(int length) => IsFromEnd ? length - Value : Value;

        public static implicit operator Index(int value) => new(value);
    }

    /// <summary>The span between two indexes, as in text[5..].</summary>
    public readonly struct Range(Index start, Index end)
    {
        public Index Start { get; } = start;
        public Index End { get; } = end;
    }
}
