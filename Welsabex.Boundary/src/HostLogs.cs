using System.Collections.Immutable;
namespace Welsabex.Boundary;
/// <summary>
/// A bounded set of host logs. Once the capacity is exceeded the oldest entries
/// are dropped and added to the lost count.
/// </summary>
internal sealed class HostLogBuffer {
    internal const int Capacity = 16;
    private readonly object _gate = new();
    private readonly Queue<HostLog> _logs = new();
    private long _dropped;
    internal void Add(HostLogSet logs) {
        lock (_gate) {
            // Losses the incoming set already had are added, so the total counts every message
            // never kept.
            _dropped += logs.Dropped;
            foreach (var item in logs.Logs) {
                _logs.Enqueue(item);
                // Trimming after each enqueue keeps at most Capacity entries. An empty buffer
                // given 20 logs with Dropped 3 keeps the last 16 and ends with a lost count of 7.
                if (_logs.Count > Capacity) {
                    _logs.Dequeue();
                    _dropped++;
                }
            }
        }
    }
    internal HostLogSet Snapshot() {
        lock (_gate) {
            // The copy is taken under the lock, so later adds never change the returned set.
            var copy = _logs.ToImmutableArray();
            return new HostLogSet(copy, _dropped);
        }
    }
}
/// <summary>
/// Host diagnostics that survive a dispose and rebuild. It retains no adapter,
/// handler, or client state.
/// </summary>
public sealed class RetiredHostLogs {
    private readonly HostLogBuffer _logs = new();
    private int _reconciles;
    public void Add(WelsabexSyncClient client) {
        ArgumentNullException.ThrowIfNull(client);
        _logs.Add(client.HostLogs);
        // Interlocked pairs with the Volatile.Read in ReconcilesWith.
        Interlocked.Add(ref _reconciles, client.ReconcilesAsked);
    }
    internal HostLogSet With(WelsabexSyncClient? current) =>
        current is null ? _logs.Snapshot() : _logs.Snapshot().Then(current.HostLogs);
    internal int ReconcilesWith(WelsabexSyncClient? current) =>
        Volatile.Read(ref _reconciles) + (current?.ReconcilesAsked ?? 0);
}
