/*
 * Declares the states of an automatic acceleration field-evidence campaign, from unevaluated or
 * blocked by private mode, through generating and uploading, to completion or permanent failure.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public enum AutomaticAccelerationFieldEvidenceCampaignState
{
    NotEvaluated,
    BlockedPrivateMode,
    AwaitingAccelerationReady,
    Generating,
    PendingUpload,
    UploadSessionCreated,
    UploadedAwaitingReceipt,
    Completed,
    PermanentFailure
}
