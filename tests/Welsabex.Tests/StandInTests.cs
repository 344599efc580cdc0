using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>The app's own clients against the running stand-ins.</summary>
public class StandInTests(StandIns stand) : IClassFixture<StandIns>
{
    private static string Email(string name) => $"{name}-{Guid.NewGuid():N}@example.com";

    [Fact]
    public async Task Signs_in_by_email_code_then_restores_the_session_from_the_refresh_token()
    {
        var email = Email("ana");
        // The same token holder is later handed to a second store, so that store's restore reads
        // whatever this sign-in left in it.
        var tokens = new AuthSessionStoreTests.Tokens(null);
        using var clerk = stand.NewClerk();
        using var api = new AuthApiClient(stand.Api);
        var store = new AuthSessionStore(api, tokens, clerk);

        await clerk.StartEmailCodeSignInAsync(email);
        var code = await stand.CodeAsync(email);
        // The wrong code is chosen so it can never equal the real one: if the real code is 000000,
        // 000001 is sent instead. The rejection must come back as an AuthException carrying a
        // Provider error.
        var wrong = await Assert.ThrowsAsync<AuthException>(() => clerk.VerifyEmailCodeAsync(code == "000000" ? "000001" : "000000"));
        Assert.IsType<AuthError.Provider>(wrong.Error);
        // SignInAsync answers null on success. The bootstrap and profile update below follow the
        // same null-means-no-error pattern.
        Assert.Null(await store.SignInAsync(await clerk.VerifyEmailCodeAsync(code)));
        var first = store.State.CurrentSession!;
        Assert.Equal(email, first.User.Email);
        // The expiry is decoded from the access token itself, and it must still lie ahead of the
        // current time.
        Assert.True(AuthSessionStore.AccessTokenExpiry(first.Tokens.AccessToken) > DateTimeOffset.UtcNow);

        // A new store over the same api, token holder and clerk stands for a fresh launch.
        // BootstrapAsync has nothing but the stored tokens to restore from.
        var restored = new AuthSessionStore(api, tokens, clerk);
        Assert.Null(await restored.BootstrapAsync());
        var session = restored.State.CurrentSession!;
        Assert.Equal(first.User.Id, session.User.Id);
        Assert.Null(await restored.UpdateProfileNameAsync("Ana", DateTimeOffset.UtcNow));
        // MeAsync reads the name back from the server, which shows the rename was written there
        // and not only in local state.
        Assert.Equal("Ana", (await api.MeAsync(session.Tokens.AccessToken)).DisplayName);

        // A refresh token renews once; signing out ends the session on the server too.
        Assert.Equal(AuthError.SessionExpired.Instance, await new AuthSessionStore(api, new AuthSessionStoreTests.Tokens(first.Tokens.RefreshToken), clerk).BootstrapAsync());
        // The old access token is kept in session before signing out, so the server can then be
        // asked whether it still honours it.
        await restored.SignOutAsync();
        var ended = await Assert.ThrowsAsync<AuthException>(() => api.MeAsync(session.Tokens.AccessToken));
        // The server refusing the old token must surface as an Http error with status 401, not as
        // a provider error.
        Assert.Equal(401, Assert.IsType<AuthError.Http>(ended.Error).Status);
    }

    [Fact]
    public async Task A_workspace_is_created_listed_joined_by_invitation_and_left()
    {
        // The member's address is kept because the invitation below is addressed by email rather
        // than by user id.
        var (memberEmail, owner) = (Email("bo"), await stand.TokenAsync(Email("owner")));
        var member = await stand.TokenAsync(memberEmail);
        using var client = new WorkspacesClient();

        var created = await client.CreateAsync(stand.Api, owner, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Collective, null));
        // The owner account is brand new, so this listing must hold exactly the one workspace just
        // created.
        var listed = Assert.Single(await client.ListWorkspacesAsync(stand.Api, owner));
        Assert.Equal((created.Workspace.Id, "Roadmap", true, WelsabexPlan.Free), (listed.Id, listed.Name, listed.ViewerIsOwner, listed.Plan));
        // The created projects must match the listed ones, which checks that create and list agree
        // on the project set.
        Assert.Equal(created.Projects, listed.Projects);

        await client.InviteAsync(stand.Api, owner, listed.Id, memberEmail);
        // The member receives the invitation as a pending project invite and accepts it by its id.
        var invite = Assert.Single(await client.ListPendingProjectInvitesAsync(stand.Api, member));
        Assert.False((await client.AcceptProjectInviteAsync(stand.Api, member, invite.Id)).Workspace.ViewerIsOwner);
        // The owner cannot leave the workspace. The refusal is a 409 that the client marks as
        // definite.
        var refused = await Assert.ThrowsAsync<SharedApiException>(() => client.LeaveAsync(stand.Api, owner, listed.Id));
        Assert.Equal((409, true), (refused.StatusCode, refused.IsDefiniteRefusal));

        await client.LeaveAsync(stand.Api, member, listed.Id);
        Assert.Empty(await client.ListWorkspacesAsync(stand.Api, member));
        // After the member leaves, the member lists no workspaces, and the owner's workspace is
        // down to a single member.
        Assert.Single(Assert.Single(await client.ListWorkspacesAsync(stand.Api, owner)).Members);
    }

    [Fact]
    public async Task The_brief_is_written_against_its_revision_and_read_back()
    {
        var token = await stand.TokenAsync(Email("cy"));
        using var workspaces = new WorkspacesClient();
        using var brief = new BriefClient();
        // A Personal workspace is enough for this test, and its first project is the one whose
        // brief is read and written.
        var created = await workspaces.CreateAsync(stand.Api, token, new WorkspaceCreateRequest(Guid.NewGuid(), "Brief", SharedBoardMode.Personal, null));
        var (ws, project) = (created.Workspace.Id, created.Projects[0].Id);

        // The revision read here is the one the write below is made against.
        var before = await brief.ReadBriefAsync(stand.Api, token, ws, project);
        BriefSection[] sections = [new BriefSection.Impact("Ship the beta"), new BriefSection.HouseRules(["Small changes"])];
        await brief.WriteSectionsAsync(stand.Api, token, ws, project, Guid.NewGuid(), before.DocumentRevision, sections, null);
        var after = await brief.ReadBriefAsync(stand.Api, token, ws, project);
        // A successful write must raise the document revision.
        Assert.True(after.DocumentRevision > before.DocumentRevision);
        Assert.True(after.Sections.Impact.SameContent(sections[0]) && after.Sections.HouseRules.SameContent(sections[1]));

        // This write reuses the revision from before the first write, so the server must see it as
        // stale.
        var stale = await Assert.ThrowsAsync<SharedApiException>(() => brief.WriteSectionsAsync(
            stand.Api, token, ws, project, Guid.NewGuid(), before.DocumentRevision, [new BriefSection.Impact("Other")], null));
        var refusal = BriefRefusal.From(stale);
        // BriefRefusal.From turns the SharedApiException into a brief code. The conflict is
        // definite and names only Impact, the one section this stale write touched.
        Assert.Equal((BriefCode.BriefRevisionConflict, true), (refusal.Code, refusal.IsDefinite));
        Assert.Equal(BriefSectionKey.Impact, Assert.Single(refusal.ConflictingSections));
    }
}
