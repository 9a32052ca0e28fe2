using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using PririVel.Abstractions.Jobs;
using PririVel.Domain.Jobs;
using Microsoft.Extensions.DependencyInjection;

namespace PririVel.Application.Jobs;

/// <summary>
/// Startup-validated registry of the job pipeline, built once from the registered
/// <see cref="IJobProcessor"/> instances. Processors are looked up by <c>(type, version)</c>.
/// Duplicate <c>(type, version)</c> pairs fail fast at construction.
/// </summary>
public sealed class JobProcessorCatalog : IJobProcessorCatalog
{
    /// <summary>Reserved job type sentinel that no processor may declare.</summary>
    public const string ReservedNone = "none";

    /// <summary>
    /// Lowercase start, then 3 to 63 lowercase letters, digits or underscores; "ab" is too short,
    /// "a_b" is the shortest accepted name.
    /// </summary>
    private static readonly Regex JobTypePattern = new(
        "^[a-z][a-z0-9_]{2,62}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps each (type, version) to the concrete processor class, so Resolve can pick it out of a
    /// fresh scope rather than holding a root-resolved instance.
    /// </summary>
    private readonly Dictionary<(string Type, int Version), Type> _implementations;

    private JobProcessorCatalog(
        Dictionary<(string Type, int Version), Type> implementations,
        List<JobProcessorDescriptor> descriptors)
    {
        _implementations = implementations;
        Descriptors = descriptors;
        // Ordinal then version ordering makes the advertised list identical across runs and
        // machines, independent of DI registration order.
        AllCapabilities = implementations.Keys
            .Select(k => new JobCapability(k.Type, k.Version))
            .OrderBy(c => c.JobType, StringComparer.Ordinal)
            .ThenBy(c => c.PayloadVersion)
            .ToArray();
    }

    /// <summary>Every registered processor descriptor.</summary>
    public IReadOnlyCollection<JobProcessorDescriptor> Descriptors { get; }

    /// <summary>The (type, version) pairs the worker advertises for claim, ordered deterministically.</summary>
    public IReadOnlyCollection<JobCapability> AllCapabilities { get; }

    /// <summary>
    /// Resolves the DI-provided processors in a temporary scope and builds the catalog.
    /// Throws <see cref="InvalidOperationException"/> on invalid or duplicate descriptors.
    /// </summary>
    public static JobProcessorCatalog Build(IServiceProvider root)
    {
        // Processors may be scoped; resolving them from the root provider would fail scope
        // validation or capture them, so a throwaway scope is used just to read descriptors.
        using var scope = root.CreateScope();
        return Build(scope.ServiceProvider.GetServices<IJobProcessor>());
    }

    /// <summary>
    /// Pure construction from already-resolved processors.
    /// Throws <see cref="InvalidOperationException"/> on invalid or duplicate descriptors.
    /// </summary>
    public static JobProcessorCatalog Build(IEnumerable<IJobProcessor> processors)
    {
        var implementations = new Dictionary<(string, int), Type>();
        var descriptors = new List<JobProcessorDescriptor>();

        foreach (var processor in processors)
        {
            // FullName is null for some generic or constructed types, hence the fallback to Name
            // for error messages.
            var typeName = processor.GetType().FullName ?? processor.GetType().Name;
            var descriptor = processor.Descriptor
                ?? throw new InvalidOperationException($"Job processor '{typeName}' has a null Descriptor.");

            // The regex alone already rejects blank input; the ReservedNone check matters because
            // "none" itself matches the pattern.
            if (string.IsNullOrWhiteSpace(descriptor.JobType)
                || !JobTypePattern.IsMatch(descriptor.JobType)
                || descriptor.JobType == ReservedNone)
            {
                throw new InvalidOperationException(
                    $"Job processor '{typeName}' declares an invalid job type '{descriptor.JobType}' " +
                    $"(expected ^[a-z][a-z0-9_]{{2,62}}$, not '{ReservedNone}').");
            }

            // Version 0 and negatives are rejected, so every advertised capability has
            // PayloadVersion >= 1.
            if (descriptor.SupportedPayloadVersions is null
                || descriptor.SupportedPayloadVersions.Count == 0
                || descriptor.SupportedPayloadVersions.Any(v => v < 1))
            {
                throw new InvalidOperationException(
                    $"Job processor '{typeName}' must declare at least one payload version >= 1 for '{descriptor.JobType}'.");
            }

            foreach (var version in descriptor.SupportedPayloadVersions)
            {
                // A processor listing the same version twice also trips this check, reported as a
                // duplicate against its own type.
                if (implementations.TryGetValue((descriptor.JobType, version), out var existing))
                {
                    throw new InvalidOperationException(
                        $"Duplicate job processor for '{descriptor.JobType}' v{version}: " +
                        $"'{existing.FullName}' and '{typeName}'.");
                }

                implementations[(descriptor.JobType, version)] = processor.GetType();
            }

            // One descriptor per processor instance, even when it contributes several (type,
            // version) keys.
            descriptors.Add(descriptor);
        }

        return new JobProcessorCatalog(implementations, descriptors);
    }

    /// <summary>
    /// Materializes the processor validated for (<paramref name="jobType"/>, <paramref name="payloadVersion"/>)
    /// inside <paramref name="scopedProvider"/>. Null when not registered.
    /// </summary>
    public IJobProcessor? Resolve(IServiceProvider scopedProvider, string jobType, int payloadVersion)
    {
        // Unregistered pairs return null before touching the scoped provider, so callers must
        // handle a missing processor.
        if (!_implementations.TryGetValue((jobType, payloadVersion), out var implementation))
        {
            return null;
        }

        // Matches on exact runtime type; if two registrations share an implementation type, the
        // first one resolved in this scope wins.
        return scopedProvider.GetServices<IJobProcessor>()
            .FirstOrDefault(p => p.GetType() == implementation);
    }
}
