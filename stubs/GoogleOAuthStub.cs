// Stands in for Google's OAuth 2.0 token endpoint (POST /token, form-encoded): answers a refresh_token
// grant with a fresh access token and its lifetime. Sign-in (the consent page and the code exchange)
// is not rebuilt.
using System.Security.Cryptography;

namespace PririVel.Stubs;

public static class GoogleOAuthStub
{
    private const int AccessTokenLifetimeSeconds = 3599;

    public static void Map(WebApplication app)
    {
        app.MapPost("/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Error("invalid_request", "The request body must be form-encoded.");

            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "refresh_token")
                return Error("unsupported_grant_type", "Only the refresh_token grant is served.");
            if (string.IsNullOrWhiteSpace(form["refresh_token"]) || string.IsNullOrWhiteSpace(form["client_id"]))
                return Error("invalid_request", "refresh_token and client_id are required.");

            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = "stub-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                ["expires_in"] = AccessTokenLifetimeSeconds,
                ["scope"] = "https://www.googleapis.com/auth/drive.file",
                ["token_type"] = "Bearer",
            });
        });
    }

    private static IResult Error(string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description },
            statusCode: StatusCodes.Status400BadRequest);
}
