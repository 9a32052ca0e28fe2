/*
 * Keyed, labeled string value; tenant and source ids default to null.
 */
namespace PririVel.Domain.Assistant;

public sealed record AssistantFact(
    string Key,
    string Label,
    string Value,
    AssistantFactValueType ValueType,
    string? ClientTenantId = null,
    string? SourceId = null);
