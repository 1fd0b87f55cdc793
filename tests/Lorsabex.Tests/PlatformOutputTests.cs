using Lorsabex.Core.Output;
using Lorsabex.Core.Platform;
using Lorsabex.Platform.Windows;

namespace Lorsabex.Tests;

public class PlatformOutputTests
{
    [Fact]
    public void MuteSilencesRenderEndpointsAndRestoreReturnsTheirOwnStates()
    {
        var speakers = new Endpoint("speakers", muted: false);
        var headset = new Endpoint("headset", muted: true);
        using var service = new SystemAudioMuteService(new Endpoints(speakers, headset), TimeSpan.FromHours(1));

        service.BeginMute();
        Assert.True(speakers.IsMuted);
        service.Restore();

        Assert.False(speakers.IsMuted);
        Assert.True(headset.IsMuted);
    }

    [Fact]
    public async Task PasteModeWritesClipboardThenSendsCtrlV()
    {
        var (router, clipboard, keyboard) = Router();

        var receipt = await router.DeliverAsync(Request("hello", InsertionMode.PasteOnly));

        Assert.Equal(OutputDeliveryOutcome.DispatchedUnconfirmed, receipt.Outcome);
        Assert.Equal("hello", clipboard.Text);
        Assert.Equal(["^V"], keyboard.Sent);
        Assert.Equal("notepad", router.LastTargetApplicationId);
    }

    [Fact]
    public async Task AutoModeTypesKeysWhenClipboardCannotBeWritten()
    {
        var (router, _, keyboard) = Router(clipboardWrites: false);

        var receipt = await router.DeliverAsync(Request("hi", InsertionMode.Auto));

        Assert.Equal(OutputTransport.CharacterTyping, receipt.Transport);
        Assert.Equal(["h", "i"], keyboard.Sent);
    }

    [Fact]
    public async Task PasteIsWithheldWhenClipboardChangesBeforeInput()
    {
        var (router, clipboard, keyboard) = Router();
        clipboard.SequenceAfterWrite = 6;

        var receipt = await router.DeliverAsync(Request("hello", InsertionMode.PasteOnly));

        Assert.Equal(OutputDeliveryReason.ClipboardChanged, receipt.Reason);
        Assert.Empty(keyboard.Sent);
    }

    [Fact]
    public async Task DeliveryStopsWhenForegroundIsNotTheExpectedTarget()
    {
        var (router, clipboard, keyboard) = Router();
        var request = Request("hello", InsertionMode.PasteOnly) with { ExpectedTarget = new() { WindowHandle = 99, ProcessId = 7 } };

        var receipt = await router.DeliverAsync(request);

        Assert.Equal(OutputDeliveryOutcome.TargetChanged, receipt.Outcome);
        Assert.Null(clipboard.Text);
        Assert.Empty(keyboard.Sent);
    }

    [Fact]
    public async Task TypingRefusesMultilineText()
    {
        var (router, _, keyboard) = Router();

        var receipt = await router.DeliverAsync(Request("a\nb", InsertionMode.TypeOnly));

        Assert.Equal(OutputDeliveryReason.MultilineTypingUnsupported, receipt.Reason);
        Assert.Empty(keyboard.Sent);
    }

    private static OutputInsertionRequest Request(string text, InsertionMode mode) =>
        new() { Text = text, InsertionMode = mode, OperationId = "op" };

    private static (OutputRouter, Clipboard, Keyboard) Router(bool clipboardWrites = true)
    {
        var clipboard = new Clipboard(clipboardWrites);
        var keyboard = new Keyboard();
        return (new OutputRouter(clipboard, keyboard, new Foreground(), new TextInput()), clipboard, keyboard);
    }

    private sealed class Clipboard(bool writes) : ClipboardService
    {
        public string? Text { get; private set; }

        public uint SequenceAfterWrite { get; set; } = 5;

        public override Task<ClipboardWriteResult> SetTextWithSequenceAsync(string text, CancellationToken ct = default)
        {
            Text = writes ? text : null;
            return Task.FromResult(new ClipboardWriteResult(writes, writes ? 5u : null));
        }

        public override Task<uint?> GetSequenceNumberAsync(CancellationToken ct = default) =>
            Task.FromResult<uint?>(SequenceAfterWrite);
    }

    private sealed class Keyboard : KeyboardInjector
    {
        public List<string> Sent { get; } = [];

        public override bool SendCtrlV()
        {
            Sent.Add("^V");
            return true;
        }

        public override bool SendUnicodeChar(char character)
        {
            Sent.Add(character.ToString());
            return true;
        }
    }

    private sealed class Foreground : IForegroundWindowService
    {
        public ForegroundWindowInfo GetForegroundWindowInfo() => new() { Handle = 42, ProcessId = 7, ProcessName = "notepad.exe" };
    }

    private sealed class TextInput : ITextInputDetector
    {
        public bool IsEditableTextFocused() => true;
    }

    private sealed class Endpoint(string id, bool muted) : IRenderEndpoint
    {
        public string Id => id;

        public bool IsMuted { get; set; } = muted;

        public void Dispose() { }
    }

    private sealed class Endpoints(params Endpoint[] endpoints) : IRenderEndpointProvider
    {
        public IReadOnlyList<IRenderEndpoint> EnumerateActiveRenderEndpoints() => endpoints;

        public void Dispose() { }
    }
}
