namespace Lorsabex.Core.Diagnostics;

/// <summary>Error codes that diagnostic log entries carry, so support can find an entry's cause.</summary>
public static class DiagnosticErrorCodeRegistry
{
    /// <summary>An unhandled exception, or the crash artifact written for it.</summary>
    public const string CrashArtifactCapture = "DIAG-CRASH-002";

    /// <summary>A native crash minidump could not be written.</summary>
    public const string CrashArtifactRustWrite = "DIAG-CRASH-003";

    /// <summary>A localized UI property changed after its window had closed.</summary>
    public const string UiLanguageProperty = "UI-LANGUAGE-001";
}
