// The Shared library's example: a pipe path, a mute toggle and a tool launch.
using System.Text.Json;
using Zalvavel.Accessibility.Shared;

Console.WriteLine(AccessibilityBrokerProtocol.BuildPipePath(1, "0123456789abcdef0123456789ABCDEF"));
Console.WriteLine(JsonSerializer.Serialize(SystemAudioService.SetMuteState(AudioEndpointKind.Capture, AudioEndpointMuteTargetState.Toggle)));
Console.WriteLine(JsonSerializer.Serialize(SystemLaunchService.Launch(SystemToolKind.Notepad)));
