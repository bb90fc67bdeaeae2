// The Shared library's example: a pipe path, a mute toggle, a tool launch and the robot policy for this process.
using System.Text.Json;
using Zalvavel.Accessibility.Shared;

Console.WriteLine(AccessibilityBrokerProtocol.BuildPipePath(1, "0123456789abcdef0123456789ABCDEF"));
Console.WriteLine(JsonSerializer.Serialize(SystemAudioService.SetMuteState(AudioEndpointKind.Capture, AudioEndpointMuteTargetState.Toggle)));
Console.WriteLine(JsonSerializer.Serialize(SystemLaunchService.Launch(SystemToolKind.Notepad)));
BrokerProcessSecurityInfo self = BrokerProcessSecurity.Read(Environment.ProcessId, impersonate: false);
try
{
    RobotSecurityContextPolicy.Validate(self, self);
    Console.WriteLine("accepted");
}
catch (AccessibilityBrokerSecurityContextException exception)
{
    Console.WriteLine(exception.Code);
}
