using System.Formats.Asn1;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Nodes;
using System.Numerics;
using System.Net.Http.Headers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
namespace DaldeLio;

public sealed partial class CatalogStore
{

}
