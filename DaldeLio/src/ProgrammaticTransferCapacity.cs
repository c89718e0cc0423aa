/*
 * Guards transfer sizes and disk space. Sum adds non-negative sizes with an overflow check.
 * RequireStorage compares a requirement with the free space on the drive that holds a path, writes
 * a JSON line to standard error on a shortfall and then throws. RequireReceive checks the expanded
 * and archive sizes against the caller's budgets, then asks for storage equal to the expanded size
 * plus 2097152 bytes. InputFile admits a batch file by name, hash and size, and LimitWrite wraps a
 * stream so that sizing or writing past a byte ceiling fails.
 */
using System.IO.Compression;

namespace DaldeLio;

public static class ProgrammaticTransferCapacity {
    public static long Sum(IEnumerable<long> values) {
        long total = 0;
        foreach (long value in values) {
            // The check runs before the addition, so total never wraps. With total 9 and value
            // long.MaxValue - 5, the limit is long.MaxValue - value = 5, and 9 <= 5 fails.
            // Negative values fail too.
            ProgrammaticBatchContract.Need(value >= 0 && total <= long.MaxValue - value, "transfer_size_overflow");
            total += value;
        }
        return total;
    }

    public static long Available(string path) {
        // Free space is read from the root of the full path, so a relative path is first resolved
        // against the current directory.
        string root = Path.GetPathRoot(Path.GetFullPath(path))!;
        return new DriveInfo(root).AvailableFreeSpace;
    }

    public static void RequireStorage(string path, long required) {
        ProgrammaticBatchContract.Need(required >= 0, "transfer_size_overflow");
        long available = Available(path);
        // An exact match is enough; only a real shortfall is reported and thrown.
        if (required <= available) return;
        Console.Error.WriteLine(Json.String(new { state = "transfer_capacity_required", required, available, code = 0 }));
        throw new ProgrammaticPolicyException("transfer_capacity_required");
    }

    public static void RequireReceive(
        string output, long expanded, long archive,
        long maximumExpanded = long.MaxValue, long maximumArchive = long.MaxValue) {
        ProgrammaticBatchContract.Need(expanded >= 0 && archive >= 0
            && maximumExpanded >= 0 && maximumArchive >= 0, "transfer_capacity_budget");
        ProgrammaticBatchContract.Need(expanded <= maximumExpanded
            && archive <= maximumArchive, "transfer_receive_budget");
        // Sum turns an expanded size near long.MaxValue into an overflow failure instead of a
        // wrapped requirement. The archive size is checked only against its budget, never against
        // disk.
        RequireStorage(output, Sum([expanded, 2097152L]));
    }

    /// <summary>
    /// The discard arm rejects any other name. baseline.sqlite has no upper bound beyond being
    /// non-empty, while the other three names are capped at 64 KiB, 1 MiB and 16 MiB.
    /// </summary>
    public static bool InputFile(ProgrammaticBatchFile file) =>
        file.Bytes > 0 && ServerLandingTrialContract.Sha(file.Sha256) && file.Path switch {
            "config.json" => file.Bytes <= 65536,
            "seeds.json" => file.Bytes <= 1048576,
            "baseline-map.json" => file.Bytes <= 16777216,
            "baseline.sqlite" => true,
            _ => false };

    public static Stream LimitWrite(Stream target, long maximumBytes) {
        ProgrammaticBatchContract.Need(maximumBytes >= 0, "transfer_capacity_budget");
        return new WriteLimit(target, maximumBytes);
    }

    /// <summary>
    /// Reads, seeks, flushes and length pass straight to the inner stream; only SetLength and the
    /// two Write overloads are checked.
    /// </summary>
    internal sealed class WriteLimit : Stream {
        private readonly Stream inner;
        private readonly long maximum;

        public WriteLimit(Stream inner, long maximum) {
            this.inner = inner;
            this.maximum = maximum;
        }
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position {
            get => inner.Position;
            set => inner.Position = value;
        }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) {
            // A length is allowed from 0 up to and including the maximum.
            ProgrammaticBatchContract.Need(value >= 0 && value <= maximum, "transfer_capacity_required");
            inner.SetLength(value);
        }
        public override void Write(byte[] buffer, int offset, int count) {
            // The limit applies to the absolute stream position, not to bytes written through this
            // wrapper. With maximum 100 and position 90, a 10-byte write passes and an 11-byte
            // write fails.
            ProgrammaticBatchContract.Need(inner.Position <= maximum - count, "transfer_capacity_required");
            inner.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer) {
            ProgrammaticBatchContract.Need(inner.Position <= maximum - buffer.Length, "transfer_capacity_required");
            inner.Write(buffer);
        }
    }
}
