/*
 * Tests TextDeduper.FilterNovel, which returns the trimmed lines not seen before and can list the
 * suppressed ones, and Reset, which forgets what was seen.
 */
using Fenvoria.Dedup;
using Xunit;

namespace Fenvoria.Tests;

public class TextDeduperTests
{
    [Fact]
    public void FilterNovel_KeepsNewLinesTrimmedAndSuppressesRepeats()
    {
        var deduper = new TextDeduper();
        Assert.Equal(new[] { "Hello there, traveller." }, deduper.FilterNovel(new[] { "  Hello there, traveller.  " }));

        var suppressed = new List<string>();
        // The first line differs from the earlier one only in case and punctuation and is
        // suppressed, and the second copy later in the same batch is dropped too, so repeats
        // within one batch count.
        var kept = deduper.FilterNovel(new[] { "HELLO THERE TRAVELLER", "A new line appears", "A new line appears" }, suppressed);

        Assert.Equal(new[] { "A new line appears" }, kept);
        Assert.Equal(new[] { "HELLO THERE TRAVELLER", "A new line appears" }, suppressed);
    }

    [Fact]
    public void FilterNovel_SuppressesNearDuplicatesButNotDifferentEndings()
    {
        var deduper = new TextDeduper();
        // This call only records the line; its result is not checked.
        deduper.FilterNovel(new[] { "The ancient door creaks open at midnight" });

        // Shared wording with another ending is a new sentence.
        Assert.Single(deduper.FilterNovel(new[] { "The ancient door creaks open at dawn" }));
        // One dropped character (an OCR slip) and a contained fragment are near duplicates.
        Assert.Empty(deduper.FilterNovel(new[] { "The ancient door creks open at midnight" }));
        Assert.Empty(deduper.FilterNovel(new[] { "ancient door creaks" }));
    }

    [Fact]
    public void FilterNovel_SkipsBlankAndLetterlessLinesWithoutRecordingThem()
    {
        var deduper = new TextDeduper();
        // Null, blank, punctuation-only and symbol-only lines yield nothing, while a line with
        // letters and digits passes.
        Assert.Empty(deduper.FilterNovel(new[] { "", "   ", null!, "!!! ...", "★★★" }));
        Assert.Single(deduper.FilterNovel(new[] { "Level 42" }));
    }

    [Fact]
    public void Reset_LetsARepeatedLineThroughAgain()
    {
        var deduper = new TextDeduper();
        deduper.FilterNovel(new[] { "Press any key" });
        Assert.Empty(deduper.FilterNovel(new[] { "Press any key" }));

        deduper.Reset();

        Assert.Single(deduper.FilterNovel(new[] { "Press any key" }));
    }
}
