using System;

namespace PririVel.Domain.Tenancy;

// Capabilities an accounting relationship grants over a client company.
[Flags]
public enum AccountingCapability
{
    /// <summary>
    /// Each member is a single bit, so grants combine with |. HasFlag(None) is always true, so None
    /// cannot serve as a presence test.
    /// </summary>
    None = 0,
    DocumentsRead = 1 << 0,
    DocumentsWrite = 1 << 1,
    Reconciliation = 1 << 2,
    ClientUserManagement = 1 << 3,
}
