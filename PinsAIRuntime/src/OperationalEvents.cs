using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Pins.AI.Runtime;

public sealed record OperationalEvent(DateTimeOffset Time, LogLevel Level, string Message);

/// <summary>
/// The runtime's operational event log: the newest 128 events are kept, and every reader gets each
/// event recorded after it started reading.
/// </summary>
public sealed class OperationalEvents
{
    private readonly Queue<OperationalEvent> recent = new();
    private readonly List<Channel<OperationalEvent>> readers = [];

    public void Record(LogLevel level, string message)
    {
        var item = new OperationalEvent(DateTimeOffset.UtcNow, level, message);
        lock (recent)
        {
            recent.Enqueue(item);
            if (recent.Count > 128) recent.Dequeue();
            foreach (var reader in readers) reader.Writer.TryWrite(item);
        }
    }

    /// <summary>Newest last.</summary>
    public OperationalEvent[] Recent(int count) { lock (recent) return recent.TakeLast(count).ToArray(); }

    public async IAsyncEnumerable<OperationalEvent> ReadAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        // A reader that falls behind loses its oldest unread events rather than holding memory.
        var channel = Channel.CreateBounded<OperationalEvent>(new BoundedChannelOptions(128) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (recent) readers.Add(channel);
        try { await foreach (var item in channel.Reader.ReadAllAsync(ct)) yield return item; }
        finally { lock (recent) readers.Remove(channel); }
    }
}
