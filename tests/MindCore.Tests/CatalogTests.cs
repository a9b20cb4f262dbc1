/*
 * Checks the static catalogs of Mind.Core: market items and their icons, connection services and
 * their clients, accent-free search text, hats, AI tasks, glyph styles and window skins. Most
 * asserts look an item up by id and check the fallback for an unknown id.
 */
using Mind.Core.Ai;
using Mind.Core.Connections;
using Mind.Core.Icons;
using Mind.Core.Market;
using Mind.Core.Profile;
using Mind.Core.Settings;
using Mind.Core.Text;

namespace Mind.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void Market_search_find_and_categories()
    {
        // Search ignores case and accents: "CASCO futbol" matches the football helmet and nothing
        // else in Hats.
        var hats = MarketCatalog.Search(MarketCategory.Hats, "CASCO futbol");
        Assert.Equal(["hat.football"], hats.Select(i => i.Id));
        // A query of punctuation only holds no words, so it matches every item in the category.
        Assert.Equal(MarketCatalog.InCategory(MarketCategory.Hats).Count(), MarketCatalog.Search(MarketCategory.Hats, " ¿? ").Count);
        // A null category searches across all items. One unknown word gives no result, since every
        // word must match.
        Assert.Empty(MarketCatalog.Search(null, "casco zzzz"));

        Assert.Equal("Casco de fútbol", MarketCatalog.Find("hat.football")?.Hat?.Name);
        Assert.Null(MarketCatalog.Find("nada"));
        Assert.Equal(8, MarketCatalog.CountIn(MarketCategory.Hats));
        // The Connections category holds exactly the items of ConnectionCatalog.All.
        Assert.Equal(ConnectionCatalog.All.Count, MarketCatalog.CountIn(MarketCategory.Connections));
        Assert.All(MarketCatalog.InCategory(MarketCategory.AiSkills), item => Assert.NotNull(item.Skill));

        // Icons are looked up by item id. An unknown id falls back to its category's icon, and a
        // null category gets "squares-four". The last assert only checks that every enum value has
        // a category icon without throwing.
        Assert.Equal(new MarketLook("football-helmet", "#F43F5E").Icon, MarketIcons.For("hat.football", MarketCategory.Hats).Icon);
        Assert.Equal("sparkle", MarketIcons.For("desconocido", MarketCategory.AiSkills).Icon);
        Assert.Equal("squares-four", MarketIcons.ForCategory(null));
        Assert.All(Enum.GetValues<MarketCategory>(), category => MarketIcons.ForCategory(category));
    }

    [Fact]
    public void Connections_search_and_clients()
    {
        Assert.Equal(["cx.github"], ConnectionCatalog.Search("pull requests").Select(s => s.Id));
        // An empty query returns the whole list.
        Assert.Equal(ConnectionCatalog.All, ConnectionCatalog.Search(""));
        Assert.DoesNotContain(ConnectionCatalog.Working, s => s.IsComingSoon);

        // GitHub counts as configured only once a client is set for its id. Any API-key service
        // counts as configured without a client.
        var clients = ConnectionClients.Empty;
        Assert.False(clients.IsConfigured(ConnectionCatalog.GitHub));
        clients.Set("cx.github", new ConnectionClient("id", null));
        Assert.True(clients.IsConfigured(ConnectionCatalog.GitHub));
        Assert.True(clients.IsConfigured(ConnectionCatalog.All.First(s => s.Auth == ConnectionAuth.ApiKey)));
    }

    [Fact]
    public void Search_text_ignores_case_and_accents_and_needs_every_word()
    {
        // Words lowercases, strips accents and splits on spaces, commas and hyphens.
        var words = SearchText.Words("  Canción, ÁRBOL-verde ");
        Assert.Equal(["cancion", "arbol", "verde"], words);
        Assert.True(SearchText.Matches(SearchText.Normalize("Un ÁRBOL verde y una canción"), words));
        // Without "verde" in the text the match fails, because every word is required.
        Assert.False(SearchText.Matches(SearchText.Normalize("un árbol y una canción"), words));
    }

    [Fact]
    public void Hats_tasks_glyphs_and_skins_are_found_by_id()
    {
        Assert.Equal("Corona", HatCatalog.Find("hat.crown")?.Name);
        var installed = new Hat("hat.king", "Corona de rey", "crown", "#FBBF24");
        // An installed hat passed in is found by its id and returned as the same instance. NoneId
        // finds nothing even with installed hats given.
        Assert.Same(installed, HatCatalog.Find("hat.king", [installed]));
        Assert.Null(HatCatalog.Find(HatCatalog.NoneId, [installed]));

        Assert.Same(AiTasks.Improve, AiTasks.ById(AiTasks.Improve.Id));
        Assert.Null(AiTasks.ById("nada"));
        Assert.Equal(AiTaskScope.Rewrite, AiTasks.Improve.Scope);

        // Unknown style and weight ids fall back to the defaults.
        Assert.Equal("Dibujado", GlyphStyles.EmojiStyleOrDefault("openmoji").Name);
        Assert.Equal(GlyphStyles.DefaultEmojiStyle, GlyphStyles.EmojiStyleOrDefault("x").Id);
        Assert.Equal(GlyphStyles.DefaultIconWeight, GlyphStyles.IconWeightOrDefault("x").Id);

        Assert.Equal(34, WindowSkins.Info(WindowSkin.Compact).BarHeight);
        Assert.Equal(WindowButtonsSide.System, WindowSkins.Info(WindowSkin.Native).Buttons);
        // An enum value outside the defined skins (99) falls back to the Mac skin's info.
        Assert.Equal(WindowSkin.Mac, WindowSkins.Info((WindowSkin)99).Skin);
    }
}
