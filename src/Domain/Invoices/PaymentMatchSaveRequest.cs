/*
 * Save request carrying an optional line id and an optional manual reference.
 */
namespace PririVel.Domain.Invoices;

public sealed class PaymentMatchSaveRequest
{
    public Guid? LineId { get; set; }
    public string? ManualReference { get; set; }
}
