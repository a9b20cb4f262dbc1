/*
 * Runs PageService over a SqlitePageRepository in a new temp file. It covers page edits,
 * backlinks, accent-insensitive search, trash with restore and purge, and refusal of a file with a
 * newer schema version. A FakeTimeProvider lets the test move time past TrashRetention.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Time.Testing;
using Mind.Core.Pages;

namespace Mind.Data.Tests;

public class PageStoreTests
{
    private static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory("mind-pages").FullName, "espacio.mind");

    [Fact]
    public async Task Pages_live_in_the_sqlite_store()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 4, 1, 9, 0, 0, TimeSpan.Zero));
        var pages = new PageService(await SqlitePageRepository.OpenAsync(NewFile()), clock);

        var home = await pages.CreateAsync(null, "Inicio");
        var recipe = await pages.CreateAsync(home.Id, "Receta");
        var other = await pages.CreateAsync(null, "Otra");
        await pages.RenameAsync(recipe.Id, "Café con leche");
        await pages.SetIconAsync(recipe.Id, "emoji:2615");
        await pages.ToggleFavoriteAsync(recipe.Id);
        await pages.UpdateContentAsync(recipe.Id, "[]", "Se prepara un CAFÉ muy cargado");
        // Content with a pageLink block pointing at the recipe makes the other page a backlink of
        // it.
        var link = $$$"""[{"type":"pageLink","props":{"pageId":"{{{recipe.Id}}}"}}]""";
        await pages.UpdateContentAsync(other.Id, link, "ver receta");
        await pages.MoveAsync(recipe.Id, other.Id, null);

        var moved = (await pages.GetAsync(recipe.Id))!;
        Assert.Equal(("Café con leche", "emoji:2615", true, other.Id), (moved.Title, moved.Icon, moved.IsFavorite, moved.ParentId));
        // The edits raised Version above the value at creation.
        Assert.True(moved.Version > recipe.Version);
        Assert.Equal([other.Id], (await pages.GetBacklinksAsync(recipe.Id)).Select(p => p.Id));

        // Lowercase, unaccented "cafe" matches the page whose title and text carry é and É.
        var hits = await pages.SearchAsync("cafe");
        Assert.Equal(recipe.Id, Assert.Single(hits).PageId);

        // Trashing other hides it and the recipe moved under it, both from the outline and from
        // search.
        await pages.MoveToTrashAsync(other.Id);
        Assert.Equal([home.Id], PageTree.Build(await pages.ListOutlineAsync()).Select(n => n.Page.Id));
        Assert.Empty(await pages.SearchAsync("cafe"));

        await pages.RestoreAsync(other.Id);
        // Restoring brings it back as the second root page.
        Assert.Equal(other.Id, PageTree.Build(await pages.ListOutlineAsync())[1].Page.Id);

        await pages.MoveToTrashAsync(home.Id);
        clock.Advance(PageService.TrashRetention + TimeSpan.FromDays(1));
        // Past retention, purging deletes home and reports 1, and the two other pages remain.
        Assert.Equal(1, await pages.PurgeTrashAsync());
        Assert.Null(await pages.GetAsync(home.Id));
        Assert.Equal(2, (await pages.ListAllAsync()).Count);
    }

    [Fact]
    public async Task A_file_from_a_newer_version_is_refused()
    {
        var file = NewFile();
        // Pooling is off, so disposing really closes the file before OpenAsync reads it.
        await using (var connection = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version = 99";
            await command.ExecuteNonQueryAsync();
        }

        // user_version 99 is newer than the repository supports, so opening throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SqlitePageRepository.OpenAsync(file));
    }
}
