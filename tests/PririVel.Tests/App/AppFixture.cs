using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PririVel.Host;
using PririVel.Stubs;
using PririVel.Tests.Database;

namespace PririVel.Tests.App;

/// <summary>
/// The program as its start composes it (<see cref="PririVelHost.Build"/>), running against the test
/// database, with the stand-ins of stubs/ started in-process on a free port and the file store in a
/// temporary folder. Tests in <see cref="DatabaseCollection"/> take it in their constructor and call
/// the entry services from <see cref="Scope"/>.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private WebApplication _stubs = null!;

    public IHost Host { get; private set; } = null!;

    public string StubUrl { get; private set; } = null!;

    /// <summary>Where the Drive replacement and the Postmark stand-in keep what they receive.</summary>
    public string StubDataFolder { get; } = Path.Combine(Path.GetTempPath(), "pririvel-tests", Guid.NewGuid().ToString("N"));

    public string FilesRoot => Path.Combine(StubDataFolder, "files");

    public AsyncServiceScope Scope() => Host.Services.CreateAsyncScope();

    /// <summary>One maintenance round of the start's job worker (its own timer runs one every 30 seconds).</summary>
    public Task RunWorkerMaintenanceAsync() =>
        Host.Services.GetServices<IHostedService>().OfType<JobWorker>().Single().RunMaintenanceAsync(CancellationToken.None);

    /// <summary>The newest message that the Postmark stand-in received for the address, or null.</summary>
    public JsonObject? LastEmailTo(string address) => Directory.EnumerateFiles(Path.Combine(StubDataFolder, "postmark"))
        .Order(StringComparer.Ordinal).Reverse()
        .Select(file => JsonNode.Parse(File.ReadAllText(file)) as JsonObject)
        .FirstOrDefault(message => string.Equals(message?["To"]?.GetValue<string>(), address, StringComparison.OrdinalIgnoreCase));

    public async Task InitializeAsync()
    {
        await DatabaseFixture.ResetOnceAsync();
        _stubs = await StubServer.StartAsync("http://127.0.0.1:0", StubDataFolder);
        StubUrl = _stubs.Urls.First().TrimEnd('/');
        Host = BuildHost();
        await Host.StartAsync();
    }

    /// <summary>The same composition, with settings and command-line arguments of a test's own (not started).</summary>
    public IHost BuildHost(IDictionary<string, string?>? settings = null, params string[] args) => PririVelHost.Build(args, builder =>
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = DatabaseFixture.ConnectionString,
            ["Files:RootPath"] = FilesRoot,
            ["Postmark:BaseAddress"] = StubUrl,
            ["Google:TokenEndpoint"] = StubUrl + "/token",
            ["Google:Drive:BaseUri"] = StubUrl + "/drive/v3/",
            ["Gemini:BaseAddress"] = StubUrl + "/",
        }.Concat(settings ?? new Dictionary<string, string?>())));

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        await _stubs.DisposeAsync();
    }
}
