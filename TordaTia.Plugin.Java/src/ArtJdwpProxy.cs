using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Sits between a debugger and ART's JDWP port. Local variables that ART reports
/// in slot 0 are shown to the debugger in <see cref="Slot0"/> instead. Frame
/// requests for that slot are mapped back to slot 0 on the way to the app.
/// </summary>
internal sealed class ArtJdwpProxy : IAsyncDisposable
{
    /// <summary>The slot reported to the debugger in place of slot 0.</summary>
    internal const int Slot0 = 0x10000;

    /// <summary>
    /// The length (4), id (4) and flags (1) fields, followed by either command set and command or a
    /// 2-byte error code.
    /// </summary>
    private const int HeaderSize = 11;
    private const byte ReplyFlag = 0x80;

    private readonly TcpListener _listener;
    private readonly int _target;
    private readonly Task _accepting;
    private readonly CancellationTokenSource _stop = new();

    private ArtJdwpProxy(TcpListener listener, int target)
    {
        _listener = listener;
        _target = target;
        _accepting = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static ArtJdwpProxy Start(int target)
    {
        // Port 0 lets the OS choose a free loopback port, which Port reads back.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new ArtJdwpProxy(listener, target);
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Each session runs on its own. The loop goes back to accepting without waiting
                // for it.
                _ = RelayAsync(client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException
            or SocketException
            or ObjectDisposedException)
        {
            // Cancellation is the normal stop path. ObjectDisposedException is also
            // expected: DisposeAsync cancels and stops the listener before awaiting the loop.
        }
    }

    private static readonly byte[] Handshake = "JDWP-Handshake"u8.ToArray();

    private async Task RelayAsync(TcpClient debugger)
    {
        using var owner = debugger;
        using var app = new TcpClient();
        try
        {
            await app.ConnectAsync(IPAddress.Loopback, _target, _stop.Token);

            var toApp = app.GetStream();
            var toDebugger = debugger.GetStream();

            // The debugger sends the 14-byte handshake first and the app echoes it. Reading from
            // the app first would wait forever.
            await CopyAsync(toDebugger, toApp, Handshake.Length);
            await CopyAsync(toApp, toDebugger, Handshake.Length);

            // One rewriter per session, because packet ids and ID sizes belong to a single
            // connection.
            var rewriter = new Rewriter();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            Task half = PumpAsync(toDebugger, toApp, rewriter.FromDebugger, ended.Token);
            Task other = PumpAsync(toApp, toDebugger, rewriter.FromApp, ended.Token);
            await Task.WhenAny(half, other);   // either side closing ends the session
            // Stops the pump that is still reading, so both halves end together.
            ended.Cancel();
            // `using var owner`/`app` dispose on every exit; the other half is not awaited.
        }
        catch (Exception ex) when (ex is IOException
            or SocketException
            or OperationCanceledException
            or ObjectDisposedException)
        {
            // Cancellation is normal when the session ends; the rest are stream/socket
            // loss — all of them leave nothing to relay, so the session simply ends.
        }
    }

    /// <summary>Forwards an exact number of bytes.</summary>
    private static async Task CopyAsync(Stream from, Stream to, int count)
    {
        var buffer = new byte[count];
        await from.ReadExactlyAsync(buffer);
        await to.WriteAsync(buffer);
    }

    private static async Task PumpAsync(Stream from, Stream to, Action<byte[]> rewrite, CancellationToken cancellationToken)
    {
        try
        {
            var header = new byte[HeaderSize];
            while (true)
            {
                await from.ReadExactlyAsync(header, cancellationToken);
                // The length counts the header too, so 11 is an empty packet.
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                if (length < HeaderSize)
                    // A packet cannot be shorter than its own header.
                    throw new IOException($"A JDWP packet of {length} bytes.");

                var packet = new byte[length];
                // The header is copied in so the rewriter sees offsets from the start of the
                // packet.
                header.CopyTo(packet, 0);
                await from.ReadExactlyAsync(packet.AsMemory(HeaderSize), cancellationToken);

                // A parse failure can come after earlier slots were rewritten. Those stay
                // rewritten in the packet that is forwarded.
                try { rewrite(packet); }
                catch (Exception ex) when (ex is IOException
                    or ArgumentOutOfRangeException
                    or IndexOutOfRangeException)
                {
                    // A packet the rewriter cannot parse is forwarded all the same.
                }
                await to.WriteAsync(packet, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException
            or SocketException
            or OperationCanceledException
            or ObjectDisposedException)
        {
            // The other half of the session already ended — nothing here to relay for.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is awaited before the token source is disposed, because the loop still reads
        // its token.
        _stop.Cancel();
        _listener.Stop();
        await _accepting;
        _stop.Dispose();
    }

    internal sealed class Rewriter
    {
        /// <summary>What the app's next reply is expected to answer.</summary>
        private enum Pending { IdSizes, VariableTable, VariableTableWithGeneric }

        // Requests awaiting a reply, by packet id, and the ID widths from the IDSizes reply.
        private readonly Dictionary<int, Pending> _pending = [];
        /// <summary>
        /// FromDebugger and FromApp run on the two pumps at once and share the pending table and
        /// the ID widths.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Used until an IDSizes reply arrives, so frame requests sent before then are parsed with
        /// 8-byte IDs.
        /// </summary>
        private int _objectIdSize = 8;
        private int _frameIdSize = 8;

        /// <summary>Notes the requests whose replies are rewritten and maps frame slots back for the app.</summary>
        public void FromDebugger(byte[] packet)
        {
            // Offset 8 is the flags byte. Requests and replies share the 11-byte header and differ
            // only in 0x80 there.
            if ((packet[8] & ReplyFlag) != 0)
                return;                      // a reply from the debugger, nothing to map

            int id = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(4));
            // A request carries its id at offset 4, its command set at 9 and its command at 10.
            byte set = packet[9], command = packet[10];

            if (set == 1 && command == 7)           // VirtualMachine.IDSizes
                Expect(id, Pending.IdSizes);
            else if (set == 6 && command == 2)      // Method.VariableTable
                Expect(id, Pending.VariableTable);
            else if (set == 6 && command == 5)      // Method.VariableTableWithGeneric
                Expect(id, Pending.VariableTableWithGeneric);
            else if (set == 16 && command == 1)     // StackFrame.GetValues
                FrameSlots(packet, remap: false);
            else if (set == 16 && command == 2)     // StackFrame.SetValues
                FrameSlots(packet, remap: true);
        }

        /// <summary>Records the ID sizes and moves slot 0 to <see cref="Slot0"/> in variable tables.</summary>
        public void FromApp(byte[] packet)
        {
            if ((packet[8] & ReplyFlag) == 0)
                return;                      // an app-initiated event, nothing to map

            int id = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(4));
            Pending kind;
            lock (_lock)
            {
                // Removing the id makes each reply match its request once. A reply to an id not
                // asked for here passes through unchanged.
                if (!_pending.Remove(id, out kind))
                    return;                  // not a reply to one of our asks
            }
            // In a reply the two bytes after the flags are the error code, not a command set and
            // command.
            if (BinaryPrimitives.ReadInt16BigEndian(packet.AsSpan(9)) != 0)
                return;                      // an error reply, and no table in it

            var reader = new Reader(packet, HeaderSize);
            switch (kind)
            {
                case Pending.IdSizes:
                    // The IDSizes reply holds five ints in order: field, method, object, reference
                    // type, frame. Only the object and frame widths are kept.
                    reader.Int(); reader.Int();
                    int objectIdSize = reader.Int();
                    reader.Int();
                    int frameIdSize = reader.Int();
                    lock (_lock)
                    {
                        _objectIdSize = objectIdSize;
                        _frameIdSize = frameIdSize;
                    }
                    break;

                case Pending.VariableTable:
                case Pending.VariableTableWithGeneric:
                    // A variable table reply is argCnt, a slot count, then per entry a long code
                    // index, name, signature, optional generic signature, length and slot.
                    reader.Int();                              // argCnt
                    int count = reader.Int();
                    for (int i = 0; i < count; i++)
                    {
                        reader.Skip(8);                        // codeIndex
                        reader.String();                       // name
                        reader.String();                       // signature
                        if (kind == Pending.VariableTableWithGeneric)
                            reader.String();                   // genericSignature
                        reader.Int();                          // length
                        // Position - 4 is the slot just read. It is overwritten in place with a
                        // value of the same width, so the packet length never changes.
                        if (reader.Int() == 0)                 // the entry's own slot
                            reader.Write(reader.Position - 4, Slot0);
                    }
                    break;
            }
        }

        private void Expect(int id, Pending kind)
        {
            lock (_lock)
            {
                _pending[id] = kind;
            }
        }

        /// <summary>
        /// Maps <see cref="Slot0"/> back to slot 0 in a frame request. Both requests
        /// name the thread and the frame, then a count of slots: GetValues follows each
        /// slot with a signature byte, <c>SetValues</c> with a tagged value.
        /// </summary>
        private void FrameSlots(byte[] packet, bool remap)
        {
            int objectIdSize, frameIdSize;
            lock (_lock)
            {
                objectIdSize = _objectIdSize;
                frameIdSize = _frameIdSize;
            }

            var reader = new Reader(packet, HeaderSize);
            // GetValues and SetValues both start with a thread object ID and a frame ID. Their
            // widths come from the last IDSizes reply, or 8 bytes before one arrives.
            reader.Skip(objectIdSize);                 // the thread
            reader.Skip(frameIdSize);                  // the frame
            int count = reader.Int();

            for (int i = 0; i < count; i++)
            {
                // Only the debugger-side slot is mapped back. The packet keeps its size, so the
                // header length stays valid.
                if (reader.Int() == Slot0)
                    reader.Write(reader.Position - 4, 0);

                if (remap)
                    reader.Skip(ValueSize(reader.Byte(), objectIdSize));
                else
                    reader.Skip(1);
            }
        }

        /// <summary>
        /// JDWP's <c>untagged-value</c> is sized by its tag, never by a length; object
        /// tags take the width from the IDSizes reply.
        /// </summary>
        private static int ValueSize(byte tag, int objectIdSize) => (char)tag switch
        {
            'B' or 'Z' => 1,
            'C' or 'S' => 2,
            'F' or 'I' => 4,
            'D' or 'J' => 8,
            'V' => 0,
            'L' or '[' or 'c' or 'g' or 'l' or 's' or 't' => objectIdSize,
            _ => throw new IOException($"A JDWP value tagged '{(char)tag}'."),
        };
    }

    /// <summary>
    /// Being a struct, a copy carries its own Position. Each parse keeps one local reader.
    /// </summary>
    private struct Reader(byte[] packet, int position)
    {
        public int Position { readonly get; private set; } = position;

        public int Int()
        {
            // Reading past the end throws ArgumentOutOfRangeException, and PumpAsync forwards the
            // packet unchanged.
            int value = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(Position, 4));
            Position += 4;
            return value;
        }

        /// <summary>
        /// Past the end this throws IndexOutOfRangeException, which PumpAsync also catches.
        /// </summary>
        public byte Byte() => packet[Position++];

        /// <summary>
        /// A JDWP string is a 4-byte length followed by that many bytes.
        /// </summary>
        public void String() => Skip(Int());

        public void Skip(int count)
        {
            // A negative count comes from a corrupted length field.
            if (count < 0 || Position + count > packet.Length)
                throw new IOException("A JDWP packet shorter than its contents.");
            Position += count;
        }

        /// <summary>
        /// Readonly, since it writes through the array and leaves Position alone.
        /// </summary>
        public readonly void Write(int at, int value) =>
            BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(at, 4), value);
    }
}
