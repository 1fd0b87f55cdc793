/*
 * Exchanges typed JSON messages over a stream as length-prefixed frames: a four-byte little-endian
 * length, then that many UTF-8 JSON bytes, limited to 1 through 65536. The hello, inspection
 * request and inspection reply each have a read and a write method that serialize with
 * source-generated JSON metadata and share the private framing helpers below. A read returns null
 * only when the stream ends cleanly before a frame starts. A stream that ends partway through a
 * frame throws instead.
 */
using System.Buffers.Binary;

namespace Lorsabex.Core.Destinations;

public static class DestinationHostProtocolChannel
{
    public static async Task<DestinationHostInspectionRequest?> ReadRequestAsync(
        Stream input,
        CancellationToken cancellationToken)
    {
        // A null frame means the peer closed the stream between frames, so the caller gets null
        // instead of an exception.
        var frame = await ReadFrameAsync(input, cancellationToken).ConfigureAwait(false);
        return frame is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<DestinationHostInspectionRequest>(
                frame,
                DestinationHostJsonContext.Default.DestinationHostInspectionRequest);
    }

    public static Task WriteReplyAsync(
        Stream output,
        DestinationHostInspectionReply reply,
        CancellationToken cancellationToken)
        => WriteFrameAsync(
            output,
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                reply,
                DestinationHostJsonContext.Default.DestinationHostInspectionReply),
            cancellationToken);

    public static async Task<DestinationHostHello?> ReadHelloAsync(
        Stream input,
        CancellationToken cancellationToken)
    {
        var frame = await ReadFrameAsync(input, cancellationToken).ConfigureAwait(false);
        return frame is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<DestinationHostHello>(
                frame,
                DestinationHostJsonContext.Default.DestinationHostHello);
    }

    public static Task WriteHelloAsync(
        Stream output,
        DestinationHostHello hello,
        CancellationToken cancellationToken)
        => WriteFrameAsync(
            output,
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                hello,
                DestinationHostJsonContext.Default.DestinationHostHello),
            cancellationToken);

    public static Task WriteRequestAsync(
        Stream output,
        DestinationHostInspectionRequest request,
        CancellationToken cancellationToken)
        => WriteFrameAsync(
            output,
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                request,
                DestinationHostJsonContext.Default.DestinationHostInspectionRequest),
            cancellationToken);

    public static async Task<DestinationHostInspectionReply?> ReadReplyAsync(
        Stream input,
        CancellationToken cancellationToken)
    {
        var frame = await ReadFrameAsync(input, cancellationToken).ConfigureAwait(false);
        return frame is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<DestinationHostInspectionReply>(
                frame,
                DestinationHostJsonContext.Default.DestinationHostInspectionReply);
    }

    private static async Task<byte[]?> ReadFrameAsync(Stream input, CancellationToken cancellationToken)
    {
        var lengthBytes = new byte[sizeof(int)];
        // A false result means no prefix byte arrived at all, which is the only end-of-stream case
        // treated as normal.
        if (!await ReadExactlyOrEndAsync(input, lengthBytes, cancellationToken).ConfigureAwait(false))
            return null;

        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // The bound is checked before allocating, so a corrupt prefix such as 70000 or -1 throws
        // instead of allocating a large or invalid buffer. A zero length is also rejected.
        if (length <= 0 || length > 65536)
            throw new InvalidDataException("Destination-host frame length is invalid.");

        var payload = new byte[length];
        // Unlike the prefix read, a payload cut short throws EndOfStreamException, because a
        // started frame must complete.
        await input.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    private static async Task WriteFrameAsync(
        Stream output,
        byte[] payload,
        CancellationToken cancellationToken)
    {
        // This uses the same 1 to 65536 range as the reader, so any frame written here can be read
        // back by ReadFrameAsync.
        if (payload.Length <= 0 || payload.Length > 65536)
            throw new InvalidDataException("Destination-host frame length is invalid.");

        var lengthBytes = new byte[sizeof(int)];
        // For example, a 300-byte payload gets the prefix bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payload.Length);
        await output.WriteAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing after every frame pushes the whole message to the peer, which may be blocked
        // waiting for it.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> ReadExactlyOrEndAsync(
        Stream input,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        var read = 0;
        // The loop is needed because ReadAsync may return fewer bytes than requested, such as a
        // prefix split across two reads.
        while (read < buffer.Length)
        {
            var current = await input.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (current == 0)
            {
                // Zero bytes read before any prefix byte is a clean end. Stopping after one to
                // three bytes means the frame was truncated.
                if (read == 0)
                    return false;
                throw new EndOfStreamException("Destination-host frame ended before its length prefix completed.");
            }

            read += current;
        }

        return true;
    }
}
