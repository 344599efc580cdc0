// Stands in for Clerk's Frontend API as ClerkRestClient calls it: an email code made per request and
// printed to this process's output (no mail is sent), its verification into a short-lived token that
// the API stand-in's exchange accepts, and signing that session out.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Welsabex.Stubs.Api;

static class ClerkRoutes
{
    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/v1/email_codes", async (HttpRequest request) =>
        {
            var email = Body.Text(await Body.ReadAsync(request), "email")?.Trim();
            if (email is null || email.IndexOf('@') is < 1 || email.EndsWith('@'))
                throw new Refused(422, "form_identifier_invalid", "Enter a valid email address.");
            var attempt = "sia_" + State.Random(12);
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            lock (state) state.ClerkAttempts[attempt] = new ClerkAttempt(email, code, DateTimeOffset.UtcNow.AddMinutes(10));
            Console.WriteLine($"clerk: email code for {email}: {code}");
            return Results.Json(new JsonObject { ["attempt_id"] = attempt });
        });

        app.MapPost("/v1/email_codes/{attempt}/verify", async (HttpRequest request, string attempt) =>
        {
            var code = Body.Text(await Body.ReadAsync(request), "code")?.Trim();
            lock (state)
            {
                if (!state.ClerkAttempts.TryGetValue(attempt, out var started) || started.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new Refused(404, "verification_expired", "This code has expired. Ask for a new one.");
                if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(code ?? ""), System.Text.Encoding.UTF8.GetBytes(started.Code)))
                    throw new Refused(422, "form_code_incorrect", "That code is not right.");
                state.ClerkAttempts.Remove(attempt);
                var session = new ClerkSession { Email = started.Email };
                state.ClerkSessions[session.Token] = session;
                return Results.Json(new JsonObject { ["session_id"] = session.Id, ["token"] = session.Token });
            }
        });

        app.MapPost("/v1/sessions/{id}/sign_out", (string id) =>
        {
            lock (state)
            {
                var session = state.ClerkSessions.Values.FirstOrDefault(session => session.Id == id && !session.Ended)
                    ?? throw new Refused(404, "session_not_found", "No such session.");
                session.Ended = true;
                return Results.Json(new JsonObject());
            }
        });
    }
}
