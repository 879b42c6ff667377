using ReceiptCapture.Core.Documents;

namespace ReceiptCapture.Core.Tests;

public class DocumentRulesTests
{
    [Fact]
    public void Split_ranges_make_one_group_per_item_and_every_n_chunks_the_rest()
    {
        Assert.True(PageRanges.TryParseGroups("1-3, 5, 8-", 10, out var groups, out _));
        Assert.Equal(new[] { new[] { 1, 2, 3 }, new[] { 5 }, new[] { 8, 9, 10 } }, groups.Select(g => g.ToArray()));
        Assert.Equal(new[] { 3, 3, 1 }, PageRanges.EveryN(3, 7).Select(g => g.Count));
    }

    [Theory]
    [InlineData("0-2", "no page 0")]
    [InlineData("5-2", "backwards")]
    [InlineData("4, 12", "no page 12")]
    [InlineData("two", "isn't a page")]
    [InlineData("  ", "Type the pages")]
    public void Split_ranges_refuse_mistakes_with_a_sentence(string spec, string expected)
    {
        Assert.False(PageRanges.TryParseGroups(spec, 10, out _, out var error));
        Assert.Contains(expected, error);
    }

    [Fact]
    public void Page_rules_keep_the_typed_order_delete_reverse_and_rotate()
    {
        Assert.True(PageSelection.TryParseOrder("3, 1, 1, 5-6", 6, out var order, out _));
        Assert.Equal(new[] { 3, 1, 1, 5, 6 }, order);

        Assert.True(PageSelection.TryParseSet("2, 4-5", 5, allowEmpty: false, out var remove, out _));
        Assert.True(PageSelection.TryKeepAfterDelete(remove, 5, out var keep, out _));
        Assert.Equal(new[] { 1, 3 }, keep);
        Assert.False(PageSelection.TryKeepAfterDelete(new HashSet<int> { 1, 2 }, 2, out _, out var error));
        Assert.Contains("every page", error);

        Assert.True(PageSelection.TryParseSet("", 3, allowEmpty: true, out var all, out _));
        Assert.Equal(new[] { 1, 2, 3 }, all);
        Assert.False(PageSelection.TryParseSet("", 3, allowEmpty: false, out _, out _));

        Assert.Equal(new[] { 3, 2, 1 }, PageSelection.Reverse(3));
        Assert.Equal(0, PageSelection.Rotated(270, 90));
        Assert.Equal(270, PageSelection.Rotated(0, -90));
    }

    [Fact]
    public void Bates_labels_pad_the_number_between_prefix_and_suffix()
    {
        Assert.Equal("ABC000042-X", new BatesFormatter("ABC", "-X", 6).Label(42));
        Assert.Equal("1234", new BatesFormatter("", "", 0).Label(1234));
    }

    [Fact]
    public void Shrink_rules_scale_down_only_and_keep_clear_savings()
    {
        Assert.True(ImageShrink.For(CompressLevel.Smallest).MaxSide < ImageShrink.For(CompressLevel.Smaller).MaxSide);
        Assert.Equal((2000, 1500), ImageShrink.ScaledSize(4000, 3000, 2000));
        Assert.Equal((800, 600), ImageShrink.ScaledSize(800, 600, 2000));
        Assert.Equal((2000, 1), ImageShrink.ScaledSize(10000, 2, 2000));
        Assert.True(ImageShrink.WorthKeeping(1000, 800));
        Assert.False(ImageShrink.WorthKeeping(1000, 950));
        Assert.Equal("12 MB → 3 MB, 75% smaller", ImageShrink.DescribeSaving(12 << 20, 3 << 20));
    }
}
