namespace PelroVel;

/// <summary>
/// The native core's status as it sends it, in camelCase JSON. Every reference has a non-null
/// default except Pairing, which is null while no pairing request waits.
/// </summary>
internal sealed class Snapshot
{
    public string Status { get; set; } = "";
    public bool CanSendText { get; set; }
    public bool BeingRemotelyControlled { get; set; }
    public bool Streaming { get; set; }
    public bool Busy { get; set; }
    public bool UpdateAvailable { get; set; }
    public bool HostEnabled { get; set; }
    public bool IncludeAudio { get; set; }
    public bool AutomaticUpdates { get; set; }
    public bool AudioActive { get; set; }
    public PairingRequest? Pairing { get; set; }
    public long SessionId { get; set; }
    public string RemoteDeviceName { get; set; } = "";
    public int VideoWidth { get; set; }
    public int VideoHeight { get; set; }
    public string VideoCodec { get; set; } = "";
    public string VideoChroma { get; set; } = "";
    public bool? VideoHardware { get; set; }
    public int MediaTransportVersion { get; set; }
    public double? MeasuredControlRttMs { get; set; }
    public DeviceRow[] Devices { get; set; } = [];
    public string LogDirectory { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public ulong EncodedImages { get; set; }
    public ulong SentImages { get; set; }
    public ulong ReceivedImages { get; set; }
    public ulong DecodedImages { get; set; }
    public ulong RenderedImages { get; set; }
}

/// <summary>
/// A computer found on the local network. Id is the core's handle for connecting; DeviceId is
/// the computer's own identity, which pairing checks.
/// </summary>
internal sealed class DeviceRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

/// <summary>
/// A pairing request waiting for the user's answer. IdentityChanged marks a device that was
/// paired before under another device id.
/// </summary>
internal sealed class PairingRequest
{
    public string RequestId { get; set; } = "";
    public string PeerName { get; set; } = "";
    public string Code { get; set; } = "";
    public bool IdentityChanged { get; set; }
}
