using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PririVel.Abstractions.Persistence;
using PririVel.Application.Billing;
using PririVel.Application.Platform;
using PririVel.Domain.Billing;
using PririVel.Application.Identity;
using PririVel.Application.Invoices;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.App;

/// <summary>
/// Makes the data that the job tests start from through the program's own entry services: users,
/// companies, an accounting firm with a managed client, uploaded documents (partial: each job group
/// adds its own pieces beside its tests). Every call uses a scope
/// of its own, as a host's request would.
/// </summary>
public sealed partial class Scenario(AppFixture app)
{
    private static int _nifSeed = Random.Shared.Next(1_000_000, 9_000_000);

    /// <summary>A valid company NIF (starting with 5) not used before in this run.</summary>
    public static string NewCompanyNif()
    {
        var body = "5" + Interlocked.Increment(ref _nifSeed).ToString("D7");
        var sum = 0;
        for (var i = 0; i < 8; i++)
            sum += (body[i] - '0') * (9 - i);
        var check = 11 - sum % 11;
        return body + (check >= 10 ? 0 : check);
    }

    public async Task<T> WithAsync<T>(Func<IServiceProvider, Task<T>> call)
    {
        await using var scope = app.Scope();
        return await call(scope.ServiceProvider);
    }

    public const string Password = "Str0ng-Passw0rd!";

    /// <summary>
    /// Signs up a user with a password and confirms the e-mail through the link that reached the
    /// Postmark stand-in; returns the user id and the e-mail.
    /// </summary>
    public async Task<(string UserId, string Email)> NewUserAsync()
    {
        var email = $"user-{Guid.NewGuid():N}@example.pt";
        var (success, message, userId) = await WithAsync(sp =>
            sp.GetRequiredService<AuthCoreService>().RegisterAsync(email, Password, "+351912345678", CancellationToken.None));
        Assert.True(success, message);
        await WithAsync(async sp =>
        {
            await sp.GetRequiredService<EmailConfirmationService>().RequestConfirmationAsync(userId!, email, "https://app.example.pt", CancellationToken.None);
            return 0;
        });
        var token = Uri.UnescapeDataString(Regex.Match(app.LastEmailTo(email)!["HtmlBody"]!.GetValue<string>(), "token=([^\"&]+)").Groups[1].Value);
        Assert.Equal(userId, await WithAsync(sp => sp.GetRequiredService<EmailConfirmationService>().ConfirmAsync(token, CancellationToken.None)));
        return (userId!, email);
    }

    /// <summary>A company owned by the given user.</summary>
    public Task<string> NewCompanyAsync(string ownerUserId, string? nif = null) => WithAsync(sp =>
        sp.GetRequiredService<TenantService>().CreateAsync(ownerUserId, string.Empty, "Empresa Teste Lda",
            nif ?? NewCompanyNif(), TenantEntityType.Company, CancellationToken.None));

    /// <summary>
    /// A platform administrator. Nothing in the program writes platform_admins: an operator does,
    /// as this does.
    /// </summary>
    public async Task<string> NewPlatformAdministratorAsync()
    {
        var (userId, _) = await NewUserAsync();
        await using var connection = await app.Host.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        await connection.ExecuteAsync("insert into platform_admins (user_id, role) values (@userId, 'administrator')", new { userId });
        return userId;
    }

    /// <summary>An accounting firm and its owner: created, verified by the platform, not subscribed.</summary>
    public async Task<(string FirmOwnerId, string FirmTenantId)> NewVerifiedFirmAsync()
    {
        var (ownerId, _) = await NewUserAsync();
        var firm = await WithAsync(sp => sp.GetRequiredService<AccountingFirmOnboardingService>().CreateFirstFirmAsync(
            ownerId, new AccountingFirmOnboardingRequest("Contas Certas Lda", NewCompanyNif(), TenantEntityType.Company, "Ana Contabilista"),
            DateTime.UtcNow, CancellationToken.None));
        await WithAsync(sp => sp.GetRequiredService<AccountingFirmVerificationService>().RequestAsync(ownerId, firm.TenantId, "OCC-12345", CancellationToken.None));
        var admin = await NewPlatformAdministratorAsync();
        await WithAsync(async sp =>
        {
            await sp.GetRequiredService<PlatformFirmService>().VerifyAsync(admin, firm.TenantId, "OCC-12345", "Checked against the order's list.", CancellationToken.None);
            return 0;
        });
        return (ownerId, firm.TenantId);
    }

    /// <summary>
    /// Subscribes a firm to an accounting plan of the catalog (host/appsettings.json): the checkout
    /// goes through the billing stand-in, which never takes a payment, so the payment is the
    /// provider's invoice.paid event, crafted here and handed to the program's own webhook service.
    /// </summary>
    public async Task SubscribeFirmAsync(string ownerId, string firmTenantId, string planKey = "firm_standard")
    {
        await WithAsync(sp => sp.GetRequiredService<AccountingSubscriptionService>().StartCheckoutAsync(ownerId, firmTenantId, planKey, CancellationToken.None));
        var subscription = await WithAsync(sp => sp.GetRequiredService<IAccountingSubscriptionRepository>().GetAsync(firmTenantId, CancellationToken.None));
        var plan = await WithAsync(async sp =>
        {
            var catalog = sp.GetRequiredService<AccountingSubscriptionPlanCatalog>();
            await catalog.EnsureFreshAsync(CancellationToken.None);
            return catalog.FindByKey(planKey)!;
        });
        var now = DateTime.UtcNow;
        var paid = await WithAsync(sp => sp.GetRequiredService<AccountingSubscriptionWebhookService>().HandleAsync(
            new AccountingSubscriptionEvent("evt_" + Guid.NewGuid().ToString("N"), "invoice.paid", now, Invoice: new AccountingInvoicePaidPayload(
                "in_" + Guid.NewGuid().ToString("N"), subscription!.StripeCustomerId!, "sub_" + Guid.NewGuid().ToString("N"),
                "subscription_create", 4900, "eur", [new AccountingInvoiceLine(plan.StripePriceId, now.AddMinutes(-1), now.AddMonths(1))])),
            CancellationToken.None));
        Assert.True(paid.Status == BillingWebhookHandleStatus.handled, paid.Message);
    }

    /// <summary>A subscribed accounting firm, its owner, and one managed client company.</summary>
    public async Task<(string FirmOwnerId, string FirmTenantId, string ClientTenantId, AccountingRelationship Relationship)> NewFirmWithClientAsync()
    {
        var (ownerId, firmTenantId) = await NewVerifiedFirmAsync();
        await SubscribeFirmAsync(ownerId, firmTenantId);
        var relationship = await WithAsync(sp => sp.GetRequiredService<ManagedClientService>().CreateAsync(
            ownerId, firmTenantId, "Cliente Gerido Lda", NewCompanyNif(), TenantEntityType.Company, CancellationToken.None));
        var today = DateTime.UtcNow;
        await WithAsync(async sp =>
        {
            await sp.GetRequiredService<AccountingProcessingAdministrationService>().ConfigureMonthlyIngestionAllowanceAsync(
                ownerId, firmTenantId, relationship.Id, new DateOnly(today.Year, today.Month, 1), 50, CancellationToken.None);
            return 0;
        });
        return (ownerId, firmTenantId, relationship.ClientTenantId, relationship);
    }

    /// <summary>A small valid PDF whose text holds the given lines.</summary>
    public static byte[] Pdf(params string[] lines)
    {
        var text = string.Join(") Tj T* (", lines.Select(l => l.Replace("(", "\\(").Replace(")", "\\)")));
        var stream = $"BT /F1 10 Tf 40 800 Td 12 TL ({text}) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>Uploads a document for a tenant through the upload job.</summary>
    public Task<InvoiceUploadIngestionResult> UploadAsync(string tenantId, string userId, byte[] content, string fileName = "fatura.pdf",
        AccountingRelationship? relationship = null) => WithAsync(sp =>
        sp.GetRequiredService<InvoiceUploadIngestionService>().IngestAsync(new InvoiceUploadIngestionRequest
        {
            TenantId = tenantId,
            UserId = userId,
            AccountingRelationshipId = relationship?.Id,
            AccountingTenantId = relationship?.AccountingTenantId,
            OriginalFileName = fileName,
            DeclaredContentType = "application/pdf",
            Content = new MemoryStream(content),
        }, CancellationToken.None));
}
