/*
 * Counts from one delivery PDF batch run; Empty is all zeros.
 */
namespace PririVel.Application.Invoices;

public sealed record DeliveryPdfBatchResult(
    int Claimed,
    int Ready,
    int Retried,
    int Failed)
{
    public static readonly DeliveryPdfBatchResult Empty = new(0, 0, 0, 0);
}
