/*
 * Declares one immutable positional record that carries an archive manifest's values together.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace DaldeLio;
/// <summary>
/// Two instances are equal when all six members compare equal, using File's own equality.
/// </summary>
public sealed record ProgrammaticArchiveManifest(string SchemaVersion,string RunId,string DeliveryManifestSha256,ProgrammaticDeliveryFile File,int Entries,long ExpandedBytes);
