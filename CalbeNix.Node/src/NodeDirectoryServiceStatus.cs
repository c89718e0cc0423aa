/*
 * Reports a directory service's record revision, sequence, withdrawn flag and last state as an
 * immutable record.
 */
using Microsoft.Data.Sqlite;
using CalbeNix.Shared;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalbeNix.Node;

public sealed record NodeDirectoryServiceStatus(
    string ServiceId, long RecordRevision, long Sequence, bool Withdrawn, string LastState);
