/*
 * Records the copies that ImportIntoNeuroAsync makes into the library, so that the files panel can
 * undo the latest one. Each entry opens as pending with Begin, then ends as completed or failed;
 * only a completed entry that has not been undone is offered by LastUndoable.
 */
namespace NeuroDesktop;

public sealed class OperationJournal
{
    private readonly List<Entry> _entries = new();

    public enum EntryState
    {
        Pending,
        Completed,
        Failed,
        Undone
    }

    public sealed class Entry
    {
        public Entry(Guid id, string source, string destination, string kind)
        {
            Id = id;
            Source = source;
            Destination = destination;
            Kind = kind;
        }

        public Guid Id { get; }
        public string Source { get; }
        public string Destination { get; }
        public string Kind { get; }
        public EntryState State { get; set; }
        public string? Error { get; set; }
    }

    public Guid Begin(string source, string destination, string kind)
    {
        var entry = new Entry(Guid.NewGuid(), source, destination, kind);
        _entries.Add(entry);
        return entry.Id;
    }

    public void Complete(Guid id) => SetState(id, EntryState.Completed);

    public void Fail(Guid id, Exception error)
    {
        SetState(id, EntryState.Failed);
        var entry = Find(id);
        if (entry is not null) entry.Error = error.Message;
    }

    public void MarkUndone(Guid id) => SetState(id, EntryState.Undone);

    /// <summary>
    /// The most recently begun entry that completed and was not undone since, or null.
    /// </summary>
    public Entry? LastUndoable() => _entries.LastOrDefault(entry => entry.State == EntryState.Completed);

    private Entry? Find(Guid id) => _entries.FirstOrDefault(entry => entry.Id == id);

    private void SetState(Guid id, EntryState state)
    {
        var entry = Find(id);
        if (entry is not null) entry.State = state;
    }
}
