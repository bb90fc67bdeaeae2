/*
 * Immutable record of a focused input's state, editability, source and timestamp.
 */
using System.Text.Json.Nodes;

namespace Zalvavel.InputMonitor;

internal sealed record FocusedInputSecuritySnapshot(
    string State,
    bool Editable,
    string Source,
    long Timestamp);
