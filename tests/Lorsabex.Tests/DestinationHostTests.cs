using System.IO.Pipes;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Platform;
using Lorsabex.DestinationHost;
using Lorsabex.Platform.Windows.Destinations;
using HostProgram = Lorsabex.DestinationHost.Program;

namespace Lorsabex.Tests;

// Host answers race 400 ms deadlines: run these apart from the other (parallel) test classes.
[CollectionDefinition(nameof(DestinationHostTests), DisableParallelization = true)]
public class DestinationHostTestsCollection;

[Collection(nameof(DestinationHostTests))]
public class DestinationHostTests
{
    private static readonly DestinationObservationId Observation = new() { SessionId = "session", Generation = 1 };

    private static DestinationHostInspectionRequest Request(int deadline = 400) => new()
    {
        RequestId = Guid.NewGuid().ToString(),
        Observation = Observation,
        TargetWindowHandle = 42,
        ExpectedProcessId = 7,
        DeadlineMilliseconds = deadline,
        Flags = DestinationHostInspectionFlags.All,
    };

    private static HostInspectionService Inspector(string process, string address = "", bool password = false, int delayMs = 0) =>
        new(new Foreground(process), new Field(password, delayMs), new Address(address));

    [Fact]
    public void HostClassifiesNativeApplicationAndBrowserSite()
    {
        var reply = Inspector("chrome", "https://mail.google.com/mail/u/0/").Inspect(Request(), DateTimeOffset.UtcNow);

        Assert.Equal(DestinationHostReplyStatus.Completed, reply.Status);
        Assert.Equal(DestinationApplication.Chrome, reply.Context!.Application);
        Assert.Equal(DestinationSite.Gmail, reply.Context.Site);
    }

    [Fact]
    public void HostReportsPasswordFieldAsSensitive()
    {
        var context = Inspector("winword", password: true).Inspect(Request(), DateTimeOffset.UtcNow).Context!;

        Assert.Equal(DestinationApplication.Word, context.Application);
        Assert.Equal(DestinationSensitivity.Sensitive, context.Sensitivity);
        Assert.Equal(DestinationSite.Unknown, context.Site);
    }

    [Fact]
    public void HostAnswersTargetChangedWhenForegroundIsAnotherProcess()
    {
        var request = Request() with { ExpectedProcessId = 8 };

        var reply = Inspector("chrome").Inspect(request, DateTimeOffset.UtcNow);

        Assert.Equal(DestinationHostReplyStatus.TargetChanged, reply.Status);
        Assert.Equal(DestinationApplication.Unknown, reply.Context!.Application);
    }

    [Fact]
    public void AddressRulesRejectLookalikesAndFocusedAddressBars()
    {
        Assert.Equal(DestinationSite.Unknown, BrowserHostRegistry.ClassifyAddress("https://mail.google.com.example.net/").Site);
        Assert.Equal(DestinationSite.Unknown, BrowserHostRegistry.ClassifyAddress("https://mail.google.com:8443/").Site);
        Assert.Equal(DestinationSite.GitHub, BrowserHostRegistry.ClassifyAddress("github.com").Site);
        var focused = WindowsHostBrowserAddressInspector.ClassifyCandidate(new() { HasKeyboardFocus = true, ReadValue = () => throw new InvalidOperationException() });
        Assert.Equal(DestinationDetectionReason.ValueUnreadable, focused.Reason);
    }

    [Fact]
    public async Task RequestLoopAnswersValidRefusesInvalidAndEndsWithInput()
    {
        var input = new MemoryStream();
        await DestinationHostProtocolChannel.WriteRequestAsync(input, Request(), default);
        await DestinationHostProtocolChannel.WriteRequestAsync(input, Request(deadline: 0), default);
        input.Position = 0;
        var output = new MemoryStream();
        using var worker = new MtaInspectionWorker();

        var inspector = Inspector("slack");
        inspector.Inspect(Request(), DateTimeOffset.UtcNow); // compiled before the deadline runs

        var exitCode = await HostProgram.RunAsync(input, output, worker, inspector);

        Assert.Equal(0, exitCode);
        output.Position = 0;
        var answered = await DestinationHostProtocolChannel.ReadReplyAsync(output, default);
        var refused = await DestinationHostProtocolChannel.ReadReplyAsync(output, default);
        Assert.Equal(DestinationApplication.Slack, answered!.Context!.Application);
        Assert.Equal(DestinationHostReplyStatus.ProtocolRejected, refused!.Status);
    }

    [Fact]
    public async Task SupervisedServiceUsesHostOnlyAfterItsNonceMatches()
    {
        var host = new InProcessHost(Inspector("code"));
        using var service = Supervised(host);
        var impostor = new InProcessHost(Inspector("code"), sentNonce: "forged");
        using var fooled = Supervised(impostor);

        // The first answer may miss its 400 ms deadline while the host JIT-compiles; ask twice.
        var context = await service.ObserveAsync(Observation, DateTimeOffset.UtcNow, 10000);
        if (context.Application == DestinationApplication.Unknown)
            context = await service.ObserveAsync(Observation, DateTimeOffset.UtcNow, 10000);
        var refused = await fooled.ObserveAsync(Observation, DateTimeOffset.UtcNow, 10000);

        Assert.Equal(DestinationApplication.VisualStudioCode, context.Application);
        Assert.Equal(DestinationApplication.Unknown, refused.Application);
        Assert.True(impostor.Processes[0].Killed);
    }

    [Fact]
    public async Task SupervisedServiceAnswersUnknownWhenDeadlineExpiresAndStartsHostAgain()
    {
        var field = new Field(password: false, delayMs: 0);
        var host = new InProcessHost(new HostInspectionService(new Foreground("code"), field, new Address("")));
        using var service = Supervised(host);
        await service.ObserveAsync(Observation, DateTimeOffset.UtcNow, 10000);
        field.DelayMs = 400;
        var started = host.Processes.Count;

        var context = await service.ObserveAsync(Observation, DateTimeOffset.UtcNow, 100);

        Assert.Equal(DestinationApplication.Unknown, context.Application);
        Assert.True(SpinWait.SpinUntil(() => host.Processes.Count > started, 5000));
    }

    private static SupervisedDestinationContextService Supervised(InProcessHost host) =>
        new(new ForegroundWindow(), () => true, "host", () => true, host);

    private sealed class InProcessHost(HostInspectionService inspector, string? sentNonce = null) : IDestinationHostProcessLauncher
    {
        public List<HostProcess> Processes { get; } = [];

        public IDestinationHostProcess Start(string executablePath, string pipeName, string nonce)
        {
            var process = new HostProcess(Task.Run(async () =>
            {
                await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(5000);
                await DestinationHostProtocolChannel.WriteHelloAsync(pipe, new DestinationHostHello { InstanceNonce = sentNonce ?? nonce }, default);
                using var worker = new MtaInspectionWorker();
                await HostProgram.RunAsync(pipe, pipe, worker, inspector);
            }));
            lock (Processes)
                Processes.Add(process);
            return process;
        }
    }

    private sealed class HostProcess(Task run) : IDestinationHostProcess
    {
        public bool Killed { get; private set; }

        public bool HasExited => Killed || run.IsCompleted;

        public void Kill() => Killed = true;

        public void Dispose() { }
    }

    private sealed class ForegroundWindow : IForegroundWindowService
    {
        public ForegroundWindowInfo GetForegroundWindowInfo() => new() { Handle = 42, ProcessId = 7, ProcessName = "code" };
    }

    private sealed class Foreground(string processName) : IHostForegroundTargetProvider
    {
        public HostForegroundTarget GetCurrent() => new(42, 7, processName);
    }

    private sealed class Field(bool password, int delayMs) : IHostFocusedFieldInspector
    {
        public int DelayMs { get; set; } = delayMs;

        public FocusedFieldInspection Inspect(int expectedProcessId, DateTimeOffset observedAt)
        {
            Thread.Sleep(DelayMs);
            return password
                ? new() { Surface = DestinationSurface.SensitiveField, Sensitivity = DestinationSensitivity.Sensitive }
                : new();
        }
    }

    private sealed class Address(string address) : IHostBrowserAddressInspector
    {
        public BrowserAddressInspection Inspect(DestinationApplication application, long targetWindowHandle, int expectedProcessId, DateTimeOffset observedAt) =>
            WindowsHostBrowserAddressInspector.ClassifyCandidate(new()
            {
                IsKeyboardFocusable = true,
                HasWritableValuePattern = true,
                ReadValue = () => address,
            });
    }
}
