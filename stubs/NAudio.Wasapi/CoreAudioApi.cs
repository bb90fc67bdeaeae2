// Stand-in for NAudio.Wasapi's Core Audio wrapper, built off Windows only, where there is no COM
// and no audio endpoint: the members SystemAudioService calls, over endpoints that live in this process.
using System.Collections;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public sealed class MMDeviceEnumerator : IDisposable
{
    // One active render and one active capture endpoint, both unmuted; tests may lay out others.
    public static List<MMDevice> Endpoints { get; set; } = [new(DataFlow.Render), new(DataFlow.Capture)];

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        => new(Endpoints.Where(device => (dataFlow == DataFlow.All || device.DataFlow == dataFlow)
                                         && (device.State & dwStateMask) != 0).ToList());

    public void Dispose() { }
}

public sealed class MMDeviceCollection(List<MMDevice> devices) : IEnumerable<MMDevice>
{
    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MMDevice(DataFlow dataFlow, DeviceState state = DeviceState.Active, bool refusesWrites = false)
    : IDisposable
{
    public DataFlow DataFlow { get; } = dataFlow;
    public DeviceState State { get; } = state;
    public AudioEndpointVolume AudioEndpointVolume { get; } = new(refusesWrites);
    public void Dispose() { }
}

public sealed class AudioEndpointVolume(bool refusesWrites)
{
    private bool mute;

    // A refusing endpoint fails its writes, as a device removed mid-operation does.
    public bool Mute
    {
        get => mute;
        set => mute = refusesWrites ? throw new InvalidOperationException("The audio endpoint refused the write.") : value;
    }
}
