using System.Text.Json.Nodes;
using Mind.Core.Editor;
using Mind.Data.Cloud;

namespace Mind.Platform.Tests;

public class DesktopTests
{
    [Fact]
    public void A_note_is_appended_after_the_page_blocks_or_replaces_them()
    {
        const string page = """[{"type":"pageLink","props":{"pageId":"x"}}]""";
        const string note = "## Plan\n- **one**\n- [x] two\n\nText with [a link](https://example.org).";

        var (json, text) = NoteContent.Apply(page, "before", note, NoteApplyMode.Append);
        var blocks = JsonNode.Parse(json)!.AsArray();
        Assert.Equal(["pageLink", "heading", "bulletListItem", "checkListItem", "paragraph"], blocks.Select(b => (string)b!["type"]!));
        Assert.True((bool)blocks[2]!["content"]![0]!["styles"]!["bold"]!);
        Assert.True((bool)blocks[3]!["props"]!["checked"]!);
        Assert.Equal("link", (string)blocks[4]!["content"]![1]!["type"]!);
        Assert.Equal("before\nPlan\none\ntwo\nText with a link.", text);

        var (replaced, replacedText) = NoteContent.Apply(page, "before", "Only this", NoteApplyMode.Replace);
        Assert.Single(JsonNode.Parse(replaced)!.AsArray());
        Assert.Equal("Only this", replacedText);
        Assert.Single(JsonNode.Parse(NoteContent.Apply("not json", "", "New", NoteApplyMode.Append).Json)!.AsArray());
    }

    [Fact]
    public void Emoji_are_grouped_by_unicode_block_and_filtered()
    {
        var groups = EmojiBlocks.Group([0x1F600, 0x41, 0x2615, 0x1F601, 0x1F600, 0x31]);
        Assert.Equal(["Miscellaneous Symbols", "Emoticons"], groups.Select(g => g.Block));
        Assert.Equal([0x1F600, 0x1F601], groups[1].CodePoints);

        Assert.True(EmojiBlocks.Matches(0x1F600, "Emoticons", "emoti"));
        Assert.True(EmojiBlocks.Matches(0x1F600, "Emoticons", "U+1F600"));
        Assert.True(EmojiBlocks.Matches(0x2615, "Miscellaneous Symbols", "☕"));
        Assert.False(EmojiBlocks.Matches(0x2615, "Miscellaneous Symbols", "emoticons"));
        Assert.Equal("emoji:1f600", EmojiBlocks.IconId(0x1F600));
    }

    [Fact]
    public void The_board_keeps_only_my_tasks_when_asked_and_counts_progress()
    {
        Guid me = Guid.NewGuid(), other = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        TeamTaskRow done = new(Guid.NewGuid(), "done", "", now, me, true),
            late = new(Guid.NewGuid(), "late", "", now.AddDays(2), me, false),
            soon = new(Guid.NewGuid(), "soon", "", now.AddDays(1), other, false),
            undated = new(Guid.NewGuid(), "undated", "", null, me, false);
        TeamTaskRow[] tasks = [done, late, soon, undated];

        Assert.Equal([soon, late, undated, done], TeamBoard.Filter(tasks, mineOnly: false, me));
        Assert.Equal([late, undated, done], TeamBoard.Filter(tasks, mineOnly: true, me));
        Assert.Empty(TeamBoard.Filter(tasks, mineOnly: true, userId: null));
        Assert.Equal((0.25, "1 of 4 done"), TeamBoard.Progress(tasks));
        Assert.Equal((0, "No tasks yet"), TeamBoard.Progress([]));
    }
}
