/*
 * Starts a built-in Windows tool by trying an ordered list of launch commands until one starts
 * without throwing. Launch picks the per-tool list, each list is deduplicated by its formatted
 * command text, and LaunchFromSpecs records every attempt and stops at the first success. The
 * result carries the winning command and the full attempt history; SystemToolLaunchAttempt has
 * JSON property names for serialization.
 */
using System.Diagnostics;

internal enum SystemToolKind { Calculator, Terminal, Notepad, TaskManager, Weather, Outlook, SoundRecorder, Magnifier }

internal sealed class SystemToolLaunchAttempt
{
    [System.Text.Json.Serialization.JsonPropertyName("command")]
    public required string Command { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("arguments")]
    public string? Arguments { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("launched")]
    public bool Launched { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; init; }
}

/// <summary>
/// Command is null whenever Launched is false. Attempts lists every spec tried, in order, including
/// the successful one.
/// </summary>
internal sealed class SystemToolLaunchResult
{
    public required SystemToolKind Tool { get; init; }
    public bool Launched { get; init; }
    public string? Command { get; init; }
    public List<SystemToolLaunchAttempt> Attempts { get; init; } = [];
}

internal static class SystemLaunchService
{
    /// <summary>
    /// UseShellExecute defaults to true, so bare names and protocol or shell: targets go through
    /// the shell. Only full paths found on disk and the cmd fallback set it false.
    /// </summary>
    private readonly record struct LaunchSpec(
        string FileName,
        string? Arguments = null,
        bool UseShellExecute = true);

    public static SystemToolLaunchResult Launch(SystemToolKind tool)
    {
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
        List<SystemToolLaunchAttempt> attempts = new(launchSpecs.Count);
        foreach (LaunchSpec spec in launchSpecs)
        {
            SystemToolLaunchAttempt attempt = TryLaunch(spec);
            attempts.Add(attempt);
            // The method returns on the first spec that did not throw, and later specs are never
            // tried. An empty list yields a failure with no attempts.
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
        List<LaunchSpec> specs = [];
        // Candidates run from most specific to most generic: existing calc.exe files under the
        // system folder, System32 and Sysnative, then the bare name, a cmd start command, and
        // finally shell app and protocol activation through explorer.
        string system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        AddExecutableIfExists(specs, Path.Combine(system32, "calc.exe"));
        AddExecutableIfExists(specs, Path.Combine(windows, "System32", "calc.exe"));
        AddExecutableIfExists(specs, Path.Combine(windows, "Sysnative", "calc.exe"));

        specs.Add(new LaunchSpec("calc.exe"));
        specs.Add(new LaunchSpec("cmd.exe", "/d /c start \"\" calc.exe", UseShellExecute: false));
        specs.Add(new LaunchSpec("explorer.exe", "shell:AppsFolder\\Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"));
        specs.Add(new LaunchSpec("explorer.exe", "calculator:"));
        specs.Add(new LaunchSpec("explorer.exe", "ms-calculator:"));

        // When the system folder is Windows\System32, the first two paths give the same key, and
        // only the first survives.
        return DeduplicateLaunchSpecs(specs);
    }

    private static IReadOnlyList<LaunchSpec> BuildTerminalLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("wt.exe"),
            new LaunchSpec("powershell.exe"),
            new LaunchSpec("cmd.exe")
        ]);
    }

    private static IReadOnlyList<LaunchSpec> BuildNotepadLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("notepad.exe")
        ]);
    }

    private static IReadOnlyList<LaunchSpec> BuildTaskManagerLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("taskmgr.exe")
        ]);
    }

    private static IReadOnlyList<LaunchSpec> BuildWeatherLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("explorer.exe", "https://www.msn.com/weather")
        ]);
    }

    private static IReadOnlyList<LaunchSpec> BuildOutlookLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("outlook.exe"),
            new LaunchSpec("explorer.exe", "shell:AppsFolder\\Microsoft.OutlookForWindows_8wekyb3d8bbwe!Microsoft.OutlookforWindows"),
            new LaunchSpec("explorer.exe", "ms-outlook:")
        ]);
    }

    private static IReadOnlyList<LaunchSpec> BuildSoundRecorderLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("soundrecorder.exe"),
            new LaunchSpec("explorer.exe", "shell:AppsFolder\\Microsoft.WindowsSoundRecorder_8wekyb3d8bbwe!App")
        ]);
    }

    private static IReadOnlyList<LaunchSpec> BuildMagnifierLaunchSpecs()
    {
        return DeduplicateLaunchSpecs(
        [
            new LaunchSpec("magnify.exe")
        ]);
    }

    private static void AddExecutableIfExists(List<LaunchSpec> specs, string path)
    {
        // Only existing files are added, so a missing path never shows up as a failed attempt.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            specs.Add(new LaunchSpec(path, UseShellExecute: false));
        }
    }

    private static IReadOnlyList<LaunchSpec> DeduplicateLaunchSpecs(IReadOnlyList<LaunchSpec> specs)
    {
        // The key is FileName plus Arguments, compared ignoring case. UseShellExecute is not part
        // of the key, so the earlier spec's setting wins; for example, calc.exe and CALC.EXE keep
        // only the first.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<LaunchSpec> deduplicated = new(specs.Count);
        foreach (LaunchSpec spec in specs)
        {
            string key = FormatCommand(spec);
            if (seen.Add(key))
            {
                deduplicated.Add(spec);
            }
        }

        return deduplicated;
    }

    private static SystemToolLaunchAttempt TryLaunch(LaunchSpec spec)
    {
        try
        {
            // Success means only that Process.Start did not throw, and even a null return counts
            // as launched. Disposing the handle leaves the started process running.
            ProcessStartInfo startInfo = new()
            {
                FileName = spec.FileName,
                Arguments = spec.Arguments ?? string.Empty,
                UseShellExecute = spec.UseShellExecute,
                CreateNoWindow = true
            };
            using Process? process = Process.Start(startInfo);
            return new SystemToolLaunchAttempt
            {
                Command = spec.FileName,
                Arguments = spec.Arguments,
                Launched = true
            };
        }
        catch (Exception exception)
        {
            // Exceptions are caught per spec, so a failing candidate only records its message and
            // the next one is tried.
            return new SystemToolLaunchAttempt
            {
                Command = spec.FileName,
                Arguments = spec.Arguments,
                Launched = false,
                Error = exception.Message
            };
        }
    }

    private static string FormatCommand(LaunchSpec spec)
    {
        // Whitespace-only arguments are dropped, so notepad.exe with arguments " " formats as
        // notepad.exe and deduplicates with the bare spec.
        if (!string.IsNullOrWhiteSpace(spec.Arguments))
        {
            return spec.FileName + " " + spec.Arguments;
        }

        return spec.FileName;
    }
}
