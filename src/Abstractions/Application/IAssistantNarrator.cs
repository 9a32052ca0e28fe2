using System.Text.Json;

namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// <para>
    /// Port that fiscalrecords holds against asistente-ia for narrating a
    /// proposal. Concrete adapter (HTTP client) lives in the service area.
    /// </para>
    /// <para>
    /// The contract is twofold:
    ///   (a) Outbound payload is integer-only on amounts. No decimals, no
    ///       percentages, no internal IDs outside what is listed in the
    ///       input record. Legend structure/serialization contract v1
    ///       is enforced at integration level on the asistente-ia side.
    ///   (b) The inbound DTO `AssistantNarration` does NOT contain the
    ///       fields listed in <see cref="ForbiddenEvidenceProperties"/>.
    ///       If asistente-ia ever returns a field that would let it
    ///       re-decide accounting, the consumer in fiscalrecords must ignore
    ///       the extra field silently and not write it anywhere.
    /// </para>
    /// <para>
    /// `fiscalrecords` MUST consume the implementation through an interface
    /// defined under `PririVel` namespaces, not by reaching out to a
    /// service area binding directly.
    /// </para>
    /// </summary>
    public interface IAssistantNarrator
    {
        /// <summary>
        /// The caller's token bounds the outbound call. Per the contract above, what comes back is
        /// narrative only: any field beyond AssistantNarration's own members is ignored and never
        /// written, and amounts in the input are integers.
        /// </summary>
        Task<AssistantNarration> NarrateAsync(AssistantNarrationInput input, CancellationToken ct);
    }
}
