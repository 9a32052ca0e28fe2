namespace PririVel.Abstractions.Application
{
    /// <summary>
    /// Abstracción de envío de email consumida por el dispatcher de
    /// <c>DeliveryService</c>.
    /// </summary>
    public interface IEmailSender
    {
        /// <summary>
        /// htmlBody is HTML, so values interpolated into it need escaping by the caller.
        /// </summary>
        Task SendAsync(string to, string subject, string htmlBody, CancellationToken ct);
    }
}
