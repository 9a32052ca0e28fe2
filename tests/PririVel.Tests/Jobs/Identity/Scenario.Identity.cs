using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PririVel.Tests.App;

/// <summary>Scenario pieces of the identity, access, delivery and platform job tests.</summary>
public sealed partial class Scenario
{
    /// <summary>Every message the Postmark stand-in received for the address, oldest first.</summary>
    public IReadOnlyList<JsonObject> EmailsTo(string address) => Directory
        .EnumerateFiles(Path.Combine(app.StubDataFolder, "postmark")).Order(StringComparer.Ordinal)
        .Select(file => (JsonObject)JsonNode.Parse(File.ReadAllText(file))!)
        .Where(message => string.Equals(message["To"]?.GetValue<string>(), address, StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>The token of the link in the newest message to the address.</summary>
    public string LinkTokenTo(string address) => Uri.UnescapeDataString(
        Regex.Match(app.LastEmailTo(address)!["HtmlBody"]!.GetValue<string>(), "token=([^\"&]+)").Groups[1].Value);

    public Task DoAsync(Func<IServiceProvider, Task> call) => WithAsync(async sp =>
    {
        await call(sp);
        return 0;
    });

    /// <summary>A valid personal NIF (starting with 2).</summary>
    public static string NewPersonNif()
    {
        var body = "2" + Random.Shared.Next(0, 10_000_000).ToString("D7");
        var sum = 0;
        for (var i = 0; i < 8; i++)
            sum += (body[i] - '0') * (9 - i);
        var check = 11 - sum % 11;
        return body + (check >= 10 ? 0 : check);
    }

    public static string NewEmail() => $"user-{Guid.NewGuid():N}@example.pt";
}

/// <summary>The system clock moved by an offset, for rules that depend on elapsed time.</summary>
public sealed class ShiftedClock(TimeSpan offset) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => System.GetUtcNow() + offset;
}
