/*
 * Captures storage settings: journal mode, synchronous level, foreign keys, busy timeout, cache
 * mode.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record NodeStorageSummary(string JournalMode, long Synchronous, bool ForeignKeys, long BusyTimeoutMs, string CacheMode);
