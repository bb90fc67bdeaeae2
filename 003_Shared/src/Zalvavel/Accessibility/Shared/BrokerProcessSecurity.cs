namespace Zalvavel.Accessibility.Shared;

/// <summary>
/// ElevationType is the token's TOKEN_ELEVATION_TYPE: 1 default, 2 full, 3 limited.
/// </summary>
internal sealed record BrokerProcessSecurityInfo(
    string UserSid,
    int SessionId,
    bool UiAccess,
    bool Elevated,
    int ElevationType,
    int IntegrityRid);
