/*
 * Integration tests that start the reference tool as a separate process over a fresh temporary
 * data root and drive it over HTTP on a fixed loopback port and through its interactive
 * media-manage mode on standard input. The nested ReferenceTool helper creates the root,
 * credential file and two generated PNG pictures, launches the process and polls health until it
 * answers; each test disposes it, which kills the process and deletes the root. Two tests call the
 * table and file helpers directly with no process. Png builds small valid images so the media
 * paths have real files to hash and serve.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalbeNix.Fixture;
using PelnoRo.Reference;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Putting every test of this class in one collection with parallelization disabled stops them from
/// running alongside other collections while holding the shared port.
/// </summary>
[CollectionDefinition("ReferenceTool", DisableParallelization = true)]
public class ReferenceToolCollection { }

/// <summary>
/// Runs the built PelnoRo.ReferenceTool as a child process. The tool allows only its fixed test
/// port 18175 (with DOTNET_ENVIRONMENT=Test), so these tests run one after another.
/// </summary>
[Collection("ReferenceTool")]
public class ReferenceToolTests
{
    /// <summary>
    /// The same value is passed to the tool as its listen port, used for the client base address
    /// and written into the localhost Host header test.
    /// </summary>
    private const int Port = 18175;

    [Fact]
    public async Task Health_answers_from_the_tool_start()
    {
        await using var tool = await ReferenceTool.StartAsync();
        using var response = await tool.Http.GetAsync("/reference/v1/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The health body must report no external listener.
        Assert.False(body.RootElement.GetProperty("externalListener").GetBoolean());
    }

    [Fact]
    public async Task Transform_turns_a_table_into_csv_and_get_recovers_the_attempt()
    {
        await using var tool = await ReferenceTool.StartAsync();
        // The second row lists its keys in the other order; output columns follow the requested
        // column list, not each row's key order.
        var input = """[{"city":"Paris","n":"1"},{"n":"2","city":"Rome"}]""";
        var (status, body, digest) = await tool.PostAsync("transform", "a-1", input, ["city", "n"]);
        Assert.Equal(HttpStatusCode.OK, status);
        // Every field and header is quoted and each line ends in CRLF, so two rows give three
        // lines.
        Assert.Equal("\"city\",\"n\"\r\n\"Paris\",\"1\"\r\n\"Rome\",\"2\"\r\n", Csv(body));
        // Recovery is a GET that identifies the attempt by task, attempt id, fence and the SHA-256
        // of the exact POST body that PostAsync returned.
        using var recovered = await tool.RecoverAsync("transform", "a-1", digest);
        Assert.Equal("completed", recovered.RootElement.GetProperty("state").GetString());
        Assert.Equal(Csv(recovered.RootElement.GetProperty("conversation_payload")), Csv(body));
    }

    [Fact]
    public async Task Count_groups_one_column_and_get_recovers_the_attempt()
    {
        await using var tool = await ReferenceTool.StartAsync();
        var input = """[{"city":"Rome"},{"city":"Paris"},{"city":"Rome"}]""";
        var (status, body, digest) = await tool.PostAsync("count", "c-1", input, ["city"]);
        Assert.Equal(HttpStatusCode.OK, status);
        // Rome appears first in the input, yet the expected output lists Paris, then Rome with
        // count 2.
        Assert.Equal("\"city\",\"count\"\r\n\"Paris\",\"1\"\r\n\"Rome\",\"2\"\r\n", Csv(body));
        using var recovered = await tool.RecoverAsync("count", "c-1", digest);
        Assert.Equal("completed", recovered.RootElement.GetProperty("state").GetString());
        // A count attempt does not answer on the transform route.
        using var other = await tool.SendRecoverAsync("transform", "c-1", digest);
        Assert.Equal(HttpStatusCode.Conflict, other.StatusCode);
    }

    [Fact]
    public async Task Wrong_credential_localhost_host_and_query_string_are_refused()
    {
        await using var tool = await ReferenceTool.StartAsync();
        // Only the first hex character is changed, so the length stays the same: a credential
        // starting "a3" is sent as "03", and one starting "0" becomes "1".
        var (status, _, _) = await tool.PostAsync("transform", "w-1", """[{"a":"b"}]""", ["a"], (tool.Credential[0] == '0' ? "1" : "0") + tool.Credential[1..]);
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        using var localhost = new HttpRequestMessage(HttpMethod.Get, "/reference/v1/health");
        localhost.Headers.Host = $"localhost:{Port}";
        Assert.Equal(HttpStatusCode.Forbidden, (await tool.Http.SendAsync(localhost)).StatusCode);
        // The same health path that answers OK without a query string is refused once "?probe=1"
        // is added.
        Assert.Equal(HttpStatusCode.Forbidden, (await tool.Http.GetAsync("/reference/v1/health?probe=1")).StatusCode);
    }

    [Fact]
    public async Task Media_manage_grants_two_images_that_the_media_routes_serve()
    {
        await using var tool = await ReferenceTool.StartAsync();
        var (exit, output) = await tool.GrantTwoImagesAsync();
        Assert.Equal(0, exit);
        // The affected count of 2 matches the two files listed in the scripted answers.
        Assert.Equal(2, output.RootElement.GetProperty("affected").GetInt32());
        using var list = JsonDocument.Parse(await tool.Authorized().GetStringAsync("/reference/v1/media"));
        var grant = list.RootElement.GetProperty("grant_revision").GetInt64();
        var items = list.RootElement.GetProperty("items").EnumerateArray().ToArray();
        // Labels come back in grant order, as typed in GrantTwoImagesAsync.
        Assert.Equal(["Red A", "Red B"], items.Select(x => x.GetProperty("label").GetString()));
        foreach (var item in items)
        {
            // Each media route is addressed by resource id, version 1 and the grant revision read
            // from the list.
            var path = $"/reference/v1/media/{item.GetProperty("resource_id").GetString()}/versions/1/grants/{grant}";
            using var preview = JsonDocument.Parse(await tool.Authorized().GetStringAsync(path + "/preview"));
            Assert.Equal("metadata_only", preview.RootElement.GetProperty("delivery").GetString());
            var original = await tool.Authorized().GetByteArrayAsync(path + "/original");
            // The served original must hash to the sha256 the list reports, comparing lowercase
            // hex.
            Assert.Equal(item.GetProperty("sha256").GetString(), Convert.ToHexStringLower(SHA256.HashData(original)));
        }
    }

    [Fact]
    public async Task Media_manage_revoke_makes_the_granted_images_go_away()
    {
        await using var tool = await ReferenceTool.StartAsync();
        await tool.GrantTwoImagesAsync();
        using var list = JsonDocument.Parse(await tool.Authorized().GetStringAsync("/reference/v1/media"));
        // The id is captured before revoking, since the list is refused afterwards.
        var item = list.RootElement.GetProperty("items")[0].GetProperty("resource_id").GetString();
        var (exit, output) = await tool.ManageAsync("revoke\n");
        Assert.Equal(0, exit);
        Assert.Equal(2, output.RootElement.GetProperty("affected").GetInt32());
        using var after = await tool.Authorized().GetAsync("/reference/v1/media");
        Assert.Equal(HttpStatusCode.Forbidden, after.StatusCode);
        Assert.Contains("media_read_not_authorized", await after.Content.ReadAsStringAsync());
        // Version 1 and grant revision 1 are fixed here; after revoke the original is refused with
        // 403.
        using var original = await tool.Authorized().GetAsync($"/reference/v1/media/{item}/versions/1/grants/1/original");
        Assert.Equal(HttpStatusCode.Forbidden, original.StatusCode);
    }

    [Fact]
    public async Task Media_manage_refuses_escapes_broken_images_and_an_unconfirmed_grant()
    {
        await using var tool = await ReferenceTool.StartAsync();
        // The first 40 bytes keep the 8-byte signature and the 25-byte header chunk but end inside
        // the next chunk's 8-byte length and type, so the file is cut short.
        File.WriteAllBytes(Path.Combine(tool.Pictures, "broken.png"), Png(2, 2)[..40]);
        // Answers follow the same order as GrantTwoImagesAsync; "../a.png" points above the
        // pictures folder.
        var escape = await tool.ManageAsync($"grant\n{tool.Pictures}\n../a.png\nA\nimage/png\n\nn\nn\nyes\n");
        var broken = await tool.ManageAsync($"grant\n{tool.Pictures}\nbroken.png\nA\nimage/png\n\nn\nn\nyes\n");
        // Identical to a valid single-image grant except the final confirmation is "no".
        var declined = await tool.ManageAsync($"grant\n{tool.Pictures}\na.png\nA\nimage/png\n\nn\nn\nno\n");
        Assert.Equal((2, "media_file_invalid"), (escape.Exit, escape.Output.RootElement.GetProperty("error").GetString()));
        Assert.Equal((2, "media_structure_unavailable"), (broken.Exit, broken.Output.RootElement.GetProperty("error").GetString()));
        Assert.Equal((2, "media_grant_not_confirmed"), (declined.Exit, declined.Output.RootElement.GetProperty("error").GetString()));
        // The refused path grant reports zero affected entries.
        Assert.Equal(0, escape.Output.RootElement.GetProperty("affected").GetInt32());
    }

    [Fact]
    public async Task A_repeated_attempt_is_rejected_and_a_second_tool_on_the_root_does_not_start()
    {
        await using var tool = await ReferenceTool.StartAsync();
        var first = await tool.PostAsync("transform", "r-1", """[{"a":"b"}]""", ["a"]);
        // Reusing attempt id r-1 with the same body is answered 422, not a repeat of the first
        // result.
        var again = await tool.PostAsync("transform", "r-1", """[{"a":"b"}]""", ["a"]);
        Assert.Equal(HttpStatusCode.OK, first.Status);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, again.Status);
        // A second process on the same root, without a listen port, must exit on its own within 30
        // seconds, with a nonzero code and the already-running error on stderr.
        using var second = ReferenceTool.Launch(tool.Root);
        Assert.True(second.WaitForExit(30_000));
        Assert.NotEqual(0, second.ExitCode);
        Assert.Contains("reference_tool_already_running", await second.StandardError.ReadToEndAsync());
    }

    [Fact]
    public void Table_input_rules_refuse_formulas_unknown_or_missing_columns_and_non_strings()
    {
        var parameters = new TableParameters(["a", "b"], "reject");
        byte[] Json(string text) => Encoding.UTF8.GetBytes(text);
        // Keys in any order and an empty string value are accepted, giving two rows.
        Assert.Equal(2, FixtureTable.ValidateInput(Json("""[{"b":"2","a":"1"},{"a":"x","b":""}]"""), parameters).Rows.Count);
        // In order: a formula after a leading space, an extra column, a missing column, a number
        // value, a duplicated key, an empty array, and an object instead of an array; each must
        // fail with input_unsupported.
        foreach (var bad in new[]
        {
            """[{"a":" =1+1","b":"2"}]""", """[{"a":"1","b":"2","c":"3"}]""", """[{"a":"1"}]""",
            """[{"a":1,"b":"2"}]""", """[{"a":"1","a":"1","b":"2"}]""", """[]""", """{"a":"1","b":"2"}"""
        })
            Assert.Equal("input_unsupported", Assert.Throws<FixtureTableException>(() => FixtureTable.ValidateInput(Json(bad), parameters)).Code);
    }

    [Fact]
    public void Tool_files_write_once_read_missing_as_null_and_keep_names_top_level()
    {
        var root = Directory.CreateTempSubdirectory("reference-files-").FullName;
        try
        {
            var secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            // Initialize returns the root and stores the credential, which reads back as the same
            // ASCII text; a second Initialize on that root throws.
            Assert.Equal(root, ReferenceToolFiles.Initialize(root, secret));
            Assert.Equal(secret, Encoding.ASCII.GetString(ReferenceToolFiles.ReadCredential(root)));
            Assert.Throws<IOException>(() => ReferenceToolFiles.Initialize(root, secret));
            // WriteNew refuses to replace an existing name, so the second write throws and the
            // file keeps [1, 2].
            ReferenceToolFiles.WriteNew(root, "x.started", [1, 2]);
            Assert.Throws<IOException>(() => ReferenceToolFiles.WriteNew(root, "x.started", [3]));
            // In these cases the third argument behaves as a byte cap: two bytes read with cap 2,
            // throw with cap 1, a missing name gives null, and a name with a parent step throws.
            Assert.Equal([1, 2], ReferenceToolFiles.ReadPinned(root, "x.started", 2));
            Assert.Throws<IOException>(() => ReferenceToolFiles.ReadPinned(root, "x.started", 1));
            Assert.Null(ReferenceToolFiles.ReadPinned(root, "y.started", 10));
            Assert.Throws<IOException>(() => ReferenceToolFiles.ReadPinned(root, "../credential", 100));
            // While the controller handle is held, TakeOwnership fails; once it is disposed,
            // ownership can be taken and released.
            using (ReferenceToolFiles.AcquireController(root))
                Assert.Throws<IOException>(() => ReferenceToolFiles.TakeOwnership(root));
            ReferenceToolFiles.TakeOwnership(root).Dispose();
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Decodes the base64 content field of a payload element into UTF-8 text.
    /// </summary>
    private static string Csv(JsonElement payload) =>
        Encoding.UTF8.GetString(Convert.FromBase64String(payload.GetProperty("content_base64").GetString()!));

    /// <summary>
    /// Parses a full response body and decodes its root payload.
    /// </summary>
    private static string Csv(string body)
    {
        using var document = JsonDocument.Parse(body);
        return Csv(document.RootElement);
    }

    /// <summary>
    /// Builds an 8-bit RGB PNG of the given size with every pixel red, for files the media tool can
    /// inspect.
    /// </summary>
    internal static byte[] Png(int width, int height)
    {
        // A chunk is its data length, type, data and CRC; BitConverter yields little-endian bytes
        // on the usual hosts, and Reverse makes the length and CRC big-endian.
        static byte[] Chunk(string type, byte[] data)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var length = BitConverter.GetBytes(data.Length).Reverse();
            var crc = BitConverter.GetBytes(Crc(typed)).Reverse();
            return length.Concat(typed).Concat(crc).ToArray();
        }
        // Bitwise reflected CRC-32 over the type and data bytes: start from all ones, shift each
        // byte through eight steps, then invert.
        static uint Crc(byte[] bytes)
        {
            var crc = uint.MaxValue;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320U ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
        // Width and height are written big-endian into the first eight header bytes; bit depth 8
        // and colour type 2 match the three bytes per pixel written below.
        var header = new byte[13];
        BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(header, 0);
        BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(header, 4);
        header[8] = 8; header[9] = 2;
        using var pixels = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the zlib stream is disposed, and disposal
        // flushes the compressed data before ToArray reads it.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            for (var row = 0; row < height; row++) { zlib.WriteByte(0); for (var x = 0; x < width; x++) zlib.Write([255, 0, 0]); }
        // The fixed signature comes first, followed by header, data and an empty end chunk.
        return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.Concat(Chunk("IHDR", header))
            .Concat(Chunk("IDAT", pixels.ToArray())).Concat(Chunk("IEND", [])).ToArray();
    }

    /// <summary>
    /// Owns one running tool process, its temporary root and the HTTP client aimed at it; disposal
    /// tears all three down.
    /// </summary>
    private sealed class ReferenceTool : IAsyncDisposable
    {
        public required string Root { get; init; }
        public required string Pictures { get; init; }
        public required string Credential { get; init; }
        public required Process Process { get; init; }
        /// <summary>
        /// One client is shared by every request of a tool instance, so headers set on it persist
        /// between calls.
        /// </summary>
        public HttpClient Http { get; } = new() { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };

        /// <summary>
        /// The tool assembly is expected next to the test binaries.
        /// </summary>
        private static string Tool => Path.Combine(AppContext.BaseDirectory, "PelnoRo.ReferenceTool.dll");

        public static Process Launch(string root, params string[] extra)
        {
            // DOTNET_HOST_PATH points at the host running the tests when set; otherwise "dotnet"
            // is resolved from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            // Every launch gets the tool path and data root first, then any extra switches.
            foreach (var argument in new[] { Tool, "--data-root", root }.Concat(extra)) start.ArgumentList.Add(argument);
            start.Environment["DOTNET_ENVIRONMENT"] = "Test";
            return Process.Start(start)!;
        }

        public static async Task<ReferenceTool> StartAsync()
        {
            // Each start gets a fresh root holding the credential file and a pictures folder with
            // a.png (2 by 3) and sub/b.png (4 by 1).
            var root = Directory.CreateTempSubdirectory("reference-tool-").FullName;
            var pictures = Directory.CreateDirectory(Path.Combine(root, "pictures")).FullName;
            var credential = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(Path.Combine(root, "credential"), credential);
            File.WriteAllBytes(Path.Combine(pictures, "a.png"), Png(2, 3));
            Directory.CreateDirectory(Path.Combine(pictures, "sub"));
            File.WriteAllBytes(Path.Combine(pictures, "sub", "b.png"), Png(4, 1));
            var tool = new ReferenceTool { Root = root, Pictures = pictures, Credential = credential, Process = Launch(root, "--test-listen-port", Port.ToString()) };
            // Polls health every 200 ms for up to 30 seconds, stopping early if the process has
            // already exited.
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(200))
            {
                if (tool.Process.HasExited) break;
                // Connection failures are expected until the tool is listening and are swallowed
                // so polling continues.
                try { if ((await tool.Http.GetAsync("/reference/v1/health")).IsSuccessStatusCode) return tool; }
                catch (HttpRequestException) { }
            }
            // On failure the process and root are cleaned up first; the stderr text, if the
            // process exited, goes into the exception message.
            var error = tool.Process.HasExited ? await tool.Process.StandardError.ReadToEndAsync() : "no answer";
            await tool.DisposeAsync();
            throw new InvalidOperationException("reference tool did not start: " + error);
        }

        /// <summary>
        /// Sets the bearer header on the shared client itself, so later plain Http calls on this
        /// instance also carry it.
        /// </summary>
        public HttpClient Authorized()
        {
            Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Credential);
            return Http;
        }

        public async Task<(HttpStatusCode Status, string Body, string Digest)> PostAsync(
            string route, string attempt, string table, string[] columns, string? credential = null)
        {
            var input = Encoding.UTF8.GetBytes(table);
            // Task id and fence are fixed at "task-1" and 1, matching the recovery headers;
            // input_digest is the SHA-256 of the table's UTF-8 bytes.
            var request = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["task_id"] = "task-1", ["attempt_id"] = attempt, ["fencing_token"] = 1,
                ["input_digest"] = Convert.ToHexStringLower(SHA256.HashData(input)),
                ["input_content_base64"] = Convert.ToBase64String(input),
                ["parameters"] = new Dictionary<string, object> { ["columns"] = columns, ["formula_policy"] = "reject" }
            });
            using var message = new HttpRequestMessage(HttpMethod.Post, "/fixture/v1/" + route) { Content = new ByteArrayContent(request) };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // An explicit credential replaces the instance one for this request only.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential ?? Credential);
            using var response = await Http.SendAsync(message);
            // The returned digest covers the exact serialized request bytes, which recovery must
            // present.
            return (response.StatusCode, await response.Content.ReadAsStringAsync(), Convert.ToHexStringLower(SHA256.HashData(request)));
        }

        public async Task<HttpResponseMessage> SendRecoverAsync(string route, string attempt, string digest)
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, "/fixture/v1/" + route);
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Credential);
            message.Headers.Add("PelnoRo-Task", "task-1");
            message.Headers.Add("PelnoRo-Attempt", attempt);
            message.Headers.Add("PelnoRo-Fence", "1");
            message.Headers.Add("PelnoRo-Request-Digest", digest);
            return await Http.SendAsync(message);
        }

        /// <summary>
        /// Asserts a 200 answer before parsing, so a failed recovery fails the calling test here.
        /// </summary>
        public async Task<JsonDocument> RecoverAsync(string route, string attempt, string digest)
        {
            using var response = await SendRecoverAsync(route, attempt, digest);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Runs one interactive media-manage session: answers are written, stdin is closed so the
        /// tool sees end of input, and stdout and stderr are both drained before waiting so neither
        /// pipe can fill and block the child.
        /// </summary>
        public async Task<(int Exit, JsonDocument Output)> ManageAsync(string answers)
        {
            using var manage = Launch(Root, "--media-manage");
            await manage.StandardInput.WriteAsync(answers);
            manage.StandardInput.Close();
            var output = await manage.StandardOutput.ReadToEndAsync();
            await manage.StandardError.ReadToEndAsync();
            await manage.WaitForExitAsync();
            return (manage.ExitCode, JsonDocument.Parse(output));
        }

        /// <summary>
        /// Grants a.png and sub/b.png, labelled Red A and Red B, and ends with "yes".
        /// </summary>
        public Task<(int Exit, JsonDocument Output)> GrantTwoImagesAsync() =>
            ManageAsync($"grant\n{Pictures}\na.png\nRed A\nimage/png\nsub/b.png\nRed B\nimage/png\n\nn\nn\nyes\n");

        /// <summary>
        /// The process is killed and awaited before the root is deleted, so it no longer holds
        /// files there.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Http.Dispose();
            if (!Process.HasExited) { Process.Kill(); await Process.WaitForExitAsync(); }
            Process.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
