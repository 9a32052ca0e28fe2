using System;

namespace PririVel.Domain.Tenancy
{
    /// <summary>Límite comercial alcanzado por la asesoría actora, con código estable
    /// y, si procede, el valor del límite.</summary>
    public sealed class AccountingFirmLimitException : InvalidOperationException
    {
        public AccountingFirmLimitCode Code { get; }
        /// <summary>
        /// Null when the limit has no numeric value to report; the parameter defaults to null.
        /// </summary>
        public int? Limit { get; }
        public AccountingFirmLimitException(AccountingFirmLimitCode code, string message, int? limit = null) : base(message)
        {
            Code = code;
            Limit = limit;
        }
    }
}
