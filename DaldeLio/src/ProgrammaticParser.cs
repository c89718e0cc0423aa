/*
 * Turns one fetched public source into MCP record data by reading its text only, never running a
 * launcher or fetching a package. The text goes through ProgrammaticSafety.Sanitize and then View,
 * a hand-written HTML scanner that keeps character offsets by blanking markup with spaces. Parse
 * then reads structured configs (whole-text JSON, fenced JSON/YAML/TOML, JSON-LD, pre blocks)
 * through the recursive Package walker, and reads prose through Semantics and Table, all feeding
 * shared local lists of claims, links, endpoints and warnings. IdentifySources and ParseRecords
 * split a config listing several servers into one derived source per server, and ParseRecords
 * re-runs Parse on each single-server copy and rebases its selectors. Scans share a two-second
 * budget, most regexes carry timeouts, and a timeout becomes a non-organizable result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Linq;

namespace DaldeLio;

/// <summary>
/// Holds no instance state; every call works only on its arguments.
/// </summary>
public sealed class ProgrammaticParser
{
    /// <summary>
    /// Stamped into every claim built by Claim as adapter_version.
    /// </summary>
    private const string Adapter = "canonical-v1-parser-3";
    /// <summary>
    /// Reads a launcher command line purely as data and reports the package, version, URL roles and
    /// transports it names. Any shape it does not recognise ends in state bridge_parse_unknown
    /// rather than throwing.
    /// </summary>
    public ProgrammaticBridgeResult ParseBridge(string command, string[] arguments)
    {
        // version stays "unresolved" unless an npx spec carries an '@version' suffix; endpoints
        // only receives remote-role URLs, while roles receives every accepted URL.
        var args = arguments.ToList(); var package = ""; var version = "unresolved"; var warnings = new List<string>(); var roles = new List<ProgrammaticUrlRole>(); var files = new List<string>(); var endpoints = new List<string>();
        // Built from the shared locals at the moment of return, so each early exit reports
        // whatever package, version, roles and warnings were gathered so far. Endpoints are
        // de-duplicated ordinally and header-file paths pass through Sanitize before output.
        ProgrammaticBridgeResult Result(string state, string input = "unknown", string output = "unknown")
            => new(package, version, "canonical-v1-bridge-1", "EXECUTION_MANUAL_V1 section19A; upstream commit/version not available in allowed offline inputs", state, input, output, endpoints.Distinct(StringComparer.Ordinal).ToArray(), roles.ToArray(), files.Select(p => ProgrammaticSafety.Sanitize(p).Text).ToArray(), warnings.ToArray());
        // Validates a URL with RequireUrl and records it under the given role; only remote roles
        // also become endpoints. A rejected URL adds a warning and returns false, and most callers
        // stop parsing on false; the listener_base_url caller does not.
        bool Role(string value, string role, bool remote) { try { var url = ProgrammaticSafety.RequireUrl(value); roles.Add(new(role, url)); if (remote) endpoints.Add(url); return true; } catch (ProgrammaticPolicyException) { warnings.Add("unsafe_or_unresolved_url_role"); return false; } }
        // Only these four command names are understood; anything else is reported unknown without
        // looking at its arguments.
        if (command is not ("npx" or "npx.cmd" or "mcp-remote" or "supergateway")) { warnings.Add("unsupported_launcher_no_shell_evaluation"); return Result("bridge_parse_unknown"); }
        if (command is "npx" or "npx.cmd") { while (args.Count > 0 && args[0] is "-y" or "--yes") args.RemoveAt(0); if (args.Count > 0 && args[0] == "--") args.RemoveAt(0); if (args.Count == 0 || args[0].StartsWith('-')) { warnings.Add("unsupported_npx_option"); return Result("bridge_parse_unknown"); } var spec = args[0]; args.RemoveAt(0); var at = spec.LastIndexOf('@'); package = at > 0 ? spec[..at] : spec; version = at > 0 ? spec[(at + 1)..] : "unresolved"; }
        else package = command;
        // Only the exact package names count; a scoped or renamed package is reported unknown.
        if (package is not ("mcp-remote" or "supergateway")) { warnings.Add("unrecognized_exact_package"); return Result("bridge_parse_unknown"); }
        // Added for every recognised package, since the version comes from text and nothing is
        // downloaded to confirm it.
        warnings.Add("upstream_version_unresolved; no executable or package was fetched");
        if (package == "mcp-remote")
        {
            // This first pass removes --header and --header-file with their values, so the
            // positional scan below sees only the URL and flags. Header values are dropped; only
            // header-file paths are kept. A trailing header flag without a value, or the
            // '--header=value' form, ends parsing.
            var rest = new List<string>(); for (var i = 0; i < args.Count; i++) { if (args[i] is "--header" or "--header-file") { if (i + 1 >= args.Count) { warnings.Add("missing_header_argument"); return Result("bridge_parse_unknown"); } if (args[i] == "--header-file") files.Add(args[i + 1]); i++; } else if (args[i].StartsWith("--header=", StringComparison.Ordinal) || args[i].StartsWith("--header-file=", StringComparison.Ordinal)) { warnings.Add("unsupported_equals_syntax"); return Result("bridge_parse_unknown"); } else rest.Add(args[i]); }
            // The first remaining argument must be the server URL, the only remote endpoint
            // mcp-remote yields. Clearing endpoints on failure keeps a half-parsed command from
            // reporting any endpoint.
            if (rest.Count == 0 || rest[0].StartsWith('-') || !Role(rest[0], "server", true)) { endpoints.Clear(); return Result("bridge_parse_unknown"); }
            // An optional port may follow the URL; it is skipped only when it parses as an integer
            // in 1..65535, so '3334' is skipped but '0' or '70000' reaches the loop and fails as
            // an unsupported argument. Flags in roleByFlag take a URL recorded as a non-remote
            // role; string_only flags take a value that is skipped unread.
            var position = 1; if (position < rest.Count && int.TryParse(rest[position], out var p) && p is > 0 and <= 65535) position++; var roleByFlag = new Dictionary<string, string>(StringComparer.Ordinal) { ["--token-endpoint"] = "token_endpoint", ["--resource"] = "resource", ["--auth-success-url"] = "auth_success", ["--client-metadata-url"] = "client_metadata" }; var string_only = new[] { "--transport", "--static-oauth-client-info", "--static-oauth-client-metadata" };
            // Every option must be known: an unknown flag, a flag missing its value or a rejected
            // role URL clears endpoints and returns unknown, so endpoints are all-or-nothing.
            // --allow-http and --debug take no value.
            while (position < rest.Count)
            { var option = rest[position++]; if (roleByFlag.TryGetValue(option, out var flag_role)) { if (position >= rest.Count || !Role(rest[position++], flag_role, false)) { endpoints.Clear(); return Result("bridge_parse_unknown"); } } else if (string_only.Contains(option, StringComparer.Ordinal)) { if (position >= rest.Count) { endpoints.Clear(); return Result("bridge_parse_unknown"); } position++; } else if (option is "--allow-http" or "--debug") continue; else { warnings.Add("unsupported_argument_syntax"); endpoints.Clear(); return Result("bridge_parse_unknown"); } }
            // A fully parsed mcp-remote command connects a remote server to a local stdio client,
            // hence input remote and output stdio.
            return Result("candidate_unresolved_upstream_version", "remote", "stdio");
        }
        // At most one of upstream (the --sse or --streamableHttp URL) and --stdio may be set.
        // bounds lists options that take exactly one value; among them only --outputTransport and
        // --baseUrl are used.
        string? upstream = null; var stdio = false; string input = "unknown", output = "unknown"; var bounds = new HashSet<string>(["--host", "--port", "--baseUrl", "--ssePath", "--streamableHttpPath", "--messagePath", "--outputTransport"], StringComparer.Ordinal);
        for (var i = 0; i < args.Count; i++)
        {
            var option = args[i];
            switch (option)
            {
            case "--sse" or "--streamableHttp":
                // A second upstream option, or one mixed with --stdio, is ambiguous, so endpoints
                // are cleared and parsing stops.
                if (i + 1 >= args.Count || upstream is not null || stdio) { endpoints.Clear(); warnings.Add("conflicting_or_missing_upstream"); return Result("bridge_parse_unknown"); }
                // The URL is only stored here; it is validated and recorded as a remote endpoint
                // after the loop, once no conflicting option can follow.
                upstream = args[++i];
                input = option == "--sse" ? "sse" : "streamable-http";
                break;
            case "--stdio":
                if (i + 1 >= args.Count || stdio || upstream is not null) { endpoints.Clear(); warnings.Add("conflicting_or_missing_upstream"); return Result("bridge_parse_unknown"); }
                // The value after --stdio is a local command; it is skipped and never parsed or
                // recorded.
                ++i;
                stdio = true;
                input = "stdio";
                break;
            case "--config":
                // Config files are never opened, so a command relying on --config cannot be
                // resolved from its arguments.
                warnings.Add("config_schema_or_allowed_artifact_not_available; no local file read");
                return Result("bridge_parse_unknown");
            // Credential options: their values are skipped and never stored in the result.
            case "--oauth2Bearer" or "--apiKey" or "--header":
                if (i + 1 >= args.Count) return Result("bridge_parse_unknown");
                i++;
                break;
            default:
                // --baseUrl is checked as a non-remote role whose failure does not stop parsing;
                // other bounded options such as --port are skipped.
                if (bounds.Contains(option)) { if (i + 1 >= args.Count) return Result("bridge_parse_unknown"); var value = args[++i]; if (option == "--outputTransport") output = value; else if (option == "--baseUrl") { Role(value, "listener_base_url", false); } }
                else { warnings.Add("unsupported_supergateway_argument"); return Result("bridge_parse_unknown"); }
                break;
            }
        }
        // Deferred validation of the upstream URL; a rejected URL ends as unknown.
        if (upstream is not null && !Role(upstream, "remote_input", true)) return Result("bridge_parse_unknown");
        // A command with neither an upstream URL nor --stdio has no input side to describe.
        if (!stdio && upstream is null) return Result("bridge_parse_unknown");
        return Result("candidate_unresolved_upstream_version", input, output);
    }

    /// <summary>
    /// Shared matcher with a 250 ms timeout; a timeout surfaces as RegexMatchTimeoutException,
    /// which Parse turns into a timeout result.
    /// </summary>
    private static MatchCollection Matches(string text, string pattern) => Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
    /// <summary>
    /// Finds triple-backtick blocks: group 1 is an optional json/yaml/yml/toml tag, the rest of the
    /// opening line is ignored, and group 2 is the content up to the next fence, matched lazily.
    /// Non-backtracking mode keeps matching time linear in the text length.
    /// </summary>
    private static MatchCollection Fences(string text) => Regex.Matches(text, @"```(json|yaml|yml|toml)?[^\r\n]*\r?\n([\s\S]*?)```", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(250));
    private static string Clean(string text) => PlainText(text);
    private static string Readable(string text)
    {
        var cleaned = Clean(text);
        var result = new StringBuilder(cleaned.Length);
        var pending = false;
        foreach (var character in cleaned)
        {
            var invisible_separator = character is '\u200B' or '\uFEFF';
            if (char.IsWhiteSpace(character) || invisible_separator)
            {
                if (result.Length > 0) pending = true;
                continue;
            }

            if (pending) result.Append(' ');
            result.Append(character);
            pending = false;
        }

        return result.ToString();
    }
    /// <summary>
    /// Yields the value only when the node is a JSON string; numbers, booleans, objects and null
    /// all give null.
    /// </summary>
    private static string? String(JsonNode? node) => node is JsonValue value && value.TryGetValue( out string? text) ? text : null;

    private static string Clip(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];
    /// <summary>
    /// Gate for document links: a link is kept only if its URL or anchor text contains one of these
    /// words, in English or Chinese.
    /// </summary>
    private static bool LinkWord(string value) => Regex.IsMatch(value, "mcp|model-context-protocol|integrations?|docs|developer|remote|server|api|pricing|prices|plans|协议|开发者|集成|文档|价格|定价", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Escapes a key as a JSON Pointer segment. '~' must be replaced before '/', or the '~' in a
    /// fresh '~1' would be escaped again: 'a/b~c' becomes 'a~1b~0c'.
    /// </summary>
    private static string Pointer(string value) => value.Replace("~", "~0", StringComparison.Ordinal).Replace("/", "~1", StringComparison.Ordinal);
    /// <summary>
    /// End is one past the closing '&gt;' or -1 when the tag never closes; Attributes is the raw
    /// text between the name and '&gt;'.
    /// </summary>
    private sealed record HtmlToken(string Name, bool Closing, bool SelfClosing, int Start, int End, string Attributes);
    /// <summary>
    /// Offsets into the scanned text: Start..End spans the whole element and
    /// ContentStart..ContentEnd its inner text. Parent is the Start of the enclosing recorded
    /// element, or -1, and is how rows are tied to tables and cells to rows.
    /// </summary>
    private sealed record HtmlElement(string Name, int Start, int ContentStart, int ContentEnd, int End, int Parent, bool InHead, string Attributes);

    /// <summary>
    /// Content is the text with tags, comments, scripts and opaque regions blanked; Body also
    /// blanks head, pre elements and code fences. Both keep the scanned text's length, so one
    /// offset is valid in the scanned text, Content and Body alike.
    /// </summary>
    private sealed record DocumentView(string Content, string Body, HtmlElement[] Elements, (string Text, int Offset)[] JsonLd, string[] Warnings);
    /// <summary>
    /// Reads a tag beginning at the '&lt;' at start, or returns null so the caller treats that
    /// '&lt;' as literal text. The name must begin with an ASCII letter, so '&lt;5' or '&lt; b' in
    /// prose are not tags.
    /// </summary>
    private static HtmlToken? TagAt(string text, int start)
    {
        var index = start + 1;
        if (index >= text.Length) return null;
        var closing = text[index] == '/'; if (closing) index++;
        var name_start = index;
        if (index >= text.Length || !char.IsAsciiLetter(text[index])) return null;
        while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] is '-' or ':' or '_')) index++;
        // A name followed by anything other than whitespace, '/', '>' or the end of text, as in
        // '<a=', is not a tag.
        if (index < text.Length && !char.IsWhiteSpace(text[index]) && text[index] is not ('/' or '>')) return null;
        var name = text[name_start..index].ToLowerInvariant();
        var attributes_start = index; char quote = '\0';
        // Scans attributes honouring single and double quotes, so a '>' inside a quoted value does
        // not end the tag. An unquoted '<' before any '>' makes the tag unterminated, as does
        // running out of text; End is then -1.
        for (; index < text.Length; index++)
        {
            var current = text[index];
            if (quote != '\0') { if (current == quote) quote = '\0'; continue; }
            if (current is '"' or '\'') quote = current;
            else if (current == '<') return new(name, closing, false, start, -1, "");
            else if (current == '>') { var end = index; while (end > attributes_start && char.IsWhiteSpace(text[end - 1])) end--; return new(name, closing, end > attributes_start && text[end - 1] == '/', start, index + 1, text[attributes_start..index]); }
        }
        return new(name, closing, false, start, -1, "");
    }

    /// <summary>
    /// Replaces each complete tag with one space so adjacent words stay apart, keeps unterminated
    /// tags verbatim, and decodes entities only after stripping, so an encoded '&amp;lt;b&amp;gt;'
    /// survives as the text '&lt;b&gt;'.
    /// </summary>
    private static string PlainText(string text)
    {
        var result = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length;)
        {
            if (text[index] == '<' && TagAt(text, index) is { End: > 0 } opaque_tag)
            {
                result.Append(' ');
                index = opaque_tag.End;
                continue;
            }

            result.Append(text[index++]);
        }

        return global::System.Net.WebUtility.HtmlDecode(result.ToString()).Trim();
    }
    /// <summary>
    /// Single forward scan that builds offset-preserving views of HTML or Markdown text. Any
    /// structure it cannot close (comment, tag, script, opaque block) blanks everything from that
    /// point on and ends the scan with a warning, so unparsed markup never shows up as text. The
    /// watch may be passed in so the two-second limit covers the caller's whole parse.
    /// </summary>
    private static DocumentView View(string text, Stopwatch? elapsed = null)
    {
        // Blanks a range with spaces but keeps line breaks, so offsets and line-anchored patterns
        // such as Markdown headings and tables still line up.
        void Mask(char[] target, int begin, int end)
        {
            for (var index = begin; index < end; index++) if (target[index] is not '\n' and not '\r') target[index] = ' ';
        }
        // Elements whose whole content is hidden, including nested copies of themselves.
        static bool Opaque(string name) => name is "svg" or "nav" or "header" or "footer" or "noscript" or "template";
        // Only these elements are recorded; other tags are blanked but carry no structure, so a
        // tbody or div between a table and its rows does not change the rows' Parent.
        static bool Supported(string name) => name is "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "li" or "tr" or "td" or "th" or "title" or "table" or "meta" or "pre" or "a" or "p";
        // Finds the close tag of a raw-text element by literal search, allowing whitespace before
        // '>'; a hit such as '</scripts' is passed over because the next character is neither
        // whitespace nor '>'. Only called after elapsed has been started.
        HtmlToken? RawClose(string name, int from)
        {
            var i = text.IndexOf("</" + name, from, StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                if (elapsed!.Elapsed > TimeSpan.FromSeconds(2)) throw new ProgrammaticPolicyException("parse_time_limit");
                int e = i + name.Length + 2; while (e < text.Length && char.IsWhiteSpace(text[e])) e++;
                if (e < text.Length && text[e] == '>') return new(name, true, false, i, e + 1, "");
                i = text.IndexOf("</" + name, i + 2, StringComparison.OrdinalIgnoreCase);
            }
            return null;
        }
        // Text that looks like JSON comes back unchanged with no elements, so its keys and values
        // are never scanned as markup.
        if (text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('[')) return new(text, text, [], [], []);
        elapsed ??= Stopwatch.StartNew();
        // opaque holds the start of the outermost open opaque element (-1 when none) and
        // opaque_stack its nesting; head holds the start of an open head tag; stack holds open
        // recorded elements; tag_ranges collects every tag to blank once scanning ends.
        var masked = text.ToCharArray(); var warnings = new List<string>(); var elements = new List<HtmlElement>(); var scripts = new List<(string Text, int Offset)>(); var opaque_stack = new List<string>(); var opaque = -1; var head = -1; var suppress = new List<(int Start, int End)>(); var stack = new List<(string Name, int Start, int ContentStart, int Parent, bool InHead, string Attributes)>(); var tag_ranges = new List<(int Start, int End)>();
        // The clock is read at most once per 4,096 characters of progress.
        var last_timer = 0;
        // Fences are found on the raw text up front; when the scan reaches a fence start outside
        // any opaque block it jumps over the whole fence, so example markup in code blocks is not
        // taken as tags.
        var protocol_blocks = Fences(text); var protocol_index = 0;
        for (var i = 0; i < text.Length;)
        {
            if (i >= last_timer) { if (elapsed.Elapsed > TimeSpan.FromSeconds(2)) throw new ProgrammaticPolicyException("parse_time_limit"); last_timer = i + 4_096; }
            while (protocol_index < protocol_blocks.Count && protocol_blocks[protocol_index].Index + protocol_blocks[protocol_index].Length <= i) protocol_index++;
            if (opaque_stack.Count == 0 && protocol_index < protocol_blocks.Count && protocol_blocks[protocol_index].Index == i) { i += protocol_blocks[protocol_index].Length; continue; }
            if (text[i] != '<') { i++; continue; }
            // Comments are blanked as they are met; an unclosed comment hides the rest of the
            // text.
            if (text.AsSpan(i).StartsWith("<!--", StringComparison.Ordinal)) { var end = text.IndexOf("-->", i + 4, StringComparison.Ordinal); if (end < 0) { Mask(masked, i, text.Length); warnings.Add("html_unclosed_comment"); break; } Mask(masked, i, end + 3); i = end + 3; continue; }
            var tag = TagAt(text, i); if (tag is null) { i++; continue; }
            // An unterminated tag blanks to the end, starting at the pending opaque element if
            // there is one so its content stays hidden.
            if (tag.End < 0) { Mask(masked, opaque >= 0 ? opaque : i, text.Length); warnings.Add("html_unclosed_tag"); break; }
            // Script and style contents are raw text: the scan jumps to the matching close tag
            // instead of reading tags inside.
            if (!tag.Closing && tag.Name is "script" or "style")
            {
                var close = RawClose(tag.Name, tag.End); if (close is null) { Mask(masked, opaque >= 0 ? opaque : i, text.Length); warnings.Add("html_unclosed_opaque"); break; }
                // Only a script typed application/ld+json, outside opaque blocks and outside any
                // open pre, is kept as JSON-LD, together with the offset of its content.
                if (opaque_stack.Count == 0 && !stack.Any(e => e.Name == "pre") && tag.Name == "script" && Attributes(tag.Attributes).GetValueOrDefault("type")?.Equals("application/ld+json", StringComparison.OrdinalIgnoreCase) == true) scripts.Add((text[tag.End..close.Start], tag.End));
                Mask(masked, i, close.End); i = close.End; continue;
            }
            // Inside an opaque block only opaque tags matter, to track nesting; a close that does
            // not match the innermost open opaque name blanks the rest. When the outermost one
            // closes, the whole block, tags included, is blanked.
            if (opaque_stack.Count > 0)
            {
                if (Opaque(tag.Name))
                {
                    if (!tag.Closing && !tag.SelfClosing) opaque_stack.Add(tag.Name);
                    else if (tag.Closing)
                    {
                        if (opaque_stack[^1] != tag.Name) { Mask(masked, opaque, text.Length); warnings.Add("html_malformed_opaque"); break; }
                        opaque_stack.RemoveAt(opaque_stack.Count - 1);
                        if (opaque_stack.Count == 0) { Mask(masked, opaque, tag.End); opaque = -1; }
                    }
                }
                i = tag.End; continue;
            }
            // A self-closing opaque tag has no content and is blanked alone. A stray opaque close
            // tag outside any block falls through and is only blanked as a tag.
            if (Opaque(tag.Name) && !tag.Closing)
            {
                if (tag.SelfClosing)
                    Mask(masked, i, tag.End);
                else
                {
                    opaque = i;
                    opaque_stack.Add(tag.Name);
                }
                i = tag.End;
                continue;
            }
            tag_ranges.Add((tag.Start, tag.End));
            // The head range is hidden from Body only; elements opened while a head is open get
            // InHead so callers can tell head content from body content.
            if (tag.Name == "head") { if (!tag.Closing) head = i; else if (head >= 0) { suppress.Add((head, tag.End)); head = -1; } i = tag.End; continue; }
            // meta is recorded as a void element with empty content; other recorded open tags are
            // pushed unless self-closing, with Parent set to the current top. A close tag pops
            // back to the last open element of that name: it is emitted only if it was innermost,
            // otherwise it and everything above it are dropped with html_malformed_element, so
            // '<p><a>x</p>' yields neither p nor a. A close with no open match is ignored.
            if (Supported(tag.Name)) { if (!tag.Closing) { if (tag.Name == "meta") elements.Add(new(tag.Name, i, tag.End, tag.End, tag.End, stack.Count == 0 ? -1 : stack[^1].Start, head >= 0, tag.Attributes)); else if (!tag.SelfClosing) stack.Add((tag.Name, i, tag.End, stack.Count == 0 ? -1 : stack[^1].Start, head >= 0, tag.Attributes)); } else { var owner = stack.FindLastIndex(e => e.Name == tag.Name); if (owner >= 0) { if (owner == stack.Count - 1) { var open = stack[owner]; elements.Add(new(open.Name, open.Start, open.ContentStart, i, tag.End, open.Parent, open.InHead, open.Attributes)); } else warnings.Add("html_malformed_element"); stack.RemoveRange(owner, stack.Count - owner); } } }
            i = tag.End;
        }
        // Structures still open at the end: an opaque block and the earliest unclosed pre are
        // blanked to the end, and an open head is hidden from Body to the end. Other unclosed
        // elements are simply never emitted.
        if (opaque >= 0) { Mask(masked, opaque, text.Length); warnings.Add("html_unclosed_opaque"); }
        if (head >= 0) { suppress.Add((head, text.Length)); warnings.Add("html_unclosed_head"); }
        // DefaultIfEmpty makes text.Length mean that no pre is left open.
        var unclosed_pre = stack.Where(e => e.Name == "pre").Select(e => e.Start).DefaultIfEmpty(text.Length).Min();
        if (unclosed_pre < text.Length) { Mask(masked, unclosed_pre, text.Length); warnings.Add("html_unclosed_pre"); }
        // Tags are blanked only now, after all elements are known, so Content keeps element text
        // without markup.
        foreach (var range in tag_ranges) Mask(masked, range.Start, range.End);
        var masked_markup = new string(masked);
        var visible = masked.ToArray();
        foreach (var range in suppress) Mask(visible, range.Start, range.End);
        var visible_elements = new List<HtmlElement>();
        var claimed_until = -1;
        // Elements are emitted in start order; one starting inside an emitted pre, or at or after
        // an unclosed pre, is dropped, and each pre is blanked from Body so its code is readable
        // only through Content.
        foreach (var element in elements.OrderBy(e => e.Start))
        {
            if (element.Start < claimed_until || element.Start >= unclosed_pre) continue;
            visible_elements.Add(element);
            if (element.Name == "pre") { Mask(visible, element.Start, element.End); claimed_until = element.End; }
        }
        // Fences are searched again on Content so fence markers inside already blanked regions are
        // not matched, then blanked from Body.
        foreach (Match fence in Fences(masked_markup)) Mask(visible, fence.Index, fence.Index + fence.Length);
        // A last check so slow post-processing still hits the limit.
        if (elapsed.Elapsed > TimeSpan.FromSeconds(2)) throw new ProgrammaticPolicyException("parse_time_limit");
        return new(masked_markup, new(visible), visible_elements.ToArray(), scripts.ToArray(), warnings.Distinct().ToArray());
    }
    /// <summary>
    /// Returns the readable text of body paragraphs, list items, table rows and pre blocks with
    /// their whole-element spans and kinds. pre text is read from Content because Body has blanked
    /// it; the caller's watch is checked before each block.
    /// </summary>
    internal static (string Text, int Start, int Length, string Kind)[] DocumentationBlocks(string text, Stopwatch elapsed)
    {
        var view = View(text, elapsed);
        var result = new List<(string Text, int Start, int Length, string Kind)>();
        foreach (var element in view.Elements.Where(e => !e.InHead && e.Name is "p" or "li" or "tr" or "pre"))
        {
            if (elapsed.Elapsed > TimeSpan.FromSeconds(2)) throw new ProgrammaticPolicyException("parse_time_limit");
            var source = element.Name == "pre" ? view.Content : view.Body;
            result.Add((Readable(source[element.ContentStart..element.ContentEnd]), element.Start, element.End - element.Start, element.Name));
        }
        return [.. result];
    }

    /// <summary>
    /// Collects every JSON object the source holds as its whole text or in code fences, with a
    /// selector and a provenance string. Provenance gives the content's character range and root
    /// pointer, such as 'chars:12:340#$', unless Sanitize changed the text, in which case ranges
    /// would not match the original and the unavailable marker is used.
    /// </summary>
    private static List<(JsonObject Document, string Selector, string Provenance)> StructuredDocuments(PublicSourceRead read, DocumentView? view = null)
    {
        var results = new List<(JsonObject, string, string)>();
        var source = ProgrammaticSafety.Sanitize(read.Text).Text;
        view ??= View(source); var transformed = !string.Equals(source, read.Text, StringComparison.Ordinal);
        // YAML and TOML fences go through ConfigLines; anything else, untagged fences included, is
        // tried as JSON with a depth cap of 48. Non-object roots and JSON errors are dropped
        // silently.
        void Add(string text, string selector, string provenance, string language = "json") { try { var root = language is "yaml" or "yml" ? ConfigLines(text, false) : language == "toml" ? ConfigLines(text, true) : JsonNode.Parse(text, null, new() { MaxDepth = 48 }); if (root is JsonObject document) results.Add((document, selector, provenance)); } catch (JsonException) { } }
        Add(source, "$", "$");
        // Fences over 131,072 characters are skipped. The selector records where the fence itself
        // starts, while provenance records its content range.
        foreach (Match fence in Fences(view.Content)) if (fence.Groups[2].Length <= 131_072) Add(fence.Groups[2].Value, "chars:" + fence.Index, transformed ? "unavailable:artifact_range_after_parser_redaction" : "chars:" + fence.Groups[2].Index + ":" + fence.Groups[2].Length + "#$", fence.Groups[1].Value);
        return results;
    }
    /// <summary>
    /// Derives a per-server source: the record key gets the server's pointer appended, the title
    /// becomes the server name, the identity key is cleared and owner verification is reset.
    /// </summary>
    private static ProgrammaticSourceInput ConfigSource(ProgrammaticSourceInput source, string name, string selector) => source with { RecordKey = source.RecordKey + selector, Title = name, StrongIdentityKey = null, OwnerVerified = false, IsService = true };
    /// <summary>
    /// Decides whether a prose page describes one MCP service. A title that is only 'MCP' or names
    /// a directory, catalog, index or list rules the page out first. Otherwise a sentence like
    /// '&lt;name&gt; MCP [server|service] provides/supports/...' counts unless the name is only an
    /// article or determiner: 'Acme MCP server provides search' passes, while 'The MCP server
    /// provides' alone does not.
    /// </summary>
    private static bool ExplicitDocumentService(DocumentView view)
    {
        var heading = view.Elements.FirstOrDefault(e => e.Name == "h1" && !e.InHead);
        var markdown_heading = Regex.Match(view.Body, @"(?m)^#\s+([^\r\n]+)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        var title = heading is null ? markdown_heading.Success ? markdown_heading.Groups[1].Value : "" : Readable(view.Content[heading.ContentStart..heading.ContentEnd]);
        if (Regex.IsMatch(title, @"^\s*(MCP|Model Context Protocol)\s*$|\b(directory|catalog|index|list of servers)\b|目录|索引", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return false;
        var body = Clean(view.Body);
        foreach (Match clause in Regex.Matches(body, @"(?<subject>[\p{L}\p{N}’'_-]+(?:[ ]+[\p{L}\p{N}’'_-]+){0,5})\s+MCP(?:\s+(?:server|service))?\s+(?:is|provides?|offers?|supports?|pulls?|brings?|allows?|uses?|follows?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            if (!Regex.IsMatch(clause.Groups["subject"].Value, @"^(the|a|an|this|any|each|every|model context protocol)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return true;
        // Fallback for Chinese text: MCP service or server followed within 12 characters by a verb
        // for provide, support or use.
        return Regex.IsMatch(body, @"(?:远程|托管)?MCP\s*(?:服务|服务器).{0,12}(?:提供|支持|使用)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }
    /// <summary>
    /// Splits a source into per-server sources when any of its configs lists more than one server;
    /// otherwise returns the source once, with IsService saying whether it describes a single
    /// service.
    /// </summary>
    public ProgrammaticSourceInput[] IdentifySources(PublicSourceRead read, ProgrammaticSourceInput source)
    {
        var view = View(ProgrammaticSafety.Sanitize(read.Text).Text);
        var documents = StructuredDocuments(read, view);
        var sources = new List<ProgrammaticSourceInput>();
        foreach (var (document, selector, _) in documents)
        {
            // mcpServers is preferred; mcp_servers is used only when mcpServers is not an object.
            var key = document["mcpServers"] is JsonObject ? "mcpServers" : "mcp_servers";
            // A map with a single server is not split, since that source is the server itself.
            if (document[key] is not JsonObject servers || servers.Count <= 1) continue;
            foreach (var server in servers)
                if (server.Value is JsonObject) sources.Add(ConfigSource(source, server.Key, selector + "/" + key + "/" + Pointer(server.Key)));
        }
        if (sources.Count > 0) return sources.DistinctBy(s => (s.SourceId, s.SourceVersion, s.RecordKey)).ToArray();
        // A document listing several things (a servers array without openapi, or an objects array)
        // rules out a single service. && binds tighter than ||, so the openapi test applies only
        // to servers.
        var multiple = documents.Any(document => document.Document["servers"] is JsonArray && document.Document["openapi"] is null || document.Document["objects"] is JsonArray);
        // Otherwise the source is a service if it already was, if its prose names one, or if any
        // document holds an MCP server object entry, is OpenAPI or a WebAPI object, or, outside
        // directory_chain sources, has string name and description.
        var service = !multiple && (source.IsService || ExplicitDocumentService(view) || documents.Any(document =>
        {
            if ((document.Document["mcpServers"] ?? document.Document["mcp_servers"]) is not JsonObject servers || !servers.Any(static entry => entry.Value is JsonObject))
                if (document.Document["openapi"] is null && String(document.Document["@type"]) != "WebAPI") return source.Family != "directory_chain" && String(document.Document["name"]) is not null && String(document.Document["description"]) is not null;
            return true;
        }));
        return [source with { IsService = service }];
    }
    /// <summary>
    /// Result for a source whose parse ran out of time: no data beyond the two warnings and not
    /// organizable, so nothing partial from the aborted parse is returned.
    /// </summary>
    private static ProgrammaticRecordParse SourceTimeout(ProgrammaticSourceInput source, string reason)
        => new(source, new(new() { Organizable = false, Warnings = ["source_parse_timeout", reason] }, [], [], ["source_parse_timeout", reason], false));

    /// <summary>
    /// Parses a source as one record, or as one record per server when a config lists several. Each
    /// server is parsed from a copy whose server map holds only that server, so Parse sees one
    /// server with selectors rooted at '$', which are then rebased onto the document's provenance.
    /// Timeouts while reading or splitting become one timeout result for the source.
    /// </summary>
    public ProgrammaticRecordParse[] ParseRecords(PublicSourceRead read, ProgrammaticSourceInput source)
    {
        try
        {
        // An ArgumentException while reading a document excludes it rather than failing the whole
        // source.
        var documents = StructuredDocuments(read).Where(static d => { try { return (d.Document["mcpServers"] ?? d.Document["mcp_servers"]) is JsonObject servers && servers.Count > 1; } catch (ArgumentException) { return false; } }).ToArray();
        // Without a multi-server config the source parses as a single record.
        if (documents.Length == 0) return [new(source, Parse(read, source))];
        List<ProgrammaticRecordParse> parsed = [];
        foreach (var (document, selector, provenance) in documents)
        {
            // Same key preference and selector formula as IdentifySources, so each split record
            // gets the same record key as the source it derived.
            var key = document["mcpServers"] is JsonObject ? "mcpServers" : "mcp_servers";
            foreach (var child in document[key]!.AsObject())
            {
                if (child.Value is not JsonObject) continue;
                var childSelector = selector + "/" + key + "/" + Pointer(child.Key);
                // Deep clones leave the original document intact for the next sibling.
                var source_document = (JsonObject)document.DeepClone(); source_document[key] = new JsonObject { [child.Key] = child.Value.DeepClone() };
                var child_source = ConfigSource(source, child.Key, childSelector);
                // Parse receives the copy as JSON text, so its view takes the plain-JSON shortcut
                // and its only config is the whole text at '$'.
                var record = Parse(read with { Text = source_document.ToJsonString() }, child_source);
                // record_selector points at this server within the original source: provenance
                // 'chars:120:400#$' gives 'chars:120:400#$/mcpServers/weather'. Claim selectors
                // starting '$/' are rebased the same way by dropping the leading '$'. When ranges
                // are unavailable, both become the unavailable marker.
                foreach (var claim in record.Data.Claims.OfType<JsonObject>()) { claim["record_selector"] = provenance.StartsWith("unavailable:", StringComparison.Ordinal) ? provenance : provenance + "/" + key + "/" + Pointer(child.Key); var claim_selector = claim["selector"]!.GetValue<string>(); if (claim_selector.StartsWith("$/", StringComparison.Ordinal)) claim["selector"] = provenance.StartsWith("unavailable:", StringComparison.Ordinal) ? provenance : provenance + claim_selector[1..]; }
                parsed.Add(new(child_source, record));
            }
        }
        return [.. parsed];
        } catch (ProgrammaticPolicyException exception) when (exception.Code == "parse_time_limit") { return [SourceTimeout(source, "parse_time_limit")]; }
    }
    /// <summary>
    /// Extracts one record from a source. The local functions share the lists declared below, so
    /// claims, links, endpoints, tools and auth methods accumulate across all configs and prose
    /// passes, and the first title and description found win. The record is built after the try
    /// block, whose early returns cover timeouts and blocked pages.
    /// </summary>
    public ProgrammaticParseResult Parse(PublicSourceRead read, ProgrammaticSourceInput source)
    {
        // One watch bounds both View and the Package walk.
        var timer = Stopwatch.StartNew();
        var warnings = new List<string>(); var bridges = new List<ProgrammaticBridgeResult>(); var links = new List<ProgrammaticLinkCandidate>(); var claims = new JsonArray(); var endpoint_candidates = new List<(string Endpoint, string Selector)>();
        var structured_configs = new List<(JsonNode Root, string Pointer)>();
        static bool PriceLabel(string value) => value.Equals("price", StringComparison.OrdinalIgnoreCase) || value.Equals("cost", StringComparison.OrdinalIgnoreCase) || value.Equals("pricing", StringComparison.OrdinalIgnoreCase);
        static string[] MarkdownCells(string row) => [.. row.Trim().Trim('|').Split('|').Select(Readable)];
        // Each claim carries source identity, selector, observation time in round-trip format,
        // rule and adapter version; scope defaults to unspecified and source_complete is false for
        // truncated reads.
        void Claim(string field, object? value, string selector, string rule, string? scope = null) => claims.Add(new JsonObject { ["field"] = field, ["value"] = JsonSerializer.SerializeToNode(value, Json.Options), ["source_id"] = source.SourceId, ["source_version"] = source.SourceVersion, ["selector"] = selector, ["observed_at"] = read.Document.CheckedAt.ToString("O"), ["extraction_rule"] = rule, ["adapter_version"] = Adapter, ["scope"] = scope ?? "unspecified", ["source_complete"] = !read.Truncated });
        // Records a link once per resolved URL, up to 4,000. Relative hrefs resolve against the
        // source URL after entity decoding, and fragment-only hrefs are skipped. Document links
        // must contain a link word in URL or anchor, and those naming pricing get '_pricing'
        // appended to their rule; protocol candidates skip both checks.
        void Link(string candidate, string anchor, string selector, string rule, string kind = "document")
        {
            if (links.Count >= 4_000) { if (!warnings.Contains("link_scan_limit")) warnings.Add("link_scan_limit"); return; }
            try
            {
                if (candidate.StartsWith('#')) return;
                var url = ProgrammaticSafety.RequireUrl(new Uri(new Uri(source.Url), System.Net.WebUtility.HtmlDecode(candidate)).AbsoluteUri);
                if (!LinkWord(url + " " + anchor) && kind == "document") return;
                if (kind == "document" && Regex.IsMatch(url + " " + anchor, "pricing|prices|plans|价格|定价", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) rule += "_pricing";
                // The order index is the count before insertion, so indices follow discovery
                // order.
                if (!links.Any(l => l.Url == url)) links.Add(new(url, Clip(Readable(anchor), 250), rule, selector, links.Count, kind));
            }
            catch (Exception r) when (r is UriFormatException or ProgrammaticPolicyException) { warnings.Add("unsafe_link_ignored"); }
        }
        // An accepted endpoint is recorded three ways: as a candidate for the final record, as an
        // endpoint claim and as a protocol_candidate link. The first candidate becomes the
        // record's endpoint.
        void Endpoint(string value, string selector, string? scope = null, string rule = "explicit_mcp_config")
        {
            try { var endpoint = ProgrammaticSafety.RequireUrl(value); endpoint_candidates.Add((endpoint, selector)); Claim("endpoint", endpoint, selector, rule, scope); Link(endpoint, "MCP server", selector, rule, "protocol_candidate"); }
            catch (ProgrammaticPolicyException) { warnings.Add("unsafe_endpoint"); }
        }
        // If Sanitize changed the text, offsets no longer match the original, so BodySelector
        // reports every range as unavailable.
        var (working, sanitized) = ProgrammaticSafety.Sanitize(read.Text);
        var transformed = !string.Equals(working, read.Text, StringComparison.Ordinal);
        if (transformed) warnings.Add("artifact_character_ranges_unavailable_after_parser_redaction");
        if (sanitized) warnings.Add("redacted_source"); if (read.Truncated) warnings.Add("source_incomplete");
        // type moves from unknown to api_related or packaged_mcp_server in Package, and to
        // remote_mcp once any endpoint is found.
        string? title = null, description = null, title_selector = null, description_selector = null; var declared_tools = new JsonArray(); string type = "unknown"; var auth = new HashSet<string>(StringComparer.Ordinal); string pricing = "unknown", access = "unknown"; var structured = false; var is_container = false; var document_service = false; DocumentView? view = null;
        string BodySelector(int index, int length) => transformed ? "unavailable:artifact_range_after_parser_redaction" : "chars:" + index + ":" + length;
        // Accepts only names of 1 to 100 letters, digits, '_', '.' or '-'. A tool is listed once
        // per identical content, but a claim is emitted for every occurrence; input and output
        // schemas are copied from a JSON declaration when present.
        void CollectToolDeclaration(string name, string? detail, string selector, JsonObject? declaration = null)
        {
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_.-]{1,100}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return;
            var tool = new JsonObject { ["name"] = name, ["description"] = detail is null ? null : Clip(Readable(detail), 1_000), ["metadata_kind"] = "tools", ["source_kind"] = "documentation_declaration", ["source_id"] = source.SourceId, ["source_version"] = source.SourceVersion, ["selector"] = selector };
            foreach (var key in new[] { "inputSchema", "outputSchema" })
                if (declaration?[key] is JsonObject schema) tool[key] = schema.DeepClone();
            if (!declared_tools.Any(t => JsonNode.DeepEquals(t, tool))) declared_tools.Add(tool);
            Claim("tool_declaration", tool.DeepClone(), selector, "explicit_documented_tool");
        }
        // Names the section an offset lies in: the nearest preceding body heading element, else
        // the last Markdown heading before it in Body, else 'unspecified', clipped to 120
        // characters.
        string Section(int offset)
        {
            var heading = view!.Elements.LastOrDefault(h => h.Name.Length == 2 && h.Name[0] == 'h' && !h.InHead && h.Start < offset);
            if (heading is not null) return Clip(Readable(view.Content[heading.ContentStart..heading.ContentEnd]), 120);
            var markdown_heading = Regex.Matches(view.Body[..offset], @"(?m)^#{1,6}\s+([^\r\n]+)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Cast<Match>().LastOrDefault();
            return markdown_heading is null ? "unspecified" : Clip(Readable(markdown_heading.Groups[1].Value), 120);
        }
        // Reads one block of prose for endpoint, authentication and pricing statements; blocks
        // under 5 or over 4,000 readable characters are ignored.
        void Semantics(string raw, string selector, string section)
        {
            var value = Readable(raw); if (value.Length is < 5 or > 4_000) return;
            // A method counts only if no negation word precedes it within 40 characters of the
            // same sentence: 'We do not support OAuth' is not affirmed.
            bool Affirmed(string method) => !Regex.IsMatch(value, @"\b(?:does not|do not|not|never|cannot|unsupported)\b[^.!?]{0,40}\b" + method + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            var scope = section == "unspecified" ? null : section;
            // Endpoint phrases are only read on pages ExplicitDocumentService accepted; a trailing
            // '.' or ',' is trimmed because sentence punctuation ends up attached to the URL.
            if (document_service) foreach (Match match in Regex.Matches(value, @"\b(?:read-(?:write|only)\s+access\s+(?:is\s+)?provided\s+through|MCP\s+(?:server|endpoint)\s+(?:is\s+)?(?:available|accessible)\s+at)\s+(?<url>https?://[^\s<>]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Endpoint(match.Groups["url"].Value.TrimEnd('.', ','), selector);
            // Any authentication wording yields an excerpt claim; each specific method needs a
            // stated usage pattern, and 'no authentication required' skips the negation check.
            if (Regex.IsMatch(value, @"\b(authenticat\w*|OAuth(?:2)?|API key|bearer token)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            {
                Claim("authentication_excerpt", Clip(value, 400), selector, "explicit_authentication_text", scope);
                if (Regex.IsMatch(value, @"\b(?:no authentication (?:is )?required|authentication is not required|does not require authentication|without authentication|keyless[^.!?]{0,80}without (?:sign-in|an? API key))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) auth.Add("none_declared");
                if (Affirmed("OAuth") && Regex.IsMatch(value, @"\b(?:uses?|supports?|with)\s+OAuth(?:\s*2(?:\.\d+)?)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) auth.Add("oauth");
                if (Affirmed("API key") && Regex.IsMatch(value, @"\bauthenticat\w*\s+(?:directly\s+)?(?:with|via|using)\s+(?:an?\s+)?(?:[A-Za-z]+\s+)?API key\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) auth.Add("api_key");
                if (Affirmed("bearer token") && Regex.IsMatch(value, @"\bauthenticat\w*\s+(?:directly\s+)?(?:with|via|using)\s+(?:a\s+)?bearer token\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) auth.Add("bearer_token");
            }
            // Plan wording, or a currency sign directly before a digit as in '$5', marks a pricing
            // excerpt.
            if (Regex.IsMatch(value, @"\b(?:free (?:plan|account|tier|trial|to start)|paid (?:plan|account|tier)|per (?:seat|month|year)|pricing)\b|[$€£]\s*\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Claim("pricing_excerpt", Clip(value, 400), selector, "explicit_pricing_text", scope);
        }
        // Reads up to 100 body rows of a table whose first row is the header. Price rows give
        // prices per plan column; in a Feature-headed table containing a price row, every row
        // gives feature values per plan; under an authentication section rows are read as prose
        // and, in a Mode table, as auth methods. Tool rows are checked separately.
        void Table(string[] header, IEnumerable<(string[] Cells, string Selector)> rows, string section)
        {
            var values = rows.Take(100).ToArray();
            var pricing_matrix = header.Length > 1 && header[0].Equals("Feature", StringComparison.OrdinalIgnoreCase) && values.Any(row => row.Cells.Length > 1 && PriceLabel(row.Cells[0]));
            foreach (var (cells, selector) in values)
            {
                if (cells.Length < 2) continue;
                // Columns pair up to the shorter of header and row, and the plan header becomes
                // the scope: header ['Feature','Free','Pro'] with row ['Price','$0','$20'] gives
                // two claims, scoped Free and Pro.
                if (PriceLabel(cells[0])) { for (var i = 1; i < Math.Min(header.Length, cells.Length); i++) Claim("pricing_excerpt", new { plan = header[i], price = cells[i] }, selector, "explicit_plan_price_table", header[i]); }
                else if (pricing_matrix) { for (var i = 1; i < Math.Min(header.Length, cells.Length); i++) Claim("pricing_excerpt", new { plan = header[i], feature = cells[0], value = cells[i] }, selector, "explicit_plan_feature_table", header[i]); }
                else if (Regex.IsMatch(section, @"\b(?:authentication|authorization)\b|认证", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                {
                    // The section is narrowed by the row's first cell, so claims from different
                    // rows keep separate scopes.
                    var table_section = section + ":" + cells[0];
                    var row_text = string.Join(" | ", cells);
                    Semantics(row_text, selector, table_section);
                    if (header[0].Equals("Mode", StringComparison.OrdinalIgnoreCase))
                    {
                        // keyless counts as none_declared only if the row also says 'without
                        // sign-in' or 'without authentication'.
                        var method = cells[0].ToLowerInvariant() switch { "oauth" => "oauth", "api key" => "api_key", "bearer token" => "bearer_token", "basic" => "basic", "keyless" when Regex.IsMatch(row_text, @"\bwithout (?:sign-in|authentication)(?: or (?:an? )?API key)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) => "none_declared", _ => null };
                        // A method is skipped when the other cells call it unsupported,
                        // unavailable or disabled.
                        if (method is not null && !Regex.IsMatch(string.Join(" | ", cells.Skip(1)), @"\b(?:not supported|unsupported|not available|unavailable|disabled)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                        {
                            auth.Add(method); Claim("auth_methods", method, selector, "explicit_authentication_table", table_section);
                            // Words directly before 'header', as in 'Authorization header', are
                            // claimed as header names.
                            foreach (Match name in Regex.Matches(row_text, @"\b(?<name>[A-Za-z][A-Za-z0-9-]{0,99})\s+header\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Claim("authentication_header_name", name.Groups["name"].Value, selector, "explicit_authentication_table", table_section);
                        }
                    }
                }
                // Tool rows need a tools section and a first header of Tool or Name. The
                // description column is the first header matching description, use-it-for or
                // purpose; when none or column 0 matches, column 1 is used, clamped to the row's
                // last cell, so header [Name, Args, Description] on a two-cell row reads cell 1.
                if (Regex.IsMatch(section, @"\b(?:available tools|tools)\b|工具", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) && Regex.IsMatch(header[0], @"^(?:tool|name)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                    CollectToolDeclaration(cells[0], cells[Math.Min(Array.FindIndex(header, h => Regex.IsMatch(h, "description|use it for|purpose", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) is < 1 ? 1 : Array.FindIndex(header, h => Regex.IsMatch(h, "description|use it for|purpose", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))), cells.Length - 1)], selector);
            }
        }
        // Recursive walk over one parsed config. mcpContext is true once inside a server entry and
        // enables URL, command and header reading; tools are read in that context or when the
        // source or object says MCP. The timer is checked on every call, recursive ones included.
        void Package(JsonNode root, string pointer, bool mcpContext = false)
        {
            if (timer.Elapsed > TimeSpan.FromSeconds(2)) throw new ProgrammaticPolicyException("parse_time_limit");
            if (root is not JsonObject o) return; var info = o["info"] as JsonObject;
            // Title and description are taken only while unset, so the first config walked wins,
            // and within it the outer object before nested servers; name beats title, which beats
            // info.title.
            if (title is null)
            {
                foreach (var key in new[] { "name", "title" })
                {
                    var value = String(o[key]); if (value is not null) { title = value; title_selector = pointer + "/" + key; break; }
                }
                if (title is null)
                {
                    var value = String(info?["title"]);
                    if (value is not null)
                    {
                        title = value;
                        title_selector = pointer + "/info/title";
                    }
                }
            }
            if (description is null && String(o["description"]) is { } object_description) { description = object_description; description_selector = pointer + "/description"; }
            else if (description is null && String(info?["description"]) is { } descr) { description = descr; description_selector = pointer + "/info/description"; }
            if (mcpContext || source.ResourceType == "remote_mcp" || String(o["protocol"]) == "mcp")
            {
                // Tools without a string name are skipped; the whole tool object is passed so its
                // schemas are kept.
                if (o["tools"] is JsonArray tools) for (var index = 0; index < tools.Count; index++) if (tools[index] is JsonObject tool) { var name = String(tool["name"]); if (name is not null) CollectToolDeclaration(name, String(tool["description"]), pointer + "/tools/" + index, tool); }
            }
            // OpenAPI documents and WebAPI objects mark the record as API-related and structured.
            if (o["openapi"] is not null || String(o["@type"]) == "WebAPI") { type = "api_related"; structured = true; Claim("resource_type", type, pointer, "explicit_openapi_or_WebAPI"); }
            if (((o["mcpServers"] ?? o["mcp_servers"]) as JsonObject) is { } mservers)
            {
                // With several servers the object is a container: their URLs become protocol links
                // but not endpoints. A single server is walked as that server, in MCP context.
                if (mservers.Count > 1) { is_container = true; foreach (var kv in mservers) if (kv.Value is JsonObject ss && (String(ss["url"]) ?? String(ss["serverUrl"])) is { } ep) Link(ep, kv.Key, pointer + "/mcpServers/" + Pointer(kv.Key), "config_record", "protocol_candidate"); }
                else foreach (var kv in mservers) if (kv.Value is not null) Package(kv.Value, pointer + "/mcpServers/" + Pointer(kv.Key), true);
            }
            // A servers array outside OpenAPI also marks a container, and the walk stops here, so
            // remotes, auth and pricing on the same object are not read.
            if (o["servers"] is JsonArray && o["openapi"] is null) { is_container = true; return; }
            // A servers object is walked only in MCP context; each entry is walked as a server and
            // the walk stops.
            if (o["servers"] is JsonObject mcp_servers && (mcpContext || source.ResourceType == "remote_mcp" || String(o["protocol"]) == "mcp")) { foreach (var kv in mcp_servers) if (kv.Value is not null) Package(kv.Value, pointer + "/servers/" + Pointer(kv.Key), true); return; }
            // remotes are read only for remote_mcp sources; each string url becomes an endpoint
            // and its type a transport claim scoped by the validated URL. An invalid URL has
            // already warned inside Endpoint, so the transport claim is dropped silently.
            if (o["remotes"] is JsonArray remotes && source.ResourceType == "remote_mcp")
            {
                for (var index = 0; index < remotes.Count; index++)
                    if (remotes[index] is JsonObject remote && String(remote["url"]) is { } remote_url)
                    {
                        Endpoint(remote_url, pointer + "/remotes/" + index + "/url");
                        if (String(remote["type"]) is { } remote_type)
                            try { Claim("transport", remote_type, pointer + "/remotes/" + index + "/type", "explicit_mcp_remote_transport", ProgrammaticSafety.RequireUrl(remote_url)); } catch (ProgrammaticPolicyException) { }
                    }
                structured = true;
            }
            if (mcpContext)
            {
                structured = true;
                // url takes precedence; serverUrl is read only when url is not a string.
                if (String(o["url"]) is { } direct_url) Endpoint(direct_url, pointer + "/url");
                else if (String(o["serverUrl"]) is { } alias_url) Endpoint(alias_url, pointer + "/serverUrl");
                // A launcher command is parsed as a bridge, with non-string args read as empty
                // strings, and the endpoints it reports are recorded under the args pointer. With
                // no bridge endpoint and none found so far the record is typed
                // packaged_mcp_server; a later endpoint still turns it into remote_mcp at the end.
                if (String(o["command"]) is { } command) { var rawArgs = o["args"] as JsonArray; var ca = rawArgs is null ? Array.Empty<string>() : rawArgs.Select(n => String(n) ?? "").ToArray(); var br = ParseBridge(command, ca); bridges.Add(br); foreach (var endpoint in br.RemoteEndpoints) Endpoint(endpoint, pointer + "/args"); if (br.RemoteEndpoints.Length == 0 && endpoint_candidates.Count == 0) type = "packaged_mcp_server"; if (br.State == "bridge_parse_unknown") warnings.Add("bridge_parse_unknown"); }
                // Only header names are claimed, never values. An Authorization header, or a name
                // containing api-key, marks access as auth_required with method other_explicit.
                if (o["headers"] is JsonObject headers) foreach (var header in headers) { Claim("authentication_header_name", header.Key, pointer + "/headers/" + Pointer(header.Key), "explicit_header_name"); if (header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) || header.Key.Contains("api-key", StringComparison.OrdinalIgnoreCase)) { auth.Add("other_explicit"); access = "auth_required"; } }
            }
            // Unrecognised auth types map to unknown; access becomes auth_required for any known
            // method except none.
            if (o["auth"] is JsonObject a) { var auth_type = String(a["type"]); var mapped = auth_type switch { "oauth" or "oauth2" => "oauth", "api_key" => "api_key", "bearer" => "bearer_token", "basic" => "basic", "none" => "none_declared", _ => "unknown" }; auth.Add(mapped); Claim("auth_methods", mapped, pointer + "/auth/type", "explicit_auth_type"); if (mapped is not ("unknown" or "none_declared")) access = "auth_required"; }
            // A recognised pricing type or model is stored and claimed; otherwise the raw pricing
            // object is kept as an excerpt. Unlike title and description, a later config
            // overwrites pricing.
            if (o["pricing"] is JsonObject p) { var raw = String(p["type"]) ?? String(p["model"]); var mapped = raw switch { "free" => "free_declared", "paid" => "paid_declared", "freemium" or "free_tier" => "freemium_declared", "usage_based" => "usage_based_declared", _ => "unknown" }; pricing = mapped; Claim(pricing == "unknown" ? "pricing_excerpt" : "pricing", pricing == "unknown" ? p.ToJsonString() : pricing, pointer + "/pricing", "explicit_pricing_object", String(p["scope"])); }
        }
        // A row's cells are the td and th elements whose Parent is that row; the row selector
        // spans the whole row element.
        string Cell(HtmlElement cell) => Readable(view!.Content[cell.ContentStart..cell.ContentEnd]);
        (string[] Cells, string Selector) Row(HtmlElement row) => (view!.Elements.Where(cell => cell.Parent == row.Start && cell.Name is "td" or "th").Select(Cell).ToArray(), BodySelector(row.Start, row.End - row.Start));
        (string[] Cells, string Selector) MarkdownRow(Capture row) => (MarkdownCells(row.Value), BodySelector(row.Index, row.Length));
        try
        {
            // View shares the parse timer, so a slow scan counts against the same two seconds.
            view = View(working, timer); warnings.AddRange(view.Warnings);
            document_service = ExplicitDocumentService(view);
            // Collection order sets title and description priority: the whole text as JSON first,
            // then fences, then JSON-LD, then pre blocks. For HTML or Markdown this first parse
            // fails and is ignored.
            try { if (JsonNode.Parse(working, null, new() { MaxDepth = 48 }) is { } top) structured_configs.Add((top, "$")); } catch (JsonException) { }
            foreach (Match fence in Fences(view.Content))
            {
                var language = fence.Groups[1].Value.ToLowerInvariant(); var content = fence.Groups[2];
                // Oversized fences are skipped with a warning instead of parsed.
                if (content.Length > 131_072) { warnings.Add("config_block_limit"); continue; }
                try
                {
                    JsonNode? root = language is "yaml" or "yml" ? ConfigLines(content.Value, false) : language == "toml" ? ConfigLines(content.Value, true) : JsonNode.Parse(content.Value, null, new() { MaxDepth = 48 });
                    if (root is not null) structured_configs.Add((root, BodySelector(content.Index, content.Length) + "#$"));
                } catch (JsonException) { warnings.Add("config_parse_failed"); }
            }
            // JSON-LD text is entity-decoded before parsing.
            foreach (var script in view.JsonLd)
                try { JsonNode? root = JsonNode.Parse(System.Net.WebUtility.HtmlDecode(script.Text)); if (root is not null) structured_configs.Add((root, BodySelector(script.Offset, script.Text.Length) + "#$")); }
                catch (JsonException) { warnings.Add("jsonld_parse_failed"); }
            foreach (var element in view.Elements.Where(e => e.Name == "pre" && !e.InHead))
            {
                if (element.ContentEnd - element.ContentStart > 131_072) { warnings.Add("config_block_limit"); continue; }
                // pre content is stripped of tags and decoded first, so JSON inside highlighted
                // markup can still parse; failures here add no warning, unlike fences.
                try { JsonNode? root = JsonNode.Parse(Clean(view.Content[element.ContentStart..element.ContentEnd]), null, new() { MaxDepth = 48 }); if (root is not null) structured_configs.Add((root, BodySelector(element.ContentStart, element.ContentEnd - element.ContentStart) + "#$")); } catch (JsonException) { }
            }
            // Each config is walked on its own; an ArgumentException drops only that config, with
            // a warning.
            foreach (var (root, pointer) in structured_configs) try { Package(root, pointer); } catch (ArgumentException) { warnings.Add("duplicate_or_invalid_json_object"); }
            // Without a config title, the first body h1 is used, then the title element, then the
            // first '# ' Markdown heading in Body.
            var heading = view.Elements.FirstOrDefault(e => e.Name == "h1" && !e.InHead) ?? view.Elements.FirstOrDefault(e => e.Name == "title");
            if (title is null && heading is not null) { title = Readable(view.Content[heading.ContentStart..heading.ContentEnd]); title_selector = BodySelector(heading.ContentStart, heading.ContentEnd - heading.ContentStart); }
            if (title is null && Regex.Match(view.Body, @"(?m)^#\s+([^\r\n]+)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) is { Success: true } markdown_title) { title = Readable(markdown_title.Groups[1].Value); title_selector = BodySelector(markdown_title.Groups[1].Index, markdown_title.Groups[1].Length); }
            // The first meta with name=description or property=og:description fills the
            // description if nothing earlier did; its selector spans the meta tag.
            foreach (var e in view.Elements.Where(e => e.Name == "meta"))
            {
                var a = Attributes(e.Attributes); if (a.GetValueOrDefault("name")?.Equals("description", StringComparison.OrdinalIgnoreCase) != true && a.GetValueOrDefault("property")?.Equals("og:description", StringComparison.OrdinalIgnoreCase) != true) continue;
                if (description is null) { description = global::System.Net.WebUtility.HtmlDecode(a.GetValueOrDefault("content") ?? ""); description_selector = BodySelector(e.Start, e.End - e.Start); }
            }
            // Anchor text is read from Content, where nested tags are already blanked.
            foreach (var element in view.Elements.Where(e => e.Name == "a" && !e.InHead))
              if (Attributes(element.Attributes).TryGetValue("href", out var href)) Link(href, view.Content[element.ContentStart..element.ContentEnd], BodySelector(element.Start, element.End - element.Start), "html_anchor");
            // Markdown links are matched on Body, so fenced or preformatted examples produce no
            // links.
            foreach (Match m in Matches(view.Body, @"\[([^\]]+)\]\(([^\s)]+)(?:\s+[^)]*)?\)")) Link(m.Groups[2].Value, m.Groups[1].Value, BodySelector(m.Index, m.Length), "markdown_link");
            var markup_free = view.Body;
            // A bare URL becomes an endpoint only when up to 60 preceding characters on its line
            // end with a label such as 'Hosted MCP server: ' or 'Remote MCP endpoint is '; a URL
            // in running prose is left to the link passes.
            foreach (Match m in Matches(markup_free, "https?://[^\\s<>\"')]+")) { var before = markup_free[Math.Max(0, m.Index - 60)..m.Index]; before = before[(before.LastIndexOf('\n') is var index && index >= 0 ? index + 1 : 0)..]; if (Regex.IsMatch(before, @"(?:(?:remote|hosted)\s+)?MCP\s+(?:server\s+URL|endpoint|server)\s*(?::|is|at|=)\s*$|(?:远程|托管)?MCP\s*(?:服务地址|端点)\s*[:：=]\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Endpoint(m.Value, BodySelector(m.Index, m.Length)); }
            var display_text = Readable(view.Body);
            // On single-service pages, the first 128 list items are checked for 'Connect to <url>,
            // which only exposes read tools', which yields an endpoint scoped read-only.
            if (document_service)
                { foreach (var block in view.Elements.Where(e => e.Name == "li" && !e.InHead).Take(128)) { var text = Readable(view.Content[block.ContentStart..block.ContentEnd]); foreach (Match phrase in Regex.Matches(text, @"\bConnect\s+to\s+(?<url>https?://[^\s<>""'),;]+)\s*,\s*which\s+only\s+(?:ever\s+)?exposes?\s+read tools\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) Endpoint(phrase.Groups["url"].Value, BodySelector(block.ContentStart, block.ContentEnd - block.ContentStart), "read-only", "explicit_mcp_access_declaration"); } }
            // For non-JSON text, the first 128 body paragraphs supply a fallback description and
            // feed Semantics with their section. When the text does not start with '<', up to 128
            // plain Markdown lines that are not headings, quotes, list items, code, tags or table
            // rows are read as paragraphs too.
            if (!working.TrimStart().StartsWith('{') && !working.TrimStart().StartsWith('[')) { foreach (var element in view.Elements.Where(e => e.Name == "p" && !e.InHead).Take(128)) { var text = view.Content[element.ContentStart..element.ContentEnd]; if (description is null && Readable(text).Length > 0) { description = Readable(text); description_selector = BodySelector(element.ContentStart, element.ContentEnd - element.ContentStart); } Semantics(text, BodySelector(element.ContentStart, element.ContentEnd - element.ContentStart), Section(element.Start)); } if (!working.TrimStart().StartsWith('<')) foreach (Match match in Regex.Matches(markup_free, @"(?m)^(?![\t ]*(?:#|>|[-*]|\d+\.|`|<|\|))[^\S\r\n]*(?<body>[^\r\n]{5,})\r?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Cast<Match>().Take(128)) { var capture = match.Groups["body"]; if (description is null) { description = Readable(capture.Value); description_selector = BodySelector(capture.Index, capture.Length); } Semantics(capture.Value, BodySelector(capture.Index, capture.Length), Section(capture.Index)); }
                // Up to 16 HTML tables; rows are tr elements directly under the table, and 101 are
                // taken as header plus 100 rows. A table needs a second row and a header of at
                // least two cells.
                foreach (var table in view.Elements.Where(e => e.Name == "table" && !e.InHead).Take(16)) { var rows = view.Elements.Where(e => e.Name == "tr" && e.Parent == table.Start).Take(101).Select(Row).ToArray(); if (rows.Length > 1 && rows[0].Cells.Length > 1) Table(rows[0].Cells, rows.Skip(1), Section(table.Start)); }
                // Markdown tables need a header row, a dashed separator and at least one body row;
                // up to 16 are read.
                foreach (Match table in Regex.Matches(markup_free, @"(?m)^(?<header>\|[^\r\n]+\|)\r?\n[\t ]*\|?[\t ]*:?-{2,}[^\r\n]*(?:\r?\n(?<row>\|[^\r\n]+\|))+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Take(16)) Table(MarkdownCells(table.Groups["header"].Value), table.Groups["row"].Captures.Cast<Capture>().Select(MarkdownRow), Section(table.Index)); }
            // A page counts as blocked when its title starts like a sign-in, error or wait page,
            // or when short visible text asks to enable JavaScript or log in.
            var blocked = Regex.IsMatch(title ?? "", @"^(sign in|log in|access denied|just a moment|error|404)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) || (display_text.Length < 160 && Regex.IsMatch(display_text, @"enable javascript|please log in|access denied", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            // Blocked pages, and near-empty pages without any config, return only title, summary,
            // links, bridges and warnings, with the final flag false.
            if (blocked || (display_text.Length < 3 && structured_configs.Count == 0)) { warnings.Add("insufficient_or_restricted_body"); return new(new() { Title = title, Summary = description }, links.ToArray(), bridges.ToArray(), warnings.Distinct().ToArray(), false); }
        }
        catch (ProgrammaticPolicyException exception) when (exception.Code == "parse_time_limit") { return SourceTimeout(source, "parse_time_limit").Result; }
        catch (RegexMatchTimeoutException) { return SourceTimeout(source, "regex_match_timeout").Result; }
        catch (JsonException) { warnings.Add("parse_failed_bounded"); }
        // Any endpoint, from configs or prose, overrides the type chosen earlier.
        if (endpoint_candidates.Count > 0) type = "remote_mcp";
        // FirstOrDefault on the tuple list yields a default tuple, so Endpoint is null when
        // nothing was found.
        var endpoint = endpoint_candidates.FirstOrDefault().Endpoint;
        // E1 needs a remote endpoint, an owner-verified source with identity key and evidence
        // reference, and a complete read; anything else is E0.
        var evidence = type == "remote_mcp" && source.OwnerVerified && source.StrongIdentityKey is not null && source.OwnerEvidenceRef is not null && !read.Truncated ? "E1" : "E0";
        // An empty method set is reported as unknown rather than empty.
        if (auth.Count == 0) auth.Add("unknown");
        // A missing title falls back to the source's title, which has no selector and so produces
        // no title claim.
        title = string.IsNullOrWhiteSpace(title) ? source.Title : Clip(Readable(title), 250);
        description = string.IsNullOrWhiteSpace(description) ? null : Clip(Readable(description), 400);
        if (title_selector is not null) Claim("title", title, title_selector, "title_priority");
        if (description is not null && description_selector is not null) Claim("summary", description, description_selector, "original_excerpt");
        // Organizable needs a complete read plus some evidence: structured config, an endpoint, a
        // service page, or an authentication, pricing or tool claim.
        var data = new ProgrammaticParsedData { Title = title, Summary = description, ResourceType = type, Endpoint = endpoint, EvidenceLevel = evidence, AccessStatus = access, AuthMethods = auth.ToArray(), Pricing = pricing, SemanticCategory = type == "unknown" ? "unknown" : type, Organizable = !read.Truncated && (structured || endpoint_candidates.Count > 0 || document_service || claims.OfType<JsonObject>().Any(c => String(c["field"]) is "authentication_excerpt" or "pricing_excerpt" or "tool_declaration")), Capabilities = declared_tools, Claims = claims, Warnings = warnings.Distinct().ToArray() };
        // The final flag is false for containers and otherwise needs structure, a description or
        // an endpoint.
        return new(data, links.ToArray(), bridges.ToArray(), warnings.Distinct().ToArray(), !is_container && (structured || description is not null || endpoint_candidates.Count > 0));
    }

    /// <summary>
    /// Reads name=value pairs with double, single or no quotes into a case-insensitive map; a later
    /// duplicate overwrites an earlier one, and attributes without a value are left out.
    /// </summary>
    private static Dictionary<string, string> Attributes(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Matches(text, "([a-zA-Z_:][-a-zA-Z0-9_:.]*)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))")) result[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
        return result;
    }
    /// <summary>
    /// Minimal line reader that turns a YAML or TOML fence into an object whose mcpServers map
    /// holds flat string fields per server; unrecognised lines are skipped, never an error, so a
    /// result is always returned. TOML reads [mcp_servers.NAME] tables and key = "value" lines;
    /// YAML starts after an mcpServers: or mcp_servers: line.
    /// </summary>
    private static JsonObject ConfigLines(string text, bool toml)
    {
        var root = new JsonObject(); var servers = new JsonObject(); root["mcpServers"] = servers; JsonObject? current = null; var yamlServers = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim(); if (line.Length == 0 || line.StartsWith('#')) continue;
            if (toml)
            {
                var table = Regex.Match(line, @"^\[mcp_servers\.([^\]]+)\]$", RegexOptions.CultureInvariant);
                if (table.Success) { current = new(); servers[table.Groups[1].Value] = current; continue; }
                // TOML lines before the first server table, and values that are not double-quoted
                // strings, such as args arrays, are ignored.
                if (current is null) continue;
                var assignment = Regex.Match(line, @"^([a-zA-Z_]+)\s*=\s*""([^""]*)""\s*$", RegexOptions.CultureInvariant);
                if (assignment.Success) current[assignment.Groups[1].Value] = assignment.Groups[2].Value;
                continue;
            }
            // Once the servers key is seen, every later line is read as server entries; the mode
            // is never left.
            if (line == "mcpServers:" || line == "mcp_servers:") { yamlServers = true; continue; }
            if (!yamlServers) continue;
            // Indentation is counted from the untrimmed line, so a tab counts as one column.
            var indent = raw.Length - raw.TrimStart().Length;
            // Example: '  weather:' starts server weather, and a following '    command: npx' sets
            // its command to npx.
            if (indent == 2 && line.EndsWith(':')) { current = new(); servers[line[..^1]] = current; continue; }
            if (current is null || indent < 4) continue;
            var separator = line.IndexOf(':');
            if (separator <= 0) continue;
            // The key ends at the first colon, so a value containing colons stays whole;
            // surrounding quotes are trimmed.
            var key = line[..separator].Trim(); var value = line[(separator + 1)..].Trim().Trim('"', '\'');
            // Empty values, such as 'args:' opening a nested list, are skipped.
            if (value.Length > 0) current[key] = value;
        }
        return root;
    }
}
