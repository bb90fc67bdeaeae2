/*
 * Reads and changes the mute flag on every active capture or render endpoint through NAudio's Core
 * Audio wrapper. SetMuteState reads the current state, writes one target value to each active
 * device, then reads again so the returned counts reflect what the devices report afterward.
 * Failures are wrapped with a flag telling whether any device write had begun, so callers can tell
 * a clean failure from a possibly partial one.
 */
using NAudio.CoreAudioApi;

internal enum AudioEndpointKind { Capture, Render }

internal enum AudioEndpointMuteTargetState { Muted, Unmuted, Toggle }

internal sealed class AudioEndpointMuteState
{
    public AudioEndpointKind Endpoint { get; init; }
    public bool Muted { get; init; }
    public int DeviceCount { get; init; }
    public int MutedDeviceCount { get; init; }
    public bool MutationAttempted { get; init; }
}

internal sealed class SystemAudioOperationException(Exception innerException, bool mayHaveApplied)
    : Exception("The system audio operation could not be completed.", innerException)
{
    public bool MayHaveApplied { get; } = mayHaveApplied;
}

internal static class SystemAudioService
{
    public static AudioEndpointMuteState GetMuteState(AudioEndpointKind endpoint)
    {
        using MMDeviceEnumerator enumerator = new();
        MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(
            ResolveDataFlow(endpoint),
            DeviceState.Active);
        int muted = 0;
        int count = 0;
        foreach (MMDevice device in devices)
        {
            using MMDevice dispose = device;
            count++;
            if (dispose.AudioEndpointVolume.Mute)
            {
                muted++;
            }
        }

        return new AudioEndpointMuteState
        {
            Endpoint = endpoint,
            Muted = count > 0 && muted == count,
            DeviceCount = count,
            MutedDeviceCount = muted
        };
    }

    public static AudioEndpointMuteState SetMuteState(
        AudioEndpointKind endpoint,
        AudioEndpointMuteTargetState targetState)
    {
        bool mutationAttempted = false;
        try
        {
            AudioEndpointMuteState current = GetMuteState(endpoint);
            // With no active devices nothing is written, and the read state is returned with
            // MutationAttempted false.
            if (current.DeviceCount == 0)
            {
                return current;
            }

            // Any other target value toggles. If all devices were muted, all are unmuted; a mixed
            // state such as 1 of 2 muted counts as not muted, so all get muted.
            bool nextMuted = targetState switch
            {
                AudioEndpointMuteTargetState.Muted => true,
                AudioEndpointMuteTargetState.Unmuted => false,
                _ => !current.Muted
            };
            // A fresh enumeration is used, so the devices written may differ from those counted if
            // devices change in between.
            using MMDeviceEnumerator enumerator = new();
            foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(
                ResolveDataFlow(endpoint), DeviceState.Active))
            {
                using MMDevice dispose = device;
                // This is set before the write, so a write that throws still reports
                // mayHaveApplied true.
                mutationAttempted = true;
                dispose.AudioEndpointVolume.Mute = nextMuted;
            }

            AudioEndpointMuteState result = GetMuteState(endpoint);
            return new AudioEndpointMuteState
            {
                Endpoint = result.Endpoint,
                Muted = result.Muted,
                DeviceCount = result.DeviceCount,
                MutedDeviceCount = result.MutedDeviceCount,
                MutationAttempted = mutationAttempted
            };
        }
        catch (Exception exception)
        {
            throw new SystemAudioOperationException(exception, mutationAttempted);
        }
    }

    private static DataFlow ResolveDataFlow(AudioEndpointKind endpoint)
        => endpoint switch
        {
            AudioEndpointKind.Capture => DataFlow.Capture,
            AudioEndpointKind.Render => DataFlow.Render,
            _ => throw new ArgumentOutOfRangeException(nameof(endpoint), endpoint, null)
        };
}
