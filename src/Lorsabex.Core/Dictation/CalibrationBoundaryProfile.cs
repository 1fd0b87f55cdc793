/*
 * An identified pair of leading and trailing padding durations.
 */
using System;

namespace Lorsabex.Core.Dictation;

public sealed record CalibrationBoundaryProfile(
    string Id,
    TimeSpan LeadingPaddingDuration,
    TimeSpan TrailingPaddingDuration);
