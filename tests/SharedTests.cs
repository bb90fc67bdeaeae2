/*
 * Tests the Shared library's tool launching, pipe path, robot security policy and mute handling on
 * a non-Windows host. The launch tests rely on the static constructor having put runnable scripts
 * on PATH. Each audio test first assigns MMDeviceEnumerator.Endpoints, the static list whose mute
 * flags every call reads and writes.
 */
using NAudio.CoreAudioApi;
using Zalvavel.Accessibility.Shared;

public sealed class SystemLaunchServiceTests
{
    // Process.Start runs executables found on PATH off Windows, so stand-in tools go first on it.
    static SystemLaunchServiceTests()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (string tool in new[] { "notepad.exe", "powershell.exe" })
        {
            string path = Path.Combine(folder, tool);
            // A shell script that exits 0 counts as a successful launch. Only these two names
            // exist, so every other command fails to start.
            File.WriteAllText(path, "#!/bin/sh\nexit 0\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Prepending the folder makes these scripts win over any real tool of the same name.
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public void LaunchesTheFirstCommandPresent()
    {
        SystemToolLaunchResult result = SystemLaunchService.Launch(SystemToolKind.Notepad);
        Assert.True(result.Launched);
        Assert.Equal("notepad.exe", result.Command);
        Assert.Single(result.Attempts);
    }

    [Fact]
    public void TriesTheCommandsInOrderAndRecordsFailures()
    {
        SystemToolLaunchResult terminal = SystemLaunchService.Launch(SystemToolKind.Terminal);
        Assert.True(terminal.Launched);
        Assert.Equal("powershell.exe", terminal.Command);
        // wt.exe is tried first and fails with a recorded error before powershell.exe starts.
        Assert.Equal(["wt.exe", "powershell.exe"], terminal.Attempts.Select(attempt => attempt.Command));
        Assert.False(terminal.Attempts[0].Launched);
        Assert.NotNull(terminal.Attempts[0].Error);

        SystemToolLaunchResult outlook = SystemLaunchService.Launch(SystemToolKind.Outlook);
        Assert.False(outlook.Launched);
        Assert.Null(outlook.Command);
        // None of Outlook's three commands exists here, so Launched is false, Command is null and
        // every attempt is kept.
        Assert.Equal(3, outlook.Attempts.Count);
        Assert.All(outlook.Attempts, attempt => Assert.False(attempt.Launched));
    }
}

public sealed class AccessibilityBrokerProtocolTests
{
    [Fact]
    public void BuildsThePipePathFromANormalizedToken()
    {
        // The token is trimmed and lowercased before it becomes the last segment of the pipe name.
        Assert.Equal(@"\\.\pipe\Zalvavel.Accessibility.S1.0123456789abcdef0123456789abcdef",
            AccessibilityBrokerProtocol.BuildPipePath(1, "  0123456789ABCDEF0123456789abcdef "));
    }

    /// <summary>
    /// The rejected cases are a negative session, a 16-character token, and a 32-character token
    /// containing 'g', which is not a hex digit.
    /// </summary>
    [Theory]
    [InlineData(-1, "0123456789abcdef0123456789abcdef")]
    [InlineData(1, "0123456789abcdef")]
    [InlineData(1, "0123456789abcdef0123456789abcdeg")]
    public void RejectsABadSessionOrToken(int sessionId, string token)
    {
        Assert.Throws<InvalidOperationException>(() => AccessibilityBrokerProtocol.BuildPipePath(sessionId, token));
    }
}

public sealed class RobotSecurityContextPolicyTests
{
    private static readonly BrokerProcessSecurityInfo Plain = new("S-1-5-21-1", 1, false, false, 1, 0x2000);

    [Fact]
    public void AcceptsAPlainPair() => RobotSecurityContextPolicy.Validate(Plain, Plain);

    [Fact]
    public void RefusesUiAccessOrElevationWithACode()
    {
        // The owner has both UI access and elevation, yet the UI access code is the one reported,
        // with both sides' fields in the message.
        var uiAccess = Assert.Throws<AccessibilityBrokerSecurityContextException>(() =>
            RobotSecurityContextPolicy.Validate(Plain, Plain with { UiAccess = true, Elevated = true }));
        Assert.Equal("unsupported-uiaccess-security-context", uiAccess.Code);
        Assert.Contains("robot(uiAccess=False", uiAccess.Message);
        Assert.Contains("owner(uiAccess=True, elevated=True", uiAccess.Message);

        // The robot, which is the first argument, is refused with the elevated code when it is
        // elevated or has a higher integrity RID: 0x3000 against Plain's 0x2000.
        foreach (BrokerProcessSecurityInfo raised in new[] { Plain with { Elevated = true }, Plain with { IntegrityRid = 0x3000 } })
        {
            var elevated = Assert.Throws<AccessibilityBrokerSecurityContextException>(() =>
                RobotSecurityContextPolicy.Validate(raised, Plain));
            Assert.Equal("unsupported-elevated-security-context", elevated.Code);
        }
    }
}

public sealed class SystemAudioServiceTests
{
    [Fact]
    public void TogglesAMixedStateToMutedAndWritesTargets()
    {
        // Two capture endpoints, the first of them muted, plus a render endpoint that no capture
        // call may touch.
        MMDeviceEnumerator.Endpoints = [new(DataFlow.Capture), new(DataFlow.Capture), new(DataFlow.Render)];
        MMDeviceEnumerator.Endpoints[0].AudioEndpointVolume.Mute = true;
        AudioEndpointMuteState before = SystemAudioService.GetMuteState(AudioEndpointKind.Capture);
        Assert.Equal((false, 2, 1), (before.Muted, before.DeviceCount, before.MutedDeviceCount));

        AudioEndpointMuteState toggled = SystemAudioService.SetMuteState(AudioEndpointKind.Capture, AudioEndpointMuteTargetState.Toggle);
        // Toggling the mixed state of one of two muted mutes both capture endpoints.
        Assert.Equal((true, 2, 2, true), (toggled.Muted, toggled.DeviceCount, toggled.MutedDeviceCount, toggled.MutationAttempted));
        Assert.False(MMDeviceEnumerator.Endpoints[2].AudioEndpointVolume.Mute);

        // Each call starts from what the previous one left, because the endpoints persist in the
        // static list.
        Assert.Equal(0, SystemAudioService.SetMuteState(AudioEndpointKind.Capture, AudioEndpointMuteTargetState.Unmuted).MutedDeviceCount);
        Assert.True(SystemAudioService.SetMuteState(AudioEndpointKind.Render, AudioEndpointMuteTargetState.Muted).Muted);
    }

    [Fact]
    public void WritesNothingWithoutAnActiveEndpoint()
    {
        // The Unplugged endpoint is filtered out by the Active mask, so nothing is written and its
        // flag stays false.
        MMDeviceEnumerator.Endpoints = [new(DataFlow.Capture, DeviceState.Unplugged)];
        AudioEndpointMuteState state = SystemAudioService.SetMuteState(AudioEndpointKind.Capture, AudioEndpointMuteTargetState.Muted);
        Assert.Equal((0, false), (state.DeviceCount, state.MutationAttempted));
        Assert.False(MMDeviceEnumerator.Endpoints[0].AudioEndpointVolume.Mute);
    }

    [Fact]
    public void ReportsThatARefusedWriteMayHaveApplied()
    {
        MMDeviceEnumerator.Endpoints = [new(DataFlow.Render, refusesWrites: true)];
        var exception = Assert.Throws<SystemAudioOperationException>(() =>
            SystemAudioService.SetMuteState(AudioEndpointKind.Render, AudioEndpointMuteTargetState.Muted));
        // The refused write is the first and only one, so no device changed, yet the exception
        // still reports that it may have applied.
        Assert.True(exception.MayHaveApplied);
    }
}
