// Stands in for the product API service's auth routes as AuthApiClient calls them: exchange a token
// the Clerk stand-in issued for a session, refresh it (each refresh token once), read and rename the
// account, log out.
using System.Text.Json.Nodes;

namespace Welsabex.Stubs.Api;

static class AuthRoutes
{
    public static void Map(WebApplication app, RouteGroupBuilder signedIn, State state)
    {
        app.MapPost("/api/v1/auth/exchange", async (HttpRequest request) =>
        {
            var body = await Body.ReadAsync(request);
            if (Body.Text(body, "provider") != "clerk")
                throw new Refused(400, "UNSUPPORTED_PROVIDER", "Sign in with the email code.");
            lock (state)
            {
                if (Body.Text(body, "provider_token") is not { } token
                    || !state.ClerkSessions.TryGetValue(token, out var clerk) || clerk.Ended || clerk.TokenExpiresAt <= DateTimeOffset.UtcNow)
                    throw new Refused(401, "INVALID_PROVIDER_TOKEN", "That sign-in did not go through. Try again.");
                var user = state.Users.Values.FirstOrDefault(user => string.Equals(user.Email, clerk.Email, StringComparison.OrdinalIgnoreCase));
                if (user is null)
                {
                    user = new User { Email = clerk.Email };
                    state.Users[user.Id] = user;
                }
                var session = new Session { UserId = user.Id, RefreshToken = "" };
                state.Sessions[session.Id] = session;
                return Results.Json(state.Issue(session));
            }
        });

        app.MapPost("/api/v1/auth/refresh", async (HttpRequest request) =>
        {
            var token = Body.Text(await Body.ReadAsync(request), "refresh_token");
            lock (state)
            {
                var session = state.Sessions.Values.FirstOrDefault(session => !session.Ended && session.RefreshToken == token)
                    ?? throw new Refused(401, "INVALID_REFRESH_TOKEN", "This session has ended. Sign in again.");
                return Results.Json(state.Issue(session));
            }
        });

        signedIn.MapGet("/auth/me", (HttpContext context) => Results.Json(new JsonObject { ["user"] = State.UserJson(ApiRoutes.Me(context)) }));

        signedIn.MapPost("/auth/profile", async (HttpContext context) =>
        {
            var name = Body.Text(await Body.ReadAsync(context.Request), "display_name") ?? throw Body.Invalid("'display_name' is required.");
            lock (state)
            {
                var user = ApiRoutes.Me(context);
                user.DisplayName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                return Results.Json(new JsonObject { ["user"] = State.UserJson(user) });
            }
        });

        signedIn.MapPost("/auth/logout", (HttpContext context) =>
        {
            lock (state)
            {
                ((Session)context.Items[nameof(Session)]!).Ended = true;
                return Results.NoContent();
            }
        });
    }
}
