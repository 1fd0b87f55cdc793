using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Output;
using Lorsabex.Core.Platform;

namespace Lorsabex.Platform.Windows;

public sealed class OutputRouter : IOutputRouter
{
    private readonly SemaphoreSlim _deliveryGate = new(initialCount: 1, maxCount: 1);
    private readonly ClipboardService _clipboardService;
    private readonly KeyboardInjector _keyboardInjector;
    private readonly IForegroundWindowService _foregroundWindowService;
    private const int TypingDelayMs = 4;
    private const int ClipboardSettleDelayMs = 15;

    public string? LastTargetApplicationId { get; private set; }

    public OutputRouter(
        ClipboardService clipboardService,
        KeyboardInjector keyboardInjector,
        IForegroundWindowService foregroundWindowService,
        ITextInputDetector textInputDetector)
    {
        _clipboardService = clipboardService ?? throw new ArgumentNullException(nameof(clipboardService));
        _keyboardInjector = keyboardInjector ?? throw new ArgumentNullException(nameof(keyboardInjector));
        _foregroundWindowService = foregroundWindowService ?? throw new ArgumentNullException(nameof(foregroundWindowService));
        ArgumentNullException.ThrowIfNull(textInputDetector);
    }

    public async Task PreWarmClipboardAsync(CancellationToken ct = default)
    {
        try
        {
            await _clipboardService.CaptureAsync(ct).ConfigureAwait(false);
            DebugLog.Log("[OutputRouter] Clipboard STA thread pre-warmed");
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[OutputRouter] Clipboard pre-warm failed: {ex.GetType().Name}");
        }
    }

    public async Task<bool> InsertTextAsync(string text, InsertionMode mode, CancellationToken ct = default)
    {
        var receipt = await DeliverAsync(
                new OutputInsertionRequest
                {
                    Text = text,
                    InsertionMode = mode,
                    OperationId = Guid.NewGuid().ToString("N"),
                },
                ct)
            .ConfigureAwait(false);
        return receipt.HasUsableOutput;
    }

    public async Task<OutputDeliveryReceipt> DeliverAsync(
        OutputInsertionRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrEmpty(request.Text))
            return CreateReceipt(
                request,
                target: null,
                transport: OutputTransport.None,
                outcome: OutputDeliveryOutcome.NotDispatched,
                reason: OutputDeliveryReason.EmptyText,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched: false);

        try
        {
            await _deliveryGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return CreateReceipt(
                request,
                target: request.ExpectedTarget,
                transport: OutputTransport.None,
                outcome: OutputDeliveryOutcome.CancelledBeforeDispatch,
                reason: OutputDeliveryReason.Cancelled,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched: false);
        }

        try
        {
            ct.ThrowIfCancellationRequested();

            if (request.InsertionMode == InsertionMode.ClipboardOnly)
            {
                LastTargetApplicationId = null;
                return await CopyOnlyAsync(request, ct).ConfigureAwait(false);
            }

            var actualTarget = CaptureTarget();
            LastTargetApplicationId = actualTarget?.ApplicationId;

            if (actualTarget is null)
            {
                return CreateReceipt(
                    request,
                    target: null,
                    transport: OutputTransport.None,
                    outcome: OutputDeliveryOutcome.NotDispatched,
                    reason: OutputDeliveryReason.NoForegroundTarget,
                    clipboardWriteSucceeded: false,
                    inputMayHaveBeenDispatched: false);
            }

            if (request.ExpectedTarget is not null && !TargetsMatch(request.ExpectedTarget, actualTarget))
            {
                return TargetChangedReceipt(request, actualTarget, OutputTransport.None, clipboardWriteSucceeded: false);
            }

            return request.InsertionMode switch
            {
                InsertionMode.PasteOnly => await PasteAsync(request, actualTarget, ct).ConfigureAwait(false),
                InsertionMode.TypeOnly => await TypeAsync(request, actualTarget, ct).ConfigureAwait(false),
                InsertionMode.Auto => await PasteThenCompatibleFallbackAsync(request, actualTarget, ct).ConfigureAwait(false),
                _ => CreateReceipt(
                    request,
                    actualTarget,
                    transport: OutputTransport.None,
                    outcome: OutputDeliveryOutcome.NotDispatched,
                    reason: OutputDeliveryReason.UnsupportedMode,
                    clipboardWriteSucceeded: false,
                    inputMayHaveBeenDispatched: false),
            };
        }
        catch (OperationCanceledException)
        {
            return CreateReceipt(
                request,
                target: request.ExpectedTarget,
                transport: OutputTransport.None,
                outcome: OutputDeliveryOutcome.CancelledBeforeDispatch,
                reason: OutputDeliveryReason.Cancelled,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched: false);
        }
        finally
        {
            _deliveryGate.Release();
        }
    }

    private async Task<OutputDeliveryReceipt> CopyOnlyAsync(
        OutputInsertionRequest request,
        CancellationToken ct)
    {
        var copied = await _clipboardService.SetTextWithSequenceAsync(request.Text, ct).ConfigureAwait(false);
        return copied.Succeeded
            ? CreateReceipt(
                request,
                target: request.ExpectedTarget,
                transport: OutputTransport.ClipboardOnly,
                outcome: OutputDeliveryOutcome.CopiedOnly,
                reason: OutputDeliveryReason.None,
                clipboardWriteSucceeded: true,
                inputMayHaveBeenDispatched: false)
            : CreateReceipt(
                request,
                target: request.ExpectedTarget,
                transport: OutputTransport.ClipboardOnly,
                outcome: OutputDeliveryOutcome.NotDispatched,
                reason: OutputDeliveryReason.ClipboardWriteFailed,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched: false);
    }

    private async Task<OutputDeliveryReceipt> PasteThenCompatibleFallbackAsync(
        OutputInsertionRequest request,
        OutputTargetBinding target,
        CancellationToken ct)
    {
        var pasteReceipt = await PasteAsync(request, target, ct).ConfigureAwait(false);
        if (pasteReceipt.Outcome != OutputDeliveryOutcome.NotDispatched
            || pasteReceipt.Reason != OutputDeliveryReason.ClipboardWriteFailed)
        {
            return pasteReceipt;
        }

        return await TypeAsync(request, target, ct).ConfigureAwait(false);
    }

    private async Task<OutputDeliveryReceipt> PasteAsync(
        OutputInsertionRequest request,
        OutputTargetBinding target,
        CancellationToken ct)
    {
        if (!IsCurrentTarget(target))
            return TargetChangedReceipt(request, target, OutputTransport.ClipboardPaste, clipboardWriteSucceeded: false);

        var copied = await _clipboardService
            .SetTextWithSequenceAsync(request.Text, ct)
            .ConfigureAwait(false);
        if (!copied.Succeeded)
        {
            return CreateReceipt(
                request,
                target,
                OutputTransport.ClipboardPaste,
                OutputDeliveryOutcome.NotDispatched,
                OutputDeliveryReason.ClipboardWriteFailed,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched: false);
        }

        try
        {
            await Task.Delay(ClipboardSettleDelayMs, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return CreateReceipt(
                request,
                target,
                OutputTransport.ClipboardPaste,
                OutputDeliveryOutcome.CancelledBeforeDispatch,
                OutputDeliveryReason.Cancelled,
                clipboardWriteSucceeded: true,
                inputMayHaveBeenDispatched: false);
        }

        if (!IsCurrentTarget(target))
            return TargetChangedReceipt(request, target, OutputTransport.ClipboardPaste, clipboardWriteSucceeded: true);

        if (copied.SequenceNumber.HasValue)
        {
            var currentSequence = await _clipboardService.GetSequenceNumberAsync(ct).ConfigureAwait(false);
            if (currentSequence.HasValue && currentSequence.Value != copied.SequenceNumber.Value)
            {
                return CreateReceipt(
                    request,
                    target,
                    OutputTransport.ClipboardPaste,
                    OutputDeliveryOutcome.NotDispatched,
                    OutputDeliveryReason.ClipboardChanged,
                    clipboardWriteSucceeded: true,
                    inputMayHaveBeenDispatched: false);
            }
        }

        return _keyboardInjector.SendCtrlV()
            ? CreateReceipt(
                request,
                target,
                OutputTransport.ClipboardPaste,
                OutputDeliveryOutcome.DispatchedUnconfirmed,
                OutputDeliveryReason.None,
                clipboardWriteSucceeded: true,
                inputMayHaveBeenDispatched: true)
            : CreateReceipt(
                request,
                target,
                OutputTransport.ClipboardPaste,
                OutputDeliveryOutcome.Indeterminate,
                OutputDeliveryReason.InputDispatchFailed,
                clipboardWriteSucceeded: true,
                inputMayHaveBeenDispatched: true);
    }

    private async Task<OutputDeliveryReceipt> TypeAsync(
        OutputInsertionRequest request,
        OutputTargetBinding target,
        CancellationToken ct)
    {
        if (request.Text.IndexOfAny(['\r', '\n']) >= 0)
        {
            return CreateReceipt(
                request,
                target,
                OutputTransport.CharacterTyping,
                OutputDeliveryOutcome.Blocked,
                OutputDeliveryReason.MultilineTypingUnsupported,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched: false);
        }

        var inputMayHaveBeenDispatched = false;
        try
        {
            foreach (var character in request.Text)
            {
                ct.ThrowIfCancellationRequested();
                if (!IsCurrentTarget(target))
                {
                    return inputMayHaveBeenDispatched
                        ? CreateReceipt(
                            request,
                            target,
                            OutputTransport.CharacterTyping,
                            OutputDeliveryOutcome.Indeterminate,
                            OutputDeliveryReason.TypingInterrupted,
                            clipboardWriteSucceeded: false,
                            inputMayHaveBeenDispatched: true)
                        : TargetChangedReceipt(request, target, OutputTransport.CharacterTyping, clipboardWriteSucceeded: false);
                }

                if (!_keyboardInjector.SendUnicodeChar(character))
                {
                    return CreateReceipt(
                        request,
                        target,
                        OutputTransport.CharacterTyping,
                        inputMayHaveBeenDispatched
                            ? OutputDeliveryOutcome.Indeterminate
                            : OutputDeliveryOutcome.NotDispatched,
                        OutputDeliveryReason.InputDispatchFailed,
                        clipboardWriteSucceeded: false,
                        inputMayHaveBeenDispatched);
                }

                inputMayHaveBeenDispatched = true;
                await Task.Delay(TypingDelayMs, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return CreateReceipt(
                request,
                target,
                OutputTransport.CharacterTyping,
                inputMayHaveBeenDispatched
                    ? OutputDeliveryOutcome.Indeterminate
                    : OutputDeliveryOutcome.CancelledBeforeDispatch,
                inputMayHaveBeenDispatched
                    ? OutputDeliveryReason.TypingInterrupted
                    : OutputDeliveryReason.Cancelled,
                clipboardWriteSucceeded: false,
                inputMayHaveBeenDispatched);
        }

        return CreateReceipt(
            request,
            target,
            OutputTransport.CharacterTyping,
            OutputDeliveryOutcome.DispatchedUnconfirmed,
            OutputDeliveryReason.None,
            clipboardWriteSucceeded: false,
            inputMayHaveBeenDispatched: true);
    }

    private OutputTargetBinding? CaptureTarget()
    {
        var target = _foregroundWindowService.GetForegroundTargetInfo();
        if (target.Handle == IntPtr.Zero || target.ProcessId <= 0)
            return null;

        return new OutputTargetBinding
        {
            WindowHandle = target.Handle,
            ProcessId = target.ProcessId,
            ProcessStartTimeUtcTicks = target.ProcessStartTimeUtcTicks,
            ApplicationId = NormalizeApplicationId(target.ProcessName),
        };
    }

    private bool IsCurrentTarget(OutputTargetBinding expected)
    {
        var actual = CaptureTarget();
        return actual is not null && TargetsMatch(expected, actual);
    }

    private static bool TargetsMatch(OutputTargetBinding expected, OutputTargetBinding actual)
    {
        if (expected.WindowHandle != actual.WindowHandle
            || expected.ProcessId != actual.ProcessId)
        {
            return false;
        }

        return expected.ProcessStartTimeUtcTicks is not { } expectedStart
            || actual.ProcessStartTimeUtcTicks is not { } actualStart
            || expectedStart == actualStart;
    }

    private static OutputDeliveryReceipt TargetChangedReceipt(
        OutputInsertionRequest request,
        OutputTargetBinding target,
        OutputTransport transport,
        bool clipboardWriteSucceeded)
    {
        return CreateReceipt(
            request,
            target,
            transport,
            OutputDeliveryOutcome.TargetChanged,
            OutputDeliveryReason.TargetChanged,
            clipboardWriteSucceeded,
            inputMayHaveBeenDispatched: false);
    }

    private static OutputDeliveryReceipt CreateReceipt(
        OutputInsertionRequest request,
        OutputTargetBinding? target,
        OutputTransport transport,
        OutputDeliveryOutcome outcome,
        OutputDeliveryReason reason,
        bool clipboardWriteSucceeded,
        bool inputMayHaveBeenDispatched)
    {
        return new OutputDeliveryReceipt
        {
            OperationId = request.OperationId,
            SessionId = request.SessionId,
            Target = target,
            Transport = transport,
            Outcome = outcome,
            Reason = reason,
            ClipboardWriteSucceeded = clipboardWriteSucceeded,
            InputMayHaveBeenDispatched = inputMayHaveBeenDispatched,
        };
    }

    private static string? NormalizeApplicationId(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return null;

        var normalized = processName.Trim();
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];

        if (normalized.Length > 128)
            return null;

        return normalized.ToLowerInvariant();
    }
}
