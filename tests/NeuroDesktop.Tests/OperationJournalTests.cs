/*
 * Checks which entry OperationJournal offers for undo: the latest completed one, stepping back
 * through earlier completed ones as each is undone, and never one still pending or failed.
 */
using NeuroDesktop;
using Xunit;

namespace NeuroDesktop.Tests;

public class OperationJournalTests
{
    [Fact]
    public void UndoOffersTheLatestCompletedCopyUntilItIsUndone()
    {
        var journal = new OperationJournal();
        var first = journal.Begin(@"C:\Desk\a.txt", @"C:\Neuro\Documents\a.txt", "copy");
        journal.Complete(first);
        var second = journal.Begin(@"C:\Desk\b.png", @"C:\Neuro\Images\b.png", "copy");
        journal.Complete(second);

        var latest = journal.LastUndoable()!;
        Assert.Equal(second, latest.Id);
        Assert.Equal(@"C:\Desk\b.png", latest.Source);
        Assert.Equal(@"C:\Neuro\Images\b.png", latest.Destination);

        // Undoing the second makes the first the latest completed entry again, and undoing both
        // leaves nothing to offer.
        journal.MarkUndone(second);
        Assert.Equal(first, journal.LastUndoable()!.Id);
        journal.MarkUndone(first);
        Assert.Null(journal.LastUndoable());
    }

    [Fact]
    public void PendingAndFailedCopiesAreNeverOffered()
    {
        var journal = new OperationJournal();
        var done = journal.Begin("a", "b", "copy");
        journal.Complete(done);
        var failed = journal.Begin("c", "d", "copy");
        journal.Fail(failed, new IOException("The file operation could not be verified."));
        // Begun but never completed, this third entry is the newest, yet like the failed one it
        // must be skipped, so the answer is done.
        journal.Begin("e", "f", "copy");

        Assert.Equal(done, journal.LastUndoable()!.Id);
    }
}
