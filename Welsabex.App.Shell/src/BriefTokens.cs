/*
 * Names the not-signed-in token and builds the matching 401 failure for the brief.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public static class BriefTokens
{
    public const string NotSignedIn = "welsabex.not_signed_in";

    public static SharedApiException NotSignedInFailure() => new(
        message: "The Brief is available on shared projects once you’re signed in.",
        token: NotSignedIn,
        statusCode: 401);
}
