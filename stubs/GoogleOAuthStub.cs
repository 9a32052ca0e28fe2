// Stands in for Google's OAuth 2.0 token endpoint (POST /token, form-encoded): answers a refresh_token
// grant with a fresh access token and its lifetime, and an authorization_code grant (the Drive
// connection's code exchange) with an access and a refresh token. Sign-in and the consent page are
// not rebuilt: any code is taken as granted.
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
            var grant = form["grant_type"].ToString();
            if (grant is not ("refresh_token" or "authorization_code"))
                return Error("unsupported_grant_type", "Only the refresh_token and authorization_code grants are served.");
            var secret = grant == "refresh_token" ? form["refresh_token"] : form["code"];
            if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(form["client_id"]))
                return Error("invalid_request", grant + " needs its token or code, and client_id.");

            var answer = new Dictionary<string, object>
            {
                ["access_token"] = NewToken(),
                ["expires_in"] = AccessTokenLifetimeSeconds,
                ["scope"] = "https://www.googleapis.com/auth/drive.file",
                ["token_type"] = "Bearer",
            };
            if (grant == "authorization_code")
                answer["refresh_token"] = NewToken();
            return Results.Json(answer);
        });
    }

    private static string NewToken() => "stub-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static IResult Error(string error, string description) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description },
            statusCode: StatusCodes.Status400BadRequest);
}
