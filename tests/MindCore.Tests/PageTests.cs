/*
 * Tests page-tree building, page-link extraction, ordered sort keys, the page templates, and the
 * inline and block Markdown parsers. Outline builds a PageOutline in which only id, parent, sort
 * key and deletion time vary.
 */
using Mind.Core.Export;
using Mind.Core.Pages;

namespace Mind.Core.Tests;

public class PageTests
{
    private static readonly DateTimeOffset At = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    /// <summary>
    /// The empty title makes DisplayTitle fall back to "Sin título"; a deleted page gets At as its
    /// deletion time.
    /// </summary>
    private static PageOutline Outline(Guid id, Guid? parent, string key, bool deleted = false) =>
        new(id, parent, "", null, key, false, deleted ? At : null, 1, At, At);

    [Fact]
    public void Tree_orders_children_and_hides_the_trash()
    {
        Guid root = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), trashed = Guid.NewGuid(), orphan = Guid.NewGuid();
        // The pages are given out of order, so Build must sort by key: child "c" before "n".
        var pages = new[]
        {
            Outline(b, root, "n"), Outline(a, root, "c"), Outline(root, null, "a"),
            Outline(trashed, null, "b", deleted: true), Outline(orphan, trashed, "z"),
        };

        var tree = PageTree.Build(pages);

        // The trashed page is hidden. Its child, whose parent is no longer in the tree, becomes a
        // root after "root".
        Assert.Equal([root, orphan], tree.Select(n => n.Page.Id));
        Assert.Equal([a, b], tree[0].Children.Select(n => n.Page.Id));
        // DescendantsAndSelf gives the page and all its children.
        Assert.Equal(new HashSet<Guid> { root, a, b }, PageTree.DescendantsAndSelf(pages, root));
        Assert.Equal("Sin título", tree[0].Page.DisplayTitle);
    }

    [Fact]
    public void Links_sort_keys_and_templates()
    {
        var target = Guid.NewGuid();
        var json = $$$"""{"type":"doc","content":[{"type":"pageLink","props":{"pageId":"{{{target}}}"}},{"type":"pageLink","props":{"pageId":"x"}}]}""";
        // Only pageLink nodes whose pageId is a valid Guid count, so "x" is skipped. Malformed
        // JSON gives no links instead of throwing.
        Assert.Equal([target], PageLinks.Extract(json));
        Assert.Empty(PageLinks.Extract("{ pageLink"));

        // Between(null, null) makes a first key, Between(null, first) a key before it, and a key
        // between two keys falls strictly between them in ordinal order. Reversed bounds throw.
        var first = SortKeys.Between(null, null);
        var before = SortKeys.Between(null, first);
        var middle = SortKeys.Between(before, first);
        Assert.True(string.CompareOrdinal(before, middle) < 0 && string.CompareOrdinal(middle, first) < 0);
        Assert.Throws<ArgumentException>(() => SortKeys.Between("b", "a"));

        // Every template parses to at least one block, and the first opens in edit mode.
        Assert.All(PageTemplates.All, template => Assert.NotEmpty(MarkdownBlocks.Parse(template.Body)));
        Assert.True(PageTemplates.All[0].OpenInEditMode);
    }

    [Fact]
    public void Inline_markdown_splits_styled_runs()
    {
        // Image runs carry their path and link runs their URL. Each styled span becomes its own
        // run, and the text between becomes None runs.
        Assert.Equal(
            [
                new MdRun("Ver ", MdRunStyle.None, null, null), new MdRun("foto", MdRunStyle.None, null, "a.png"),
                new MdRun(" y ", MdRunStyle.None, null, null), new MdRun("web", MdRunStyle.None, "https://x.y", null),
                new MdRun(" ", MdRunStyle.None, null, null), new MdRun("b", MdRunStyle.Bold, null, null),
                new MdRun(" ", MdRunStyle.None, null, null), new MdRun("i", MdRunStyle.Italic, null, null),
                new MdRun(" ", MdRunStyle.None, null, null), new MdRun("s", MdRunStyle.Strike, null, null),
                new MdRun(" ", MdRunStyle.None, null, null), new MdRun("c", MdRunStyle.Code, null, null),
            ],
            MarkdownInline.Parse("Ver ![foto](a.png) y [web](https://x.y) **b** *i* ~~s~~ `c`"));
        // An image with empty alt text reads as "imagen" in plain text.
        Assert.Equal("Ver imagen", MarkdownInline.Plain("Ver ![](a.png)"));
    }

    [Fact]
    public void Blocks_read_task_lists_nested_items_and_fences()
    {
        // CRLF input. "[X]" counts as checked, and a bare "- [ ]" gives an empty item. The nested
        // item and its continuation line fold into one flat item, "dentro sigue". A fence holding
        // only a blank line gives empty js code. The table's separator row is dropped and the
        // escaped pipe stays in its cell.
        var blocks = MarkdownBlocks.Parse("- [ ] comprar\r\n- [X] pagar\r\n- [ ]\r\n\r\n1. uno\r\n  - dentro\r\n   sigue\r\n\r\n```js\r\n\r\n```\r\n|a|\r\n|-|\r\n|b\\|c|").ToList();

        var tasks = Assert.IsType<MdList>(blocks[0]);
        Assert.Equal(MdListKind.Task, tasks.Kind);
        Assert.Equal([new MdListItem("comprar"), new MdListItem("pagar", true), new MdListItem("")], tasks.Items);
        Assert.Equal(new MdList(MdListKind.Number, [new MdListItem("uno"), new MdListItem("dentro sigue")]).Items, Assert.IsType<MdList>(blocks[1]).Items);
        Assert.Equal(new MdCode("", "js"), blocks[2]);
        Assert.Equal([["a"], ["b|c"]], Assert.IsType<MdTable>(blocks[3]).Rows);
    }
}
