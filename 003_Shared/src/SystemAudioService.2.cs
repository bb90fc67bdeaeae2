using NAudio.CoreAudioApi;

internal sealed class AudioEndpointMuteState
{
    public AudioEndpointKind Endpoint { get; init; }

    public bool Muted { get; init; }

    public int DeviceCount { get; init; }

    public int MutedDeviceCount { get; init; }
}

internal static class SystemAudioService
{
    public static AudioEndpointMuteState GetMuteState(AudioEndpointKind endpoint)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator.EnumerateAudioEndPoints(ResolveDataFlow(endpoint), DeviceState.Active);
        var deviceCount = 0;
        var mutedCount = 0;
        foreach (var device in devices)
        {
            deviceCount++;
            if (device.AudioEndpointVolume.Mute)
            {
                mutedCount++;
            }
        }

        return new AudioEndpointMuteState
        {
            Endpoint = endpoint,
            Muted = deviceCount > 0 && mutedCount == deviceCount,
            DeviceCount = deviceCount,
            MutedDeviceCount = mutedCount
        };
    }

    public static AudioEndpointMuteState SetMuteState(
        AudioEndpointKind endpoint,
        AudioEndpointMuteTargetState targetState)
    {
        var current = GetMuteState(endpoint);
        var muted = targetState switch
        {
            AudioEndpointMuteTargetState.Muted => true,
            AudioEndpointMuteTargetState.Unmuted => false,
            _ => !current.Muted
        };
        // A fresh enumeration is used, so the devices written may differ from those counted if
        // devices change in between.
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(ResolveDataFlow(endpoint), DeviceState.Active))
        {
            device.AudioEndpointVolume.Mute = muted;
        }

        // The state is read back after writing rather than assumed from the target value.
        return GetMuteState(endpoint);
    }

    private static DataFlow ResolveDataFlow(AudioEndpointKind endpoint)
    {
        return endpoint switch
        {
            AudioEndpointKind.Capture => DataFlow.Capture,
            AudioEndpointKind.Render => DataFlow.Render,
            _ => throw new ArgumentOutOfRangeException(nameof(endpoint), endpoint, null)
        };
    }
}
