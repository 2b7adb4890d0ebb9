/*
 * Tests OutputStore's placeholder lifecycle: AppendPlaceholders adds pending entries and returns
 * their ids, Resolve fills translations by id, MarkErrorPlaceholder turns chosen entries into
 * error entries, and the store keeps only the newest 200.
 */
using Fenvoria.UI.Output;
using Xunit;

namespace Fenvoria.Tests;

public class OutputStoreTests
{
    [Fact]
    public void Resolve_FillsPendingEntriesById()
    {
        var store = new OutputStore();
        var ids = store.AppendPlaceholders(new[] { "一", "二" });
        Assert.All(store.Entries, e => Assert.True(e.IsPending));

        // The ids are passed in reverse order with matching translations, so the result shows
        // matching is by id, not by position.
        store.Resolve(new[] { ids[1], ids[0] }, new[] { "two", "one" });

        Assert.Equal(new[] { "one", "two" }, store.Entries.Select(e => e.Translation));
        Assert.All(store.Entries, e => Assert.False(e.IsPending));
    }

    [Fact]
    public void Resolve_WithLengthMismatchResolvesNothing()
    {
        var store = new OutputStore();
        var ids = store.AppendPlaceholders(new[] { "a", "b" });

        // Two ids with one translation: the whole call is ignored, leaving both entries pending
        // with empty text.
        store.Resolve(ids, new[] { "only one" });

        Assert.All(store.Entries, e => { Assert.True(e.IsPending); Assert.Equal("", e.Translation); });
    }

    [Fact]
    public void MarkErrorPlaceholder_MarksOnlyTheGivenEntries()
    {
        var store = new OutputStore();
        var ids = store.AppendPlaceholders(new[] { "a", "b" });

        store.MarkErrorPlaceholder(new[] { ids[0] }, "Out of balance", "Top up to continue.");

        var failed = store.Entries[0];
        Assert.True(failed.IsErrorPlaceholder);
        Assert.False(failed.IsPending);
        Assert.Equal("Out of balance", failed.ErrorTitle);
        Assert.Equal("Top up to continue.", failed.ErrorBody);
        Assert.True(store.Entries[1].IsPending);
        Assert.False(store.Entries[1].IsErrorPlaceholder);
    }

    [Fact]
    public void AppendPlaceholders_KeepsTheNewest200()
    {
        var store = new OutputStore();
        // 150 then 100 entries make 250; dropping the oldest 50 leaves old 50 first and new 99
        // last.
        store.AppendPlaceholders(Enumerable.Range(0, 150).Select(i => $"old {i}"));
        store.AppendPlaceholders(Enumerable.Range(0, 100).Select(i => $"new {i}"));

        Assert.Equal(200, store.Entries.Count);
        Assert.Equal("old 50", store.Entries[0].Original);
        Assert.Equal("new 99", store.Entries[^1].Original);
    }
}
