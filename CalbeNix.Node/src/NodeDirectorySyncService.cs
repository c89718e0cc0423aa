using System.Net.Http.Headers;
using Microsoft.Extensions.Hosting;

namespace CalbeNix.Node;

/// <summary>
/// The hosted service `serve` runs beside the dispatcher: every few seconds it asks
/// NodeDirectorySyncStore for the next queued card, availability, withdrawal or activity record
/// of each configured directory and delivers it with the record's own idempotency key and a
/// request proof signed by the node's publisher identity. On shutdown it makes one bounded pass
/// that may only send offline availability.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class NodeDirectorySyncService(PrivateNodeRoot root, NodeDirectorySyncStore store) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private const int EventsPerPass = 8;
    public string State { get; private set; } = "starting";
    public string? LastError { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        State = "running";
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await PassAsync(false, stoppingToken);
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        // Offline availability goes out once, within its own short budget, after the host asks to stop.
        using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await PassAsync(true, shutdown.Token); }
        catch (OperationCanceledException) { }
        State = "stopped";
    }

    private async Task PassAsync(bool shutdown, CancellationToken token)
    {
        NodeDirectoryTargetStatus[] targets;
        try { targets = store.Inspect().Targets; }
        catch (Exception error) when (error is NodeFault or IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            LastError = error is NodeFault fault ? fault.Code : "directory_sync_storage_unavailable";
            return;
        }
        foreach (var target in targets.Where(t => t.Enabled || t.WithdrawalRequested))
        {
            using var http = new HttpClient(NodeDirectoryTransport.CreateHandler())
            {
                BaseAddress = new Uri(target.BaseUrl), Timeout = TimeSpan.FromSeconds(10)
            };
            for (var sent = 0; sent < EventsPerPass; sent++)
            {
                var now = DateTimeOffset.UtcNow;
                DirectoryEvent? item;
                try
                {
                    item = store.Next(now, shutdown, target.BaseUrl) ?? (shutdown ? null : store.NextActivity(now, target.BaseUrl));
                }
                catch (Exception error) when (error is NodeFault or IOException or Microsoft.Data.Sqlite.SqliteException)
                {
                    LastError = error is NodeFault fault ? fault.Code : "directory_sync_storage_unavailable";
                    break;
                }
                if (item is null) break;
                // A row left in delivering by an earlier run is resent only while it is still wanted.
                if (item.Status == "delivering" && !store.PermittedRetry(item, now, shutdown))
                {
                    store.Quarantine(item, "retry_no_longer_permitted");
                    continue;
                }
                if (!await DeliverAsync(http, target.BaseUrl, item, token)) break;
            }
        }
    }

    /// <summary>
    /// True when the directory gave a final answer (accepted, or refused and quarantined); false
    /// when the outcome is unknown and the same row is tried again on a later pass.
    /// </summary>
    private async Task<bool> DeliverAsync(HttpClient http, string baseUrl, DirectoryEvent item, CancellationToken token)
    {
        var delivery = item.Delivery;
        var body = Convert.FromBase64String(delivery.BodyBase64);
        using var request = new HttpRequestMessage(new HttpMethod(delivery.Method), delivery.Path)
        {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("Idempotency-Key", delivery.Key);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            root.SignDirectoryRequest(delivery.Method, baseUrl.TrimEnd('/') + delivery.Path, body));
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                store.Complete(item, item.Cursor);
                LastError = null;
                return true;
            }
            // Throttling and server faults leave the outcome open; any other refusal is final.
            if (status is 408 or 429 or >= 500)
            {
                LastError = "directory_unavailable";
                return false;
            }
            store.Quarantine(item, "directory_rejected_" + status.ToString(System.Globalization.CultureInfo.InvariantCulture));
            LastError = "directory_rejected";
            return true;
        }
        catch (Exception error) when (error is HttpRequestException or IOException
            || error is OperationCanceledException && !token.IsCancellationRequested)
        {
            LastError = "directory_unavailable";
            return false;
        }
    }
}
