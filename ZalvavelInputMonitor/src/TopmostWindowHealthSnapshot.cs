/*
 * Holds one immutable reading of a target window's visibility, topmost state and covering windows,
 * together with whether a repair is needed or deferred.
 */
namespace Zalvavel.InputMonitor;

/// <summary>
/// As a positional record, two snapshots compare equal only when every field matches, Timestamp
/// included.
/// </summary>
internal sealed record TopmostWindowHealthSnapshot(
    bool TargetAvailable,
    string TargetWindowHandle,
    bool TargetVisible,
    bool TargetTopmost,
    bool OrdinaryWindowAbove,
    bool OtherTopmostWindowAbove,
    bool MenuModeActive,
    bool TransientUiActive,
    bool NeedsRepair,
    bool RepairDeferred,
    string Reason,
    string Trigger,
    string CoveringWindowHandle,
    uint? CoveringWindowProcessId,
    long Timestamp);
