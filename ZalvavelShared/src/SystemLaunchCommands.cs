/*
 * Starts a built-in Windows tool by trying an ordered list of candidate commands until one process
 * starts, and records every attempt. Launch picks a spec builder for the tool. Each builder
 * assembles its candidates and passes them through DeduplicateLaunchSpecs. LaunchFromSpecs then
 * calls TryLaunch on each spec in turn. The result carries the tool, the winning command line and
 * the attempt log, which serializes under the JSON names on SystemToolLaunchAttempt.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

/// <summary>
/// One entry per candidate tried. Command holds only the file name, with the arguments kept
/// separately; Error holds the exception message when starting threw.
/// </summary>
internal sealed class SystemToolLaunchAttempt
{
    [JsonPropertyName("command")]
    public required string Command { get; init; }

    [JsonPropertyName("arguments")]
    public string? Arguments { get; init; }

    [JsonPropertyName("launched")]
    public bool Launched { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

/// <summary>
/// Command is the formatted "file arguments" text of the winning spec, or null when none started.
/// Attempts lists every spec tried, in order.
/// </summary>
internal sealed class SystemToolLaunchResult
{
    public required SystemToolKind Tool { get; init; }

    public bool Launched { get; init; }

    public string? Command { get; init; }

    public List<SystemToolLaunchAttempt> Attempts { get; init; } = new();
}

internal static class SystemLaunchService
{
    /// <summary>
    /// UseShellExecute defaults to true so bare names, URLs and shell or protocol targets resolve
    /// through the shell. Absolute paths and the cmd.exe fallback set it to false.
    /// </summary>
    private readonly record struct LaunchSpec(
        string FileName,
        string? Arguments = null,
        bool UseShellExecute = true);

    public static SystemToolLaunchResult Launch(SystemToolKind tool)
    {
        // Any value outside the listed kinds throws instead of returning a failed result.
        return tool switch
        {
            SystemToolKind.Calculator => LaunchCalculator(),
            SystemToolKind.Terminal => LaunchFromSpecs(tool, BuildTerminalLaunchSpecs()),
            SystemToolKind.Notepad => LaunchFromSpecs(tool, BuildNotepadLaunchSpecs()),
            SystemToolKind.TaskManager => LaunchFromSpecs(tool, BuildTaskManagerLaunchSpecs()),
            SystemToolKind.Weather => LaunchFromSpecs(tool, BuildWeatherLaunchSpecs()),
            SystemToolKind.Outlook => LaunchFromSpecs(tool, BuildOutlookLaunchSpecs()),
            SystemToolKind.SoundRecorder => LaunchFromSpecs(tool, BuildSoundRecorderLaunchSpecs()),
            SystemToolKind.Magnifier => LaunchFromSpecs(tool, BuildMagnifierLaunchSpecs()),
            _ => throw new ArgumentOutOfRangeException(nameof(tool), tool, null)
        };
    }

    private static SystemToolLaunchResult LaunchCalculator()
    {
        return LaunchFromSpecs(SystemToolKind.Calculator, BuildCalculatorLaunchSpecs());
    }

    private static SystemToolLaunchResult LaunchFromSpecs(
        SystemToolKind tool,
        IReadOnlyList<LaunchSpec> launchSpecs)
    {
        var attempts = new List<SystemToolLaunchAttempt>(launchSpecs.Count);
        foreach (var spec in launchSpecs)
        {
            var attempt = TryLaunch(spec);
            attempts.Add(attempt);
            // Stops at the first success so later fallbacks are never started. For example, if the
            // system-folder calc.exe starts, Attempts holds one entry.
            if (attempt.Launched)
            {
                return new SystemToolLaunchResult
                {
                    Tool = tool,
                    Launched = true,
                    Command = FormatCommand(spec),
                    Attempts = attempts
                };
            }
        }

        // An empty spec list gives Launched false with an empty Attempts list.
        return new SystemToolLaunchResult
        {
            Tool = tool,
            Launched = false,
            Command = null,
            Attempts = attempts
        };
    }

    private static IReadOnlyList<LaunchSpec> BuildCalculatorLaunchSpecs()
    {
        var specs = new List<LaunchSpec>();

        var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // The same file is probed through the system folder, System32 and Sysnative. Paths that
        // come out as the same text, ignoring case, are collapsed later by deduplication.
        AddExecutableIfExists(specs, Path.Combine(systemFolder, "calc.exe"));
        AddExecutableIfExists(specs, Path.Combine(windowsFolder, "System32", "calc.exe"));
        AddExecutableIfExists(specs, Path.Combine(windowsFolder, "Sysnative", "calc.exe"));

        // The absolute paths come first, then the bare name found through the search path, then
        // cmd's start command, then shell app and protocol targets opened through explorer.exe.
        specs.Add(new LaunchSpec("calc.exe"));
        // In the arguments, /d skips cmd AutoRun, /c exits after running, and the empty quoted
        // string is the window title that start expects.
        specs.Add(new LaunchSpec("cmd.exe", "/d /c start \"\" calc.exe", UseShellExecute: false));
        specs.Add(new LaunchSpec("explorer.exe", "shell:AppsFolder\\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"));
        specs.Add(new LaunchSpec("explorer.exe", "calculator:"));
        specs.Add(new LaunchSpec("explorer.exe", "ms-calculator:"));

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildTerminalLaunchSpecs()
    {
        var specs = new List<LaunchSpec>
        {
            new("wt.exe"),
            new("powershell.exe"),
            new("cmd.exe")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildNotepadLaunchSpecs()
    {
        var specs = new List<LaunchSpec>
        {
            new("notepad.exe")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildTaskManagerLaunchSpecs()
    {
        var specs = new List<LaunchSpec>
        {
            new("taskmgr.exe")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildWeatherLaunchSpecs()
    {
        // Opens a web page through explorer.exe, with no local fallback.
        var specs = new List<LaunchSpec>
        {
            new("explorer.exe", "https://www.msn.com/weather")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildOutlookLaunchSpecs()
    {
        var specs = new List<LaunchSpec>
        {
            new("outlook.exe"),
            new("explorer.exe", "shell:AppsFolder\\Microsoft.OutlookForWindows_8wekyb3d8bbwe!Microsoft.OutlookforWindows"),
            new("explorer.exe", "ms-outlook:")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildSoundRecorderLaunchSpecs()
    {
        var specs = new List<LaunchSpec>
        {
            new("soundrecorder.exe"),
            new("explorer.exe", "shell:AppsFolder\\Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe!App")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildMagnifierLaunchSpecs()
    {
        var specs = new List<LaunchSpec>
        {
            new("magnify.exe")
        };

        return DeduplicateLaunchSpecs(specs);
    }

    private static void AddExecutableIfExists(List<LaunchSpec> specs, string? path)
    {
        // A blank folder lookup or a missing file adds nothing, so the list may contain no
        // absolute paths at all.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            specs.Add(new LaunchSpec(path, UseShellExecute: false));
        }
    }

    private static IReadOnlyList<LaunchSpec> DeduplicateLaunchSpecs(IReadOnlyList<LaunchSpec> specs)
    {
        // The key is the FormatCommand text compared ignoring case, and the first occurrence wins.
        // UseShellExecute is not part of the key, so two specs that differ only in that flag
        // collapse to the earlier one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<LaunchSpec>(specs.Count);
        foreach (var spec in specs)
        {
            var command = FormatCommand(spec);
            if (seen.Add(command))
            {
                unique.Add(spec);
            }
        }

        return unique;
    }

    private static SystemToolLaunchAttempt TryLaunch(LaunchSpec spec)
    {
        try
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = spec.FileName;
            startInfo.Arguments = spec.Arguments ?? string.Empty;
            startInfo.UseShellExecute = spec.UseShellExecute;
            startInfo.CreateNoWindow = true;
            // Any start that does not throw counts as launched. The process handle is disposed at
            // once without waiting, so a child that exits immediately still counts as launched.
            using var child = Process.Start(startInfo);
            return new SystemToolLaunchAttempt
            {
                Command = spec.FileName,
                Arguments = spec.Arguments,
                Launched = true
            };
        }
        catch (Exception ex)
        {
            // Exceptions are recorded, not rethrown, so LaunchFromSpecs moves on to the next spec.
            return new SystemToolLaunchAttempt
            {
                Command = spec.FileName,
                Arguments = spec.Arguments,
                Launched = false,
                Error = ex.Message
            };
        }
    }

    private static string FormatCommand(LaunchSpec spec)
    {
        // Whitespace-only arguments count as none. For example, ("explorer.exe", "calculator:")
        // formats as "explorer.exe calculator:" while ("calc.exe") stays "calc.exe".
        if (!string.IsNullOrWhiteSpace(spec.Arguments))
        {
            return spec.FileName + " " + spec.Arguments;
        }

        return spec.FileName;
    }
}
