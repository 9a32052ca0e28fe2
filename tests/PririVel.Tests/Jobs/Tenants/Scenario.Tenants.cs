using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.EFatura;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;

namespace PririVel.Tests.App;

public sealed partial class Scenario
{
    /// <summary>A new user who joins the tenant through the owner's invite, accepted with the e-mailed token.</summary>
    public async Task<string> NewMemberAsync(string tenantId, string inviterId, TenantUserRole role = TenantUserRole.user)
    {
        var (userId, email) = await NewUserAsync();
        var invite = await WithAsync(sp => sp.GetRequiredService<TenantService>()
            .InviteOrAddAsync(tenantId, inviterId, email, null, role, default, "https://app.example.pt"));
        Assert.True(invite.Success, invite.Message);
        await DoAsync(sp => sp.GetRequiredService<InvitationService>().AcceptInviteAsync(LinkTokenTo(email), userId, default));
        return userId;
    }

    /// <summary>A new user whom the firm invites into its managed client (delegated client-user management), accepted.</summary>
    public async Task<string> NewClientUserAsync(string firmActorId, string clientTenantId)
    {
        var (userId, email) = await NewUserAsync();
        var invite = await WithAsync(sp => sp.GetRequiredService<ClientUserManagementService>()
            .InviteUserAsync(firmActorId, clientTenantId, email, null, default, "https://app.example.pt"));
        Assert.True(invite.Ok, invite.Message);
        await DoAsync(sp => sp.GetRequiredService<InvitationService>().AcceptInviteAsync(LinkTokenTo(email), userId, default));
        return userId;
    }

    /// <summary>Imports an e-Fatura CSV of purchases, one row per supplier "NIF - name", issued on the given day.</summary>
    public async Task<EFaturaImportOutcome> ImportPurchasesAsync(string tenantId, string userId, AccountingRelationship? relationship, DateOnly issued, params string[] suppliers)
    {
        var csv = "Setor;Emitente;Nº Fatura / ATCUD;Tipo;Data Emissão;Total;IVA;Base Tributável;Situação;Comunicação Emitente;Comunicação Adquirente\n"
            + string.Concat(suppliers.Select((supplier, i) => $"Geral;{supplier};FT {Guid.NewGuid():N} / ABC-{i};Fatura;{issued:yyyy-MM-dd};123,00 €;23,00 €;100,00 €;Registado;X;\n"));
        var outcome = await WithAsync(sp => sp.GetRequiredService<EFaturaImportService>().ImportAsync(new EFaturaImportRequest
        {
            TenantId = tenantId,
            UserId = userId,
            AccountingRelationshipId = relationship?.Id,
            AccountingTenantId = relationship?.AccountingTenantId,
            OriginalFileName = "efatura.csv",
            DeclaredContentType = "text/csv",
            Content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(csv)),
        }, default));
        Assert.True(outcome.Status == EFaturaImportOutcomeStatus.Imported, outcome.RejectionReason);
        return outcome;
    }


    /// <summary>
    /// A subscribed firm and a company of its own owner that the firm asked for and the owner
    /// approved (an active relationship with a client that has an owner to decide and be told).
    /// </summary>
    public async Task<(string FirmOwnerId, string FirmTenantId, string ClientOwnerId, string ClientEmail, string ClientTenantId, AccountingRelationship Relationship)> NewFirmWithOwnedClientAsync()
    {
        var (firmOwnerId, firmId) = await NewVerifiedFirmAsync();
        await SubscribeFirmAsync(firmOwnerId, firmId);
        var (clientOwnerId, clientEmail) = await NewUserAsync();
        var nif = NewCompanyNif();
        var clientId = await NewCompanyAsync(clientOwnerId, nif);
        var requested = await WithAsync(sp => sp.GetRequiredService<ManagedClientService>()
            .CreateAsync(firmOwnerId, firmId, "Cliente", nif, TenantEntityType.Company, default));
        var active = await WithAsync(sp => sp.GetRequiredService<AccountingRelationshipApprovalService>()
            .ApproveAsync(requested.Id, clientId, clientOwnerId, default));
        return (firmOwnerId, firmId, clientOwnerId, clientEmail, clientId, active);
    }
}
