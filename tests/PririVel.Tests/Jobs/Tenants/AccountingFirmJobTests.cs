/*
 * Integration tests of how an accounting firm gains and loses reach into a client company. Access
 * to an existing client is requested by NIF and becomes active only when the client's owner
 * approves it. The firm owner then grants or batch-assigns capabilities to an employee, and each
 * step is checked through DelegatedTenantAccessService. The checks then cover the client
 * withdrawing one grant, the firm unassigning the employee and the client revoking the
 * relationship. A second test checks that a client with an open relationship cannot be claimed by
 * another firm, and that an employee cannot grant capabilities.
 */
using Microsoft.Extensions.DependencyInjection;
using PririVel.Application.Tenancy;
using PririVel.Domain.Tenancy;
using PririVel.Tests.App;
using PririVel.Tests.Database;

namespace PririVel.Tests.Jobs.Tenants;

/// <summary>
/// Firm onboarding, managed clients, relationship approval and capabilities; an employee's
/// delegated access to the client follows the grants.
/// </summary>
[Collection(DatabaseCollection.Name)]
public sealed class AccountingFirmJobTests(AppFixture app)
{
    /// <summary>
    /// Helpers for firms, users and scoped service calls on the shared fixture.
    /// </summary>
    private readonly Scenario _scenario = new(app);

    [Fact]
    public async Task AFirmAsksForAnExistingCompanyWhichApprovesAndTheFirmGrantsItsEmployeeAccess()
    {
        var (firmOwnerId, firmId) = await _scenario.NewVerifiedFirmAsync();
        // The firm gets a subscription before it asks for a client.
        await _scenario.SubscribeFirmAsync(firmOwnerId, firmId);
        Assert.Equal(firmId, (await _scenario.WithAsync(sp => sp.GetRequiredService<AccountingFirmOnboardingService>().ListFirmsAsync(firmOwnerId, default))).Single().TenantId);
        var (clientOwnerId, clientEmail) = await _scenario.NewUserAsync();
        var nif = Scenario.NewCompanyNif();
        var clientId = await _scenario.NewCompanyAsync(clientOwnerId, nif);

        // The firm asks under a different name but an existing company's NIF. The request is
        // expected to attach to that company's tenant as Pending instead of creating a new client.
        var requested = await _scenario.WithAsync(sp => sp.GetRequiredService<ManagedClientService>()
            .CreateAsync(firmOwnerId, firmId, "Outro Nome", nif, TenantEntityType.Company, default));
        Assert.Equal((AccountingRelationshipStatus.Pending, clientId), (requested.Status, requested.ClientTenantId));
        // The client's owner is told by email that access was requested.
        Assert.StartsWith("Pedido de acesso", app.LastEmailTo(clientEmail)!["Subject"]!.GetValue<string>());

        // The approval service is resolved again inside each scoped call, not held across calls.
        var approvals = (IServiceProvider sp) => sp.GetRequiredService<AccountingRelationshipApprovalService>();
        var pending = (await _scenario.WithAsync(sp => approvals(sp).ListPendingDetailsForApproverAsync(clientOwnerId, default))).Single();
        // The approver sees the requesting firm's name and verified flag next to the request.
        Assert.Equal((requested.Id, "Contas Certas Lda", true), (pending.Relationship.Id, pending.Firm.Name, pending.Firm.Verified));
        await _scenario.WithAsync(sp => approvals(sp).ApproveAsync(requested.Id, clientId, clientOwnerId, default));
        Assert.Equal(requested.Id, (await _scenario.WithAsync(sp => approvals(sp).ListActiveDetailsForClientAsync(clientId, clientOwnerId, default))).Single().Relationship.Id);

        // The firm owner grants a plain employee documents and client-user management, which the approval authorised.
        var employeeId = await _scenario.NewMemberAsync(firmId, firmOwnerId);
        var capabilities = (IServiceProvider sp) => sp.GetRequiredService<AccountingRelationshipCapabilityService>();
        // Checks whether the employee can reach the client with one capability; null means no
        // access.
        var access = (AccountingCapability capability) => _scenario.WithAsync(sp => sp.GetRequiredService<DelegatedTenantAccessService>()
            .FindActiveAccessAsync(employeeId, clientId, capability, default));
        // Approval alone gives the employee nothing until the firm owner grants capabilities.
        Assert.Null(await access(AccountingCapability.DocumentsRead));
        await _scenario.DoAsync(sp => capabilities(sp).GrantAsync(firmOwnerId, firmId, requested.Id, employeeId,
            AccountingCapability.DocumentsRead | AccountingCapability.ClientUserManagement, default));
        Assert.NotNull(await access(AccountingCapability.ClientUserManagement));
        // One real relationship id and one unknown id. Each item gets its own status, and the
        // unknown one fails without stopping the other.
        var batch = await _scenario.WithAsync(sp => capabilities(sp).AssignBatchAsync(firmOwnerId, firmId, employeeId, [requested.Id, "unknown"], default));
        Assert.Equal([AccountingBatchItemStatus.Succeeded, AccountingBatchItemStatus.Failed], batch.Select(b => b.Status));
        // The batch assignment adds DocumentsWrite on top of the earlier DocumentsRead and
        // ClientUserManagement.
        Assert.Equal(AccountingCapability.DocumentsRead | AccountingCapability.DocumentsWrite | AccountingCapability.ClientUserManagement,
            (await _scenario.WithAsync(sp => capabilities(sp).ListForRelationshipAsync(firmOwnerId, firmId, requested.Id, default))).Single().Capabilities);

        // The client withdraws client-user management, then ends the relationship.
        await _scenario.DoAsync(sp => approvals(sp).SetClientUserManagementGrantAsync(requested.Id, clientId, clientOwnerId, false, default));
        // The client's withdrawal removes client-user management from the employee at once, but
        // the other capabilities stay.
        Assert.Null(await access(AccountingCapability.ClientUserManagement));
        Assert.NotNull(await access(AccountingCapability.DocumentsWrite));
        var unassigned = await _scenario.WithAsync(sp => capabilities(sp).UnassignBatchAsync(firmOwnerId, firmId, employeeId, [requested.Id], default));
        Assert.Equal(AccountingBatchItemStatus.Succeeded, unassigned.Single().Status);
        // Once unassigned, the employee loses all reach into the client.
        Assert.Null(await access(AccountingCapability.DocumentsRead));
        // The firm owner still reaches the client, because that access does not depend on the
        // employee assignment.
        Assert.NotNull(await _scenario.WithAsync(sp => sp.GetRequiredService<DelegatedTenantAccessService>().FindActiveAccessAsync(firmOwnerId, clientId, AccountingCapability.DocumentsRead, default)));
        await _scenario.DoAsync(sp => approvals(sp).RevokeAsync(requested.Id, clientId, clientOwnerId, default));
        // Ending the relationship removes the owner's access too.
        Assert.Null(await _scenario.WithAsync(sp => sp.GetRequiredService<DelegatedTenantAccessService>().FindActiveAccessAsync(firmOwnerId, clientId, AccountingCapability.DocumentsRead, default)));
    }

    [Fact]
    public async Task AClientWithAnOpenRelationshipCannotBeClaimedByAnotherFirmNorSelfGrantedByAnEmployee()
    {
        var (firmOwnerId, firmId, clientId, relationship) = await _scenario.NewFirmWithClientAsync();
        var (otherOwnerId, otherFirmId) = await _scenario.NewVerifiedFirmAsync();
        var clientNif = (await _scenario.WithAsync(sp => sp.GetRequiredService<TenantService>().GetByIdAsync(clientId, default)))!.Nif!;

        // The client already has an open relationship, so a second firm's request conflicts.
        await Assert.ThrowsAsync<AccountingRelationshipConflictException>(() => _scenario.WithAsync(sp => sp.GetRequiredService<ManagedClientService>()
            .CreateAsync(otherOwnerId, otherFirmId, "Cliente", clientNif, TenantEntityType.Company, default)));
        var employeeId = await _scenario.NewMemberAsync(firmId, firmOwnerId);
        // An employee acting as the granter is refused, whoever the target is.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _scenario.DoAsync(sp => sp.GetRequiredService<AccountingRelationshipCapabilityService>()
            .GrantAsync(employeeId, firmId, relationship.Id, firmOwnerId, AccountingCapability.DocumentsRead, default)));
    }
}
