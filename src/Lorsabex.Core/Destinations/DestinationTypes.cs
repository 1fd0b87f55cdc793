/*
 * Declares the vocabulary for describing where dictated text goes: target application, site,
 * medium, surface, audience, browsing mode and sensitivity, plus which detector found a fact, how
 * confidently, why detection or attribution failed, and how host inspection, observation and text
 * preparation ended. All are plain enums except the host inspection flags, which combine as bits.
 */
using System;

namespace Lorsabex.Core.Destinations;

public enum DestinationApplication
{
    /// <summary>
    /// Unknown is zero, so a default value means no application was identified; Other is a separate
    /// member at the end.
    /// </summary>
    Unknown,
    Chrome,
    Edge,
    Firefox,
    Brave,
    Opera,
    Vivaldi,
    Outlook,
    Thunderbird,
    Word,
    Excel,
    PowerPoint,
    OneNote,
    Teams,
    Slack,
    Discord,
    WhatsApp,
    Notion,
    Obsidian,
    VisualStudio,
    VisualStudioCode,
    Rider,
    WindowsTerminal,
    CommandPrompt,
    PowerShell,
    Other
}

public enum DestinationAttributionReason
{
    /// <summary>
    /// DisabledByFeatureState is zero, so a default-initialized reason reads as that value rather
    /// than Allowed.
    /// </summary>
    DisabledByFeatureState,
    Allowed,
    UnknownDestination,
    SensitiveDestination,
    PrivateOrRestrictedAudience,
    IneligibleEntitlement,
    UnsupportedSurface
}

public enum DestinationAudience
{
    Unknown,
    Public,
    Restricted,
    Private
}

public enum DestinationBrowsingMode
{
    Unknown,
    NotApplicable,
    Normal,
    Private
}

public enum DestinationCapabilitySupport
{
    Unknown,
    Supported,
    Unsupported
}

public enum DestinationDetectionConfidence
{
    None,
    Low,
    Medium,
    High
}

public enum DestinationDetectionReason
{
    None,
    NotAttempted,
    NotSupported,
    NoForegroundTarget,
    TargetChanged,
    AccessDenied,
    AddressBarNotFound,
    ValueUnreadable,
    TimedOut,
    ConflictingEvidence,
    SensitiveFieldDetected,
    ConfidenceTooLow
}

public enum DestinationDetectorId
{
    Unknown,
    NativeApplication,
    BrowserAddressBar,
    FocusedElement,
    BrowserExtension,
    UserSelection
}

public enum DestinationFact
{
    Application,
    Site,
    Medium,
    Surface,
    Audience,
    BrowsingMode,
    Sensitivity,
    EditCapabilities
}

/// <summary>
/// With Flags, ToString prints combinations, for example 3 as "NativeApplication, FocusedField".
/// </summary>
[Flags]
public enum DestinationHostInspectionFlags
{
    None = 0,
    NativeApplication = 1,
    FocusedField = 2,
    BrowserAddressBar = 4,
    /// <summary>
    /// All is 1 | 2 | 4 = 7; a mask holding only some flags is not equal to All, so test single
    /// flags with HasFlag or a bitwise AND.
    /// </summary>
    All = NativeApplication | FocusedField | BrowserAddressBar
}

public enum DestinationHostReplyStatus
{
    /// <summary>
    /// Completed is zero, so a default reply status reads as completed.
    /// </summary>
    Completed,
    TargetChanged,
    TimedOut,
    Unavailable,
    ProtocolRejected
}

public enum DestinationMedium
{
    Unknown,
    Email,
    Chat,
    Social,
    Document,
    Notes,
    Code,
    Terminal,
    Form,
    Search,
    ProfessionalRecord,
    Other
}

public enum DestinationObservationAttemptOutcome
{
    Completed,
    Disabled,
    NoForegroundTarget,
    TargetChanged,
    TimedOut,
    Unavailable,
    ProtocolRejected,
    InvalidReply
}

public enum DestinationSensitivity
{
    Unknown,
    NoSensitiveSignalObserved,
    Sensitive
}

public enum DestinationSite
{
    Unknown,
    NotApplicable,
    Gmail,
    OutlookWeb,
    GmxMail,
    YahooMail,
    ProtonMail,
    Reddit,
    YouTube,
    LinkedIn,
    X,
    Instagram,
    TikTok,
    WhatsAppWeb,
    DiscordWeb,
    SlackWeb,
    TeamsWeb,
    GoogleWorkspace,
    Notion,
    GitHub,
    GitLab,
    OtherSupported
}

public enum DestinationSurface
{
    Unknown,
    EmailBody,
    EmailSubject,
    EmailRecipient,
    ChatComposer,
    SocialPostComposer,
    SocialCommentComposer,
    DocumentBody,
    NotesBody,
    CodeEditor,
    TerminalInput,
    SearchBox,
    FormField,
    SensitiveField
}

public enum DestinationTextPreparationOutcome
{
    /// <summary>
    /// Identity is zero, the default outcome.
    /// </summary>
    Identity,
    Applied,
    Unsupported,
    TimedOut,
    FailedValidation,
    ProviderUnavailable
}
