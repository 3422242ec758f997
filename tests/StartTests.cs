using System.Reflection;

namespace ValsaZo.Tests;

/// <summary>The bundled catalog, the screen language and the failover that the start and Connect rest on.</summary>
public class StartTests
{
    [Fact]
    public void BundledCatalogIsFoundAndParses()
    {
        var catalog = ServerCatalog.Parse(System.Text.Encoding.UTF8.GetString(ServerCatalog.BundledBytes()));
        Assert.Equal(["KR", "JP", "US"], catalog.Countries);
        Assert.Equal(catalog.Countries, ServerCatalog.Load().Countries);
    }

    [Fact]
    public void CountryNameTranslatesTheThreeCountriesOnly()
    {
        L.Use("en");
        Assert.Equal(["Korea", "Japan", "United States", "FR", "kr"], new[] { "KR", "JP", "US", "FR", "kr" }.Select(L.CountryName));
        L.Use("ko");
        Assert.Equal("한국", L.CountryName("KR"));
    }

    [Fact]
    public void LanguagePickIsKeptAcrossRunsThroughPickFile()
    {
        L.PickFile = Path.Combine(TestCatalog.TempFolder(), "ValsaZo", "language.txt");
        L.Choose("vi", save: true);
        Assert.Equal("vi", File.ReadAllText(L.PickFile));
        // A new run starts from nothing picked and reads the file back.
        L.Choose("", save: false);
        L.LoadPick();
        Assert.Equal(("vi", "vi"), (L.Picked, L.Code));

        // Following Windows is stored as no file at all.
        L.Choose("", save: true);
        Assert.False(File.Exists(L.PickFile));

        // A stray file never overrides the Windows language.
        File.WriteAllText(L.PickFile, "xx\n");
        L.LoadPick();
        Assert.Equal("", L.Picked);
    }

    [Fact]
    public void EveryTableRowHasFourTexts()
    {
        var table = (string[][])typeof(L).GetField("Table", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.All(table, row => Assert.True(row.Length == L.Codes.Length && row.All(text => text.Length > 0), string.Join(" | ", row)));
    }

    private static CatalogServer Server(string id, int priority) =>
        new(id, "KR", "", id, id + ".example", 51820, 443, "", "", "") { Priority = priority };

    [Fact]
    public async Task FailoverTriesByPriorityAndMovesOnAfterAFailure()
    {
        List<string> tried = [];
        var chosen = await ServerFailover.Connect([Server("b", 20), Server("a", 10), Server("c", 30)], server =>
        {
            tried.Add(server.Id);
            return server.Id == "a" ? throw new InvalidOperationException("down") : Task.CompletedTask;
        });
        Assert.Equal("b", chosen.Id);
        Assert.Equal(["a", "b"], tried);
    }

    [Fact]
    public async Task FailoverStopsAtOnceOnRefusalAndCleanupFailure()
    {
        foreach (Exception stop in new Exception[] { new Provisioner.Refused("bad_code"), new ServerFailover.CleanupFailure(new IOException()) })
        {
            var tries = 0;
            var thrown = await Assert.ThrowsAnyAsync<Exception>(() => ServerFailover.Connect([Server("a", 1), Server("b", 2)], _ => { tries++; throw stop; }));
            Assert.Same(stop, thrown);
            Assert.Equal(1, tries);
        }
    }

    [Fact]
    public async Task FailoverReportsTheLastFailureWhenNoServerWorksOrNoneExists()
    {
        List<string> tried = [];
        var last = new InvalidOperationException("b is down");
        var thrown = await Assert.ThrowsAsync<InvalidOperationException>(() => ServerFailover.Connect([Server("a", 1), Server("b", 2)], server =>
        {
            tried.Add(server.Id);
            throw server.Id == "b" ? last : new TimeoutException();
        }));
        // The last server's own reason reaches the user, not a generic one.
        Assert.Same(last, thrown);
        Assert.Equal(["a", "b"], tried);
        L.Use("en");
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => ServerFailover.Connect([], _ => Task.CompletedTask));
        Assert.Equal(L.NoServerYet, none.Message);
    }

    [Fact]
    public async Task FailedStartRunsCleanupAndReportsBothWhenCleanupFails()
    {
        var failure = new InvalidOperationException("start");
        var stopped = false;
        var thrown = await Assert.ThrowsAsync<InvalidOperationException>(() => TunnelManager.StartWithCleanup(() => throw failure, () => { stopped = true; return Task.CompletedTask; }));
        Assert.Same(failure, thrown);
        Assert.True(stopped);

        var cleanup = new IOException("stop");
        var both = await Assert.ThrowsAsync<ServerFailover.CleanupFailure>(() => TunnelManager.StartWithCleanup(() => throw failure, () => throw cleanup));
        Assert.Equal([failure, cleanup], ((AggregateException)both.InnerException!).InnerExceptions);
    }
}
