// Composition of the stub server: one web app on one 127.0.0.1 address that serves the stand-ins for
// Google Drive v3, Google's OAuth token endpoint, Postmark's email API and Gemini generateContent.
using Microsoft.AspNetCore.Builder;

namespace PririVel.Stubs;

public static class StubServer
{
    /// <summary>
    /// Builds the app from command-line arguments: --urls gives the address, --DataFolder the folder
    /// that keeps the Drive files and the Postmark messages (default: pririvel-stubs in the temp folder).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        // Google's client sends its request bodies gzip-compressed.
        builder.Services.AddRequestDecompression();
        var dataFolder = builder.Configuration["DataFolder"] is { Length: > 0 } configured
            ? configured
            : Path.Combine(Path.GetTempPath(), "pririvel-stubs");

        var app = builder.Build();
        app.UseRequestDecompression();
        GoogleDriveStub.Map(app, Path.Combine(dataFolder, "drive"));
        GoogleOAuthStub.Map(app);
        PostmarkStub.Map(app, Path.Combine(dataFolder, "postmark"));
        GeminiStub.Map(app);
        return app;
    }

    /// <summary>
    /// Starts the stub server in-process. With port 0 in the url a free port is taken; the bound
    /// address is in the returned app's Urls.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url, string dataFolder)
    {
        var app = Build(["--urls", url, "--DataFolder", dataFolder]);
        await app.StartAsync();
        return app;
    }
}
