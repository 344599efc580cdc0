using Welsabex.App.Shell;

namespace Welsabex.Tests;

/// <summary>Job 2: the workspace starts and the project catalog loads at launch.</summary>
public sealed class ShellLaunchTests(StandIns stand) : IClassFixture<StandIns>
{
    [Fact]
    public async Task The_workspace_starts_and_the_catalog_loads()
    {
        await using var shell = await Shell.StartAsync(stand);

        var catalog = Assert.IsType<CatalogCondition.Ready>(shell.State.Catalog).Catalog;
        Assert.Equal(("p1", "Plans"), (catalog.ActiveProjectID, Assert.Single(catalog.Projects).Name));
        Assert.IsType<HostCondition.Ready>(shell.State.Host);
    }
}
