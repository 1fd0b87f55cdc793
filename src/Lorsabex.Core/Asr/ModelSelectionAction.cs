/*
 * Defines the follow-up actions a model selection can call for and the user's policy on
 * downloading models.
 */
namespace Lorsabex.Core.Asr;

public enum ModelSelectionAction
{
    None,
    DownloadTrustedModel,
    AskToDownloadModel,
    ManualSelectionRequired
}

public enum ModelDownloadPolicy
{
    AutoDownloadTrusted,
    AskBeforeDownloading,
    NeverAutoDownload
}
