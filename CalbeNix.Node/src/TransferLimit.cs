/*
 * Routes stream I/O through a NodeTransferControl one chunk at a time. NodeTransferSession.Wrap
 * returns a non-seekable stream. Each of its reads and writes calls control.ChunkAsync with the
 * session and the byte count wanted, then moves only the `planned` count that the controller
 * passes back. Writes loop until every byte has been handed over. Reads return after a single
 * chunk, so callers may get short reads. Synchronous calls block on the same asynchronous path
 * with no cancellation. NodeTransferHttpContent uses a session wrapper to send a fixed byte array
 * as an HTTP body.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeNix.Node;

public sealed class NodeTransferSession {
    private readonly NodeTransferControl control;
    internal long PlannedBytes;
    internal string Scope { get; }
    internal Action AssertCurrent { get; }
    /// <summary>
    /// Scope and AssertCurrent are exposed internally; the session object itself goes to ChunkAsync
    /// on every chunk.
    /// </summary>
    internal NodeTransferSession(NodeTransferControl control, string scope, Action assertCurrent) {
        this.control = control; Scope = scope; AssertCurrent = assertCurrent;
    }
    public Stream Wrap(Stream stream, bool leaveOpen = true) {
        ArgumentNullException.ThrowIfNull(stream);
        return new ControlledStream(control, this, stream, leaveOpen);
    }
    private sealed class ControlledStream : Stream {
        /// <summary>
        /// Caps a single span-based read or write step at the same 16,384 bytes that
        /// NodeTransferLedger.Reserve accepts per call.
        /// </summary>
        private const int MaximumChunkBytes = 16384;
        private readonly NodeTransferControl control;
        private readonly NodeTransferSession session;
        private readonly Stream inner;
        private readonly bool leaveOpen;
        /// <summary>
        /// Kept as an int so Interlocked.Exchange can flip it from 0 to 1 exactly once across
        /// Dispose and DisposeAsync.
        /// </summary>
        private int disposed;
        public ControlledStream(NodeTransferControl control, NodeTransferSession session, Stream inner, bool leaveOpen) {
            this.control = control; this.session = session; this.inner = inner; this.leaveOpen = leaveOpen;
        }
        /// <summary>
        /// Every I/O and flush entry point calls this first, so the stream throws
        /// ObjectDisposedException once it is disposed; CanRead and CanWrite also report false from
        /// then on.
        /// </summary>
        private void Ready() => ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        public override bool CanRead => Volatile.Read(ref disposed) == 0 && inner.CanRead;
        public override bool CanWrite => Volatile.Read(ref disposed) == 0 && inner.CanWrite;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { Ready(); inner.Flush(); }
        public override Task FlushAsync(CancellationToken cancellationToken) { Ready(); return inner.FlushAsync(cancellationToken); }
        public override int Read(byte[] buffer, int offset, int count) {
            Stream.ValidateBufferArguments(buffer, offset, count);
            Ready();
            if (count == 0) return 0;
            // Reads only the planned byte count into the caller's buffer and returns whatever the
            // inner stream actually delivered, which may be fewer bytes than planned.
            return control.ChunkAsync(session, count, (planned, _) => ValueTask.FromResult(inner.Read(buffer, offset, planned)), CancellationToken.None).AsTask().GetAwaiter().GetResult();
        }
        public override int Read(Span<byte> buffer) {
            Ready();
            if (buffer.Length == 0) return 0;
            var pool = System.Buffers.ArrayPool<byte>.Shared;
            // Asks for at most one chunk. A 100,000-byte span reads up to 16,384 bytes, and the
            // caller must loop for the rest.
            byte[] rented = pool.Rent(Math.Min(buffer.Length, MaximumChunkBytes));
            try {
                int read = Read(rented, 0, Math.Min(buffer.Length, MaximumChunkBytes));
                // Copies only the bytes actually read; the rented array is cleared when it is
                // returned, so earlier data does not stay in the shared pool.
                rented.AsSpan(0, read).CopyTo(buffer);
                return read;
            } finally { pool.Return(rented, true); }
        }
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) {
            Ready(); cancellationToken.ThrowIfCancellationRequested();
            if (buffer.Length == 0) return ValueTask.FromResult(0);
            // Slices the caller's memory down to the planned count, so the inner read never fills
            // more than the controller allowed.
            return control.ChunkAsync(session, buffer.Length, async (planned, ct) => await inner.ReadAsync(buffer.Slice(0, planned), ct).ConfigureAwait(false), cancellationToken);
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            Stream.ValidateBufferArguments(buffer, offset, count);
            return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }
        public override void Write(byte[] buffer, int offset, int count) {
            Stream.ValidateBufferArguments(buffer, offset, count);
            Ready();
            int sent = 0;
            while (sent < count) {
                // The callback reads `sent` when it runs, so each pass writes from the first
                // unsent byte. Progress comes from the returned count: a 40,000-byte write whose
                // chunks are planned at 16,384 takes three passes (16,384, 16,384, 7,232).
                int written = control.ChunkAsync(session, count - sent, (planned, _) => { inner.Write(buffer, offset + sent, planned); return ValueTask.FromResult(planned); }, CancellationToken.None).AsTask().GetAwaiter().GetResult();
                sent += written;
            }
        }
        public override void Write(ReadOnlySpan<byte> buffer) {
            Ready();
            if (buffer.Length == 0) return;
            var pool = System.Buffers.ArrayPool<byte>.Shared;
            byte[] rented = pool.Rent(Math.Min(buffer.Length, MaximumChunkBytes));
            try {
                while (!buffer.IsEmpty) {
                    // Splits the span into pieces of at most 16,384 bytes; each piece goes through
                    // the array overload, which may split it further.
                    int count = Math.Min(buffer.Length, MaximumChunkBytes);
                    buffer[..count].CopyTo(rented);
                    Write(rented, 0, count);
                    buffer = buffer[count..];
                }
            } finally { pool.Return(rented, true); }
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) {
            Ready(); cancellationToken.ThrowIfCancellationRequested();
            while (!buffer.IsEmpty) {
                // Holds the remaining data in a per-iteration local, so the callback slices what
                // was left at that moment and not the parameter the loop reassigns afterward.
                var chunk = buffer;
                int written = await control.ChunkAsync(session, chunk.Length, async (planned, ct) => { await inner.WriteAsync(chunk.Slice(0, planned), ct).ConfigureAwait(false); return planned; }, cancellationToken).ConfigureAwait(false);
                buffer = buffer.Slice(written);
            }
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
            Stream.ValidateBufferArguments(buffer, offset, count);
            return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }
        /// <summary>
        /// Disposes the inner stream only on the first dispose and only when leaveOpen is false;
        /// later calls just mark the wrapper again.
        /// </summary>
        protected override void Dispose(bool disposing) { if (Interlocked.Exchange(ref disposed, 1) == 0 && disposing && !leaveOpen) inner.Dispose(); base.Dispose(disposing); }
        public override async ValueTask DisposeAsync() { if (Interlocked.Exchange(ref disposed, 1) == 0 && !leaveOpen) await inner.DisposeAsync().ConfigureAwait(false); GC.SuppressFinalize(this); }
    }
}

/// <summary>HTTP content wrapper that applies the active owner limiter to the exact outbound bytes.</summary>
internal sealed class NodeTransferHttpContent : HttpContent {
    private readonly byte[] body;
    private readonly NodeTransferSession transfer;
    public NodeTransferHttpContent(byte[] body, NodeTransferSession transfer) { this.body = body; this.transfer = transfer; }
    /// <summary>
    /// Reports the exact array length, so the request can carry a known content length instead of
    /// being sent in chunks.
    /// </summary>
    protected override bool TryComputeLength(out long length) { length = body.Length; return true; }
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => SerializeToStreamAsync(stream, context, CancellationToken.None);
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken) {
        // Wrap keeps the transport stream open by default, so disposing this wrapper leaves
        // closing that stream to the HTTP stack.
        using var output = transfer.Wrap(stream);
        await output.WriteAsync(body, cancellationToken);
    }
}
