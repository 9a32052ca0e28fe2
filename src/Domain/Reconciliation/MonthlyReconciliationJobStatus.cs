/*
 * Job lifecycle states with lowercase member names; values follow declaration order from zero.
 */
namespace PririVel.Domain.Reconciliation;

public enum MonthlyReconciliationJobStatus
{
    pending,
    processing,
    generated,
    drive_pending,
    completed,
    failed,
}
