/*
 * Hands out one shared gate per catalog database path and lets callers hold it as a reentrant
 * lock. Both For overloads resolve a path ending in catalog.sqlite and share one instance per
 * path, compared case-insensitively. Enter takes a monitor lock and returns a scope whose Dispose
 * releases it. Only the outermost entry on a thread counts toward active and MaxActive and reports
 * timestamps to ActivityObserver, whose exceptions are counted rather than thrown. A scope must be
 * disposed on the thread that entered, because both the monitor and the thread-local depth belong
 * to that thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace DaldeLio;

public sealed class ProgrammaticWriter {
    private static readonly ConcurrentDictionary<string, ProgrammaticWriter> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object sync = new();
    /// <summary>
    /// Monitor is reentrant, so a nested Enter on the same thread succeeds at once; only the step
    /// from depth 0 to 1 counts as outer.
    /// </summary>
    private readonly ThreadLocal<int> depth = new(() => 0);
    private int active, maxActive, activityObserverFailures;

    public int MaxActive => Volatile.Read(ref maxActive);
    public Action<string, long, long>? ActivityObserver { get; set; }
    public int ActivityObserverFailures => Volatile.Read(ref activityObserverFailures);

    public static ProgrammaticWriter For(string root) =>
        Gates.GetOrAdd(Path.Combine(ProgrammaticRunConfig.IsolatedPath(root),
            "catalog.sqlite"), _ => new());

    internal static ProgrammaticWriter For(ProgrammaticRunConfig config) {
        config.Validate();
        return Gates.GetOrAdd(Path.Combine(Path.GetFullPath(config.StorageRoot),
            "catalog.sqlite"), _ => new());
    }

    private void ObserveActivity(Action<string, long, long>? observer, string scope, long start, long end) {
        if (observer is null) return;
        try { observer(scope, start, end); }
        catch (Exception) { Interlocked.Increment(ref activityObserverFailures); }
    }

    public IDisposable Enter() {
        Monitor.Enter(sync);
        bool outer = depth.Value++ == 0;
        if (outer) {
            active++;
            maxActive = Math.Max(maxActive, active);
        }
        long waitEnded = outer ? Stopwatch.GetTimestamp() : 0;
        // The observer is captured at entry, so the callback that saw the start also receives the
        // hold report, even if the property changes meanwhile.
        Action<string, long, long>? observer = outer ? ActivityObserver : null;
        if (outer) ObserveActivity(observer, "writer_gate_started", waitEnded, waitEnded);
        return new Scope(this, waitEnded, observer);
    }

    private sealed class Scope(ProgrammaticWriter owner, long start, Action<string, long, long>? observer)
        : IDisposable {
        private bool closed;
        public void Dispose() {
            // A second Dispose returns early, so depth, active and the monitor are never released
            // twice.
            if (closed) return;
            closed = true;
            bool outer = owner.depth.Value-- == 1;
            long end = outer ? Stopwatch.GetTimestamp() : 0;
            if (outer) owner.active--;
            // The end time is taken while the lock is still held, but the observer is called after
            // release, so a slow observer does not keep other threads waiting.
            Monitor.Exit(owner.sync);
            if (outer) owner.ObserveActivity(observer, "writer_gate_hold_wall", start, end);
        }
    }
}
