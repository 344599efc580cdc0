/*
 * Checks that a started shell has a ready host and a catalog holding the single project p1, named
 * Plans. It also checks that sidebar navigation changes sections, that the HeadsUp and Momentum
 * sections each load their data, and that choosing Work again closes the Brief page.
 */
using Welsabex.App.Shell;

namespace Welsabex.Tests;

/// <summary>Jobs 2 and 6: the workspace starts and the project catalog loads at launch; the sections are navigated.</summary>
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

    [Fact]
    public async Task The_sidebar_moves_between_sections_each_reading_what_it_shows_and_leaves_the_Brief()
    {
        await using var shell = await Shell.StartAsync(stand);
        var presenter = shell.Presenter;
        presenter.Navigate(NavigationSection.HeadsUp);
        // The section changes first and its data may arrive later, so this waits for both.
        await shell.Until(state => state.Section == NavigationSection.HeadsUp && state.HeadsUpInbox is not null);
        presenter.Navigate(NavigationSection.Momentum);
        await shell.Until(state => state.Section == NavigationSection.Momentum && state.MomentumGoverned is not null);
        presenter.Navigate(NavigationSection.Settings);
        Assert.Equal(NavigationSection.Settings, shell.State.Section);

        // The Brief page stands over Tasks: choosing Tasks again leaves it.
        await AccountTests.ShareP1Async(shell);
        // The Brief opens from Work once p1 is shared; choosing Work again returns to Tasks.
        presenter.Navigate(NavigationSection.Work);
        presenter.OpenBriefPage();
        Assert.True(shell.State.ShowsBrief);
        presenter.Navigate(NavigationSection.Work);
        Assert.Equal((NavigationSection.Work, false), (shell.State.Section, shell.State.ShowsBrief));
    }
}
