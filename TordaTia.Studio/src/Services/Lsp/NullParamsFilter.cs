using System.Buffers;
using System.IO.Pipelines;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>Removes <c>"params": null</c> from the notifications a language server sends.</summary>
/// <remarks>
/// <para>
/// LSP (and JSON-RPC 2.0 with it) says a message can leave <c>params</c> off — but it doesn't allow
/// writing <c>"params": null</c> in its place. OmniSharp writes it for the notifications that carry
/// no data, among them <c>textDocument/publishDiagnostics</c> when a file has no problems.
/// </para>
/// <para>
/// StreamJsonRpc reads that as a message whose <c>params</c> array is present but empty, decides
/// the message is an individual-style request, and fails it with "Individual parameter of non
/// -array type Object". The failure isn't caught per message — it tears out of the message pump and
/// closes the whole connection, so the editor and go-to-definition stop working until the server is
/// restarted.
/// </para>
/// <para>
/// This sits on the server's output stream, so it works whatever the client library does.
/// </para>
/// </remarks>
internal static class NullParamsFilter
{
    /// <summary>
    /// The blank line that ends an LSP header block. The next Content-Length bytes are the message
    /// content.
    /// </summary>
    private static readonly byte[] HeaderEnd = "\r\n\r\n"u8.ToArray();

    /// <summary>Returns a stream carrying the same LSP messages as <paramref name="fromServer"/>, minus any
    /// <c>"params": null</c>. It must be given to the client and nothing else reads the server's output.</summary>
    public static Stream Wrap(Stream fromServer)
    {
        Pipe pipe = new();
        // The pump task is never awaited. Its outcome reaches the client only through the writer's
        // completion.
        _ = Task.Run(() => PumpAsync(fromServer, pipe.Writer));
        return pipe.Reader.AsStream();
    }

    // Pump failures (the server exited, or sent something that isn't LSP) travel in the pipe exactly
    // as they did on the file handle: the client reports them the way it always has, and the server's
    // exit is what brings this back down.
    private static async Task PumpAsync(Stream fromServer, PipeWriter writer)
    {
        PipeReader reader = PipeReader.Create(fromServer);
        Exception? failure = null;
        try
        {
            while (true)
            {
                ReadResult read = await reader.ReadAsync().ConfigureAwait(false);
                ReadOnlySequence<byte> buffer = read.Buffer;
                // Each successful call moves buffer past the message it took, so this drains every
                // complete message the read delivered.
                while (TryReadMessage(ref buffer, out byte[] body))
                {
                    byte[] content = WithoutNullParams(body);
                    // The header is rebuilt because content can change length. Re-serializing also
                    // drops whitespace, so the new length isn't just the old one minus the params
                    // member. Only Content-Length is written; any other header lines from the
                    // server are not carried on.
                    await writer.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {content.Length}\r\n\r\n")).ConfigureAwait(false);
                    await writer.WriteAsync(content).ConfigureAwait(false);
                }

                // Consumed stops at the first unfinished message and examined is set to the end.
                // The next ReadAsync then waits for new bytes instead of handing back the same
                // partial frame.
                reader.AdvanceTo(buffer.Start, buffer.End);
                // Checked after advancing, so bytes still left at completion form an unfinished
                // message and are never forwarded.
                if (read.IsCompleted)
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException)
        {
            failure = ex;
        }

        await reader.CompleteAsync().ConfigureAwait(false);
        // With a failure, the client's next read throws it. Without one, the client sees a plain
        // end of stream.
        await writer.CompleteAsync(failure).ConfigureAwait(false);
    }

    /// <summary>Removes one complete message's content bytes from the front of <paramref name="buffer"/>.</summary>
    private static bool TryReadMessage(ref ReadOnlySequence<byte> buffer, out byte[] body)
    {
        body = Array.Empty<byte>();

        SequenceReader<byte> reader = new(buffer);
        if (!reader.TryReadTo(out ReadOnlySequence<byte> header, HeaderEnd))
        {
            return false;
        }

        int? length = null;
        foreach (string line in Encoding.ASCII.GetString(header).Split("\r\n"))
        {
            int colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                // If a header repeats Content-Length, the last one wins.
                length = int.Parse(line[(colon + 1)..].Trim(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // LSP frames always carry it; a message without one isn't LSP.
        if (length is not int size)
        {
            throw new InvalidDataException("A message from the server has no Content-Length header.");
        }

        // Remaining counts the bytes after the header terminator. If the body hasn't all arrived,
        // buffer is left as it was, and the header is parsed again on the next read.
        if (reader.Remaining < size)
        {
            return false;
        }

        body = buffer.Slice(reader.Position, size).ToArray();
        // GetPosition(size, reader.Position) is the first byte after the body, so buffer now
        // starts at the next message's header.
        buffer = buffer.Slice(buffer.GetPosition(size, reader.Position));
        return true;
    }

    /// <summary>The message's content bytes with <c>"params": null</c> taken out; unchanged when there isn't one.</summary>
    internal static byte[] WithoutNullParams(byte[] body)
    {
        if (!HasNullParams(body))
        {
            return body;
        }

        JsonObject message = JsonNode.Parse(body)!.AsObject();
        message.Remove("params");
        // The output is written compactly, so spacing and length differ from the input beyond the
        // removed member.
        return JsonSerializer.SerializeToUtf8Bytes(message);
    }

    /// <summary>True when the top-level object has a <c>params</c> member whose value is <c>null</c>.</summary>
    /// <remarks>Reading the tokens, not searching the text, so a <c>"params":null</c> inside a string does nothing.</remarks>
    private static bool HasNullParams(byte[] body)
    {
        try
        {
            // The whole body is one final block, so truncated or invalid JSON throws JsonException
            // rather than asking for more data.
            Utf8JsonReader reader = new(body);
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return false;
            }

            // Stops at the closing brace. Skip steps over nested objects and arrays whole, so only
            // top-level names reach this loop.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                // ValueTextEquals compares the unescaped name, so an escaped spelling of params
                // also matches.
                bool isParams = reader.ValueTextEquals("params"u8);
                reader.Read();
                if (isParams)
                {
                    // The first params member decides; a later duplicate is never looked at.
                    return reader.TokenType == JsonTokenType.Null;
                }

                reader.Skip();
            }
        }
        catch (JsonException)
        {
            // Not a message of ours to judge; pass the bytes on untouched.
        }

        return false;
    }
}
