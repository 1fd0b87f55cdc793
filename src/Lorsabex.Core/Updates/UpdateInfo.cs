/*
 * Carries an available update's version, notes, size in bytes and delta flag.
 */
using System;

namespace Lorsabex.Core.Updates;

public record UpdateInfo(
    Version NewVersion,
    string ReleaseNotes,
    long DownloadSizeBytes,
    bool IsDelta);
