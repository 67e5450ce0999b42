/*
 * Immutable record of the active slot, an optional previous slot and last-flip details;
 * FlipHistory defaults to null when omitted.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record LauncherState(
    string ActiveSlot,
    string? PreviousSlot,
    string? LastFlipAt,
    bool LastFlipConfirmed,
    IReadOnlyList<string>? FlipHistory = null);
