/*
 * Wraps a payment-match result with flags for an active allocation and a manual payment reference.
 */
using System.Text.Json;
using PririVel.Domain.BankMovements;

namespace PririVel.Domain.Invoices;

public sealed class InvoicePaymentMatchEvaluation
{
    public PaymentMatchResultDto Result { get; set; } = new();
    public bool HasActiveAllocation { get; set; }
    public bool HasManualPaymentReference { get; set; }
}
