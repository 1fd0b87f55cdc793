/*
 * Runs a host process that answers destination-inspection requests over a stream pair: the console
 * streams when "--developer-stdio" is given, otherwise a named-pipe client. In pipe mode, Main
 * connects, sends a hello carrying the nonce, and then hands the pipe to RunAsync. RunAsync reads
 * one request at a time, races each inspection on the worker against that request's deadline, and
 * writes one reply that records the elapsed time. The process return code reports how it ended: 0
 * for a null request, 2 for missing options, 3 for malformed input, 4 after a timed-out reply, and
 * 5 for cancellation or I/O failure in pipe mode.
 */
namespace Lorsabex.DestinationHost;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Destinations;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var worker = new MtaInspectionWorker();
        var inspector = new HostInspectionService(
            new WindowsHostForegroundTargetProvider(),
            new WindowsHostFocusedFieldInspector(),
            new WindowsHostBrowserAddressInspector());

        // Developer mode needs neither a pipe name nor a nonce and sends no hello.
        if (Array.Exists(args, argument => string.Equals(argument, "--developer-stdio", StringComparison.Ordinal)))
        {
            await using var standardInput = Console.OpenStandardInput();
            await using var standardOutput = Console.OpenStandardOutput();
            return await RunAsync(standardInput, standardOutput, worker, inspector).ConfigureAwait(false);
        }

        var pipeName = ReadOption(args, "--pipe");
        var nonce = ReadOption(args, "--nonce");
        // ReadOption yields null when a flag is absent or is the last argument, so both cases
        // return 2.
        if (string.IsNullOrWhiteSpace(pipeName) || string.IsNullOrWhiteSpace(nonce)) return 2;
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The ten-second limit covers only connecting and writing the hello; the request loop
            // runs with no cancellation.
            using var connectCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await pipe.ConnectAsync(connectCancellation.Token).ConfigureAwait(false);
            await DestinationHostProtocolChannel.WriteHelloAsync(pipe, new DestinationHostHello { InstanceNonce = nonce }, connectCancellation.Token).ConfigureAwait(false);
            // IOException or cancellation raised inside the loop is also caught below and returns
            // 5.
            return await RunAsync(pipe, pipe, worker, inspector).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return 5;
        }
        catch (IOException)
        {
            return 5;
        }
    }

    internal static async Task<int> RunAsync(
        Stream input,
        Stream output,
        MtaInspectionWorker worker,
        HostInspectionService inspector)
    {
        // Requests are handled strictly in turn: the next read starts only after the previous
        // reply has been written.
        while (true)
        {
            DestinationHostInspectionRequest? request;
            try
            {
                request = await DestinationHostProtocolChannel
                    .ReadRequestAsync(input, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                return 3;
            }
            catch (JsonException)
            {
                return 3;
            }
            // A null request ends the loop normally with exit code 0.
            if (request is null)
            {
                return 0;
            }
            var reply = await InspectWithDeadlineAsync(worker, inspector, request).ConfigureAwait(false);
            await DestinationHostProtocolChannel
                .WriteReplyAsync(output, reply, CancellationToken.None)
                .ConfigureAwait(false);
            // The timed-out inspection task is never cancelled and may still be running on the
            // worker, and the host exits instead of reading another request.
            if (reply.Status == DestinationHostReplyStatus.TimedOut)
            {
                return 4;
            }
        }
    }

    private static async Task<DestinationHostInspectionReply> InspectWithDeadlineAsync(
        MtaInspectionWorker worker,
        HostInspectionService inspector,
        DestinationHostInspectionRequest request)
    {
        var stopwatch = Stopwatch.StartNew();
        // Rejected requests never reach the worker, but their RequestId is still echoed back.
        if (!DestinationHostProtocol.IsValidRequest(request))
        {
            return WithDuration(new DestinationHostInspectionReply
            {
                RequestId = request.RequestId,
                Status = DestinationHostReplyStatus.ProtocolRejected,
                Reason = DestinationDetectionReason.NotAttempted
            }, stopwatch);
        }
        Task<DestinationHostInspectionReply> operation;
        try
        {
            // Only an InvalidOperationException thrown synchronously while queuing the work is
            // caught here; faults inside the inspection surface later when the task is awaited.
            operation = worker.ExecuteAsync(() => inspector.Inspect(request, DateTimeOffset.UtcNow));
        }
        catch (InvalidOperationException)
        {
            return WithDuration(Unavailable(request.RequestId), stopwatch);
        }
        // This delay is not cancelled when the inspection wins the race.
        var deadline = Task.Delay(TimeSpan.FromMilliseconds(request.DeadlineMilliseconds));
        // On timeout, the reported duration is capped at the deadline; for example, a 500 ms
        // deadline with 503 ms elapsed reports 500.
        if (await Task.WhenAny(operation, deadline).ConfigureAwait(false) != operation)
        {
            return WithDuration(new DestinationHostInspectionReply
            {
                RequestId = request.RequestId,
                Status = DestinationHostReplyStatus.TimedOut,
                Reason = DestinationDetectionReason.TimedOut
            }, stopwatch, request.DeadlineMilliseconds);
        }
        try
        {
            var reply = await operation.ConfigureAwait(false);
            // The inspection can win the race yet still finish past the deadline, because the
            // delay may fire late, so the stopwatch is checked again.
            if (stopwatch.ElapsedMilliseconds > request.DeadlineMilliseconds)
            {
                return WithDuration(new DestinationHostInspectionReply
                {
                    RequestId = request.RequestId,
                    Status = DestinationHostReplyStatus.TimedOut,
                    Reason = DestinationDetectionReason.TimedOut
                }, stopwatch, request.DeadlineMilliseconds);
            }
            return WithDuration(reply, stopwatch);
        }
        catch (Exception)
        {
            return WithDuration(Unavailable(request.RequestId), stopwatch);
        }
    }

    private static DestinationHostInspectionReply WithDuration(
        DestinationHostInspectionReply reply,
        Stopwatch stopwatch,
        int? upperBoundMilliseconds = null)
    {
        stopwatch.Stop();
        // Clamping keeps the later int cast from overflowing; the optional upper bound is passed
        // only for timed-out replies.
        var elapsed = Math.Clamp(stopwatch.ElapsedMilliseconds, 0L, int.MaxValue);
        var bounded = upperBoundMilliseconds.HasValue
            ? Math.Min(elapsed, upperBoundMilliseconds.Value)
            : elapsed;
        // The with-expression yields a copy of the reply that differs only in its duration.
        return reply with { InspectionDurationMilliseconds = (int)bounded };
    }

    private static DestinationHostInspectionReply Unavailable(string requestId) =>
        new()
        {
            RequestId = requestId,
            Status = DestinationHostReplyStatus.Unavailable,
            Reason = DestinationDetectionReason.NotAttempted
        };

    private static string? ReadOption(string[] args, string name)
    {
        // The loop stops one short of the end so that a value always follows the flag; the first
        // match wins. For example, {"--pipe"} alone yields null.
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.Ordinal))
            {
                return args[index + 1];
            }
        }
        return null;
    }

}

internal interface IHostForegroundTargetProvider
{
    HostForegroundTarget GetCurrent();
}

internal interface IHostFocusedFieldInspector
{
    FocusedFieldInspection Inspect(int expectedProcessId, DateTimeOffset observedAt);
}

internal interface IHostBrowserAddressInspector
{
    BrowserAddressInspection Inspect(
        DestinationApplication application,
        long targetWindowHandle,
        int expectedProcessId,
        DateTimeOffset observedAt);
}
