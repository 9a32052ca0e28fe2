namespace PririVel.Application.EFatura;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PririVel.Abstractions.Persistence;
using PririVel.Domain.EFatura;
using PririVel.Domain.Invoices;
using Microsoft.Extensions.Logging;

/// <summary>
/// Finds, suggests, creates and removes the links between accepted e-Fatura
/// rows and invoice documents, and propagates the matched e-Fatura's fiscal
/// fields onto the document. NEVER transitions an e-Fatura row's
/// parse_status, and NEVER creates financial records.
/// </summary>
public sealed class EFaturaDocumentMatchingService
{
	private readonly IEFaturaRepository _efatura;
	private readonly IEFaturaDocumentMatchRepository _matches;
	private readonly IInvoiceManagementRepository _documents;
	private readonly IEFaturaDocumentRequestRepository? _documentRequests;
	private readonly IBankMovementAllocationRepository? _allocations;
	private readonly IUnitOfWork _uow;
	private readonly ILogger<EFaturaDocumentMatchingService> _logger;

	/// <summary>
	/// The request and allocation repositories are optional. Without them, document requests stay
	/// open and bank allocations are never cleared.
	/// </summary>
	public EFaturaDocumentMatchingService(
		IEFaturaRepository efatura,
		IEFaturaDocumentMatchRepository matches,
		IInvoiceManagementRepository documents,
		IUnitOfWork uow,
		ILogger<EFaturaDocumentMatchingService> logger,
		IEFaturaDocumentRequestRepository? documentRequests = null,
		IBankMovementAllocationRepository? allocations = null)
	{
		_efatura = efatura;
		_matches = matches;
		_documents = documents;
		_uow = uow;
		_logger = logger;
		_documentRequests = documentRequests;
		_allocations = allocations;
	}

	/// <summary>
	/// Automatic matching pass for one import: each accepted row with an
	/// Issuer NIF is scored against its supplier's persisted documents and
	/// linked only when exactly one candidate qualifies. Each row runs in its
	/// own transaction with exception isolation so one malformed row cannot
	/// block the others; the import itself always succeeds.
	/// </summary>
	public async Task<EFaturaMatchImportOutcome> MatchImportAsync(
		string tenantId, Guid importId, CancellationToken ct)
	{
		// Each row runs in its own transaction. If there is already an
		// ambient transaction, concealing one row's potential failure inside
		// a consumer's transaction defeats the isolation this contract
		// exists to provide.
		if (_uow.Transaction is not null)
			throw new InvalidOperationException(
				"EFaturaDocumentMatchingService.MatchImportAsync cannot run inside an ambient transaction: it must own its own transaction per row so one row's failure never blocks the rest.");

		var rowsForImport = await _efatura.ListAcceptedRowsByImportAsync(tenantId, importId, ct);
		var autoMatched = 0;
		var failed = 0;

		// Exceptions are contained per row. The row is counted as failed, and the rest of the
		// import continues.
		foreach (var row in rowsForImport)
			try
			{
				if (await TryAutoMatchRowAsync(tenantId, row, ct))
					autoMatched++;
			}
			catch (Exception ex)
			{
				failed++;
				_logger.LogWarning(
					ex, "e-Fatura auto-match failed for one row. TenantId={TenantId} ImportId={ImportId} RowId={RowId}",
					tenantId, importId, row.Id);
			}

		_logger.LogInformation(
			"e-Fatura document matching completed. TenantId={TenantId} ImportId={ImportId} RowsEvaluated={RowsEvaluated} AutoMatchedCount={AutoMatchedCount}",
			tenantId, importId, rowsForImport.Count, autoMatched);

		// Any failed row turns the status into completed_with_failures. RowsEvaluated counts all
		// accepted rows, including failed and unmatched ones.
		return new EFaturaMatchImportOutcome
		{
			Status = failed == 0
				? EFaturaMatchImportOutcomeStatus.Completed
				: EFaturaMatchImportOutcomeStatus.Failed,
			RowsEvaluated = rowsForImport.Count,
			AutoMatchedCount = autoMatched,
			RowsFailed = failed,
		};
	}

	/// <summary>Returns true when automatically matched. Throws on one row's failure (per-row transaction).</summary>
	private async Task<bool> TryAutoMatchRowAsync(string tenantId, EFaturaImportRow row, CancellationToken ct)
	{
		if (string.IsNullOrWhiteSpace(row.IssuerNif))
			return false; // no supplier key -> never automatic
		// A row that is already linked is skipped, so rerunning the import pass does not relink
		// it.
		if (await _matches.GetActiveByRowAsync(tenantId, row.Id!.Value, ct) is not null)
			return false; // already linked

		var candidates = await _documents.ListPersistedBySupplierNifAsync(
			tenantId, row.IssuerNif!, Array.Empty<Guid>(), ct);

		var scored = candidates.Select(d => EFaturaDocumentMatchScorePolicy.Score(row, d))
			.Where(c => c.IsAutoMatchEligible)
			.ToList();
		// Zero or several eligible documents both leave the row for manual linking. Auto-linking
		// happens only on a unique qualifier.
		if (scored.Count != 1)
			return false; // none or ambiguous -> leave to the manual flow

		var best = scored[0];
		return await PersistAutoMatchAsync(tenantId, row, best.DocumentFileId, best.Reasons, ct);
	}

	/// <summary>Document-side trigger: look for a unique e-Fatura row for a freshly persisted document.</summary>
	public async Task<bool> TryAutoMatchDocumentAsync(string tenantId, Guid documentFileId, CancellationToken ct)
	{
		if (_uow.Transaction is not null)
			throw new InvalidOperationException(
				"EFaturaDocumentMatchingService.TryAutoMatchDocumentAsync cannot run inside an ambient transaction.");

		var document = await _documents.GetByIdForTenantAsync(documentFileId, tenantId, ct);
		if (document is null || document.Status != InvoiceFileStatus.persisted || string.IsNullOrWhiteSpace(document.SupplierNif))
			return false;
		if (await _matches.GetActiveByDocumentAsync(tenantId, documentFileId, ct) is not null)
			return false; // already linked

		// Rows that already have an active match are excluded, so a row is never offered for two
		// documents.
		var excluded = await _matches.ListActiveMatchedRowIdsAsync(tenantId, ct);
		var rows = (await _efatura.ListUnmatchedByIssuerNifAsync(tenantId, document.SupplierNif!, excluded, ct)).ToList();
		if (!string.IsNullOrWhiteSpace(document.Atcud))
		{
			var byAtcud = await _efatura.ListUnmatchedByAtcudAsync(tenantId, document.Atcud!, excluded, ct);
			// Ids are nullable, so they are cast to Guid? to compare against the ATCUD rows. Rows
			// already found by NIF are not added twice.
			var known = rows.Select(x => (Guid?)x.Id).ToHashSet();
			rows.AddRange(byAtcud.Where(x => !known.Contains(x.Id)));
		}

		var scored = rows.Select(row => (row, score: EFaturaDocumentMatchScorePolicy.Score(row, document)))
			.Where(x => x.score.IsAutoMatchEligible)
			.ToList();
		// The same uniqueness rule applies from the document side. Any ambiguity returns false
		// without writing.
		if (scored.Count != 1)
			return false;

		return await PersistAutoMatchAsync(tenantId, scored[0].row, documentFileId, scored[0].score.Reasons, ct);
	}

	/// <summary>Create an auto_exact match + propagate fiscal fields in one transaction. False on a lost race (concurrency conflict).</summary>
	private async Task<bool> PersistAutoMatchAsync(
		string tenantId, EFaturaImportRow row, Guid documentFileId,
		IReadOnlyList<string> reasons, CancellationToken ct)
	{
		await _uow.BeginAsync(ct);
		try
		{
			var match = await _matches.CreateAsync(new EFaturaDocumentMatch
			{
				TenantId = tenantId,
				EFaturaImportRowId = row.Id!.Value,
				DocumentFileId = documentFileId,
				MatchOrigin = EFaturaDocumentMatchOrigin.auto_exact,
				MatchReasons = reasons,
			}, ct);
			// The document is reloaded and must still be persisted; otherwise this throws, the
			// generic catch rolls back the new match, and the exception reaches the caller.
			var cleared = await OverwriteDocumentFieldsAsync(tenantId, documentFileId, row, match.Id!.Value, createdByUserId: null, ct);
			if (cleared.Count > 0)
				_logger.LogWarning(
					"e-Fatura auto-match of document {DocumentId} changed its total; {Count} bank allocation(s) were removed.",
					documentFileId, cleared.Count);
			// Open document requests are resolved only when that repository was supplied, in the
			// same transaction as the match.
			if (_documentRequests is not null)
				await _documentRequests.ResolveOpenForMatchAsync(
					tenantId, row.Id!.Value, documentFileId, match.Id!.Value, ct);
			await _uow.CommitAsync(ct);
			return true;
		}
		catch (EFaturaDocumentMatchConflictException)
		{
			await _uow.RollbackAsync(ct);
			return false; // another actor linked this row first
		}
		catch
		{
			await _uow.RollbackAsync(ct);
			throw;
		}
	}

	/// <summary>
	/// Ranked candidate documents for the manual finder (the record-side
	/// suggestion list): the supplier's persisted documents, union-merged
	/// with any persisted document sharing the row's exact ATCUD, scored by
	/// the shared policy, highest first and best candidate flagged.
	/// </summary>
	public async Task<IReadOnlyList<EFaturaDocumentMatchCandidate>> SuggestCandidatesAsync(
		string tenantId, Guid recordId, CancellationToken ct)
	{
		var row = await _efatura.GetRecordByIdAsync(tenantId, recordId, ct);
		if (row is null || string.IsNullOrWhiteSpace(row.IssuerNif))
			return Array.Empty<EFaturaDocumentMatchCandidate>();

		var emittedDocuments = await _documents.ListPersistedBySupplierNifAsync(
			tenantId, row.IssuerNif!, Array.Empty<Guid>(), ct);
		var candidates = emittedDocuments.ToList();
		if (!string.IsNullOrWhiteSpace(row.Atcud))
		{
			var byAtcud = await _documents.ListPersistedByAtcudAsync(
				tenantId, row.Atcud!, Array.Empty<Guid>(), ct);
			var known = candidates.Select(d => d.Id).ToHashSet();
			candidates.AddRange(byAtcud.Where(d => !known.Contains(d.Id)));
		}
		// The whole list is ranked, eligible or not. Only the first entry is rebuilt with
		// IsBestCandidate set, because the candidate is replaced rather than modified.
		var scored = candidates
			.Select(document => EFaturaDocumentMatchScorePolicy.Score(row, document))
			.OrderByDescending(c => c.Score)
			.ToList();

		// An empty list is returned as is, with nothing flagged.
		if (scored.Count > 0)
		{
			var top = scored[0];
			scored[0] = new EFaturaDocumentMatchCandidate
			{
				DocumentFileId = top.DocumentFileId,
				DocumentNumber = top.DocumentNumber,
				SupplierName = top.SupplierName,
				SupplierNif = top.SupplierNif,
				Atcud = top.Atcud,
				IssueDate = top.IssueDate,
				TotalAmount = top.TotalAmount,
				Currency = top.Currency,
				Score = top.Score,
				IsBestCandidate = true,
				IsAutoMatchEligible = top.IsAutoMatchEligible,
				Reasons = top.Reasons,
			};
		}
		return scored;
	}

	/// <summary>
	/// Ranked e-Fatura row candidates for one invoice document (reverse of
	/// the record-side finder): the supplier's unmatched accepted rows by
	/// Supplier NIF, union-merged with any unmatched row sharing the
	/// document's exact ATCUD, scored by the SHARED policy.
	/// </summary>
	public async Task<IReadOnlyList<EFaturaDocumentMatchCandidate>> SuggestCandidatesForDocumentAsync(
		string tenantId, Guid documentFileId, CancellationToken ct)
	{
		var document = await _documents.GetByIdForTenantAsync(documentFileId, tenantId, ct);
		return await SuggestCandidatesForLoadedDocumentAsync(tenantId, document, ct);
	}

	private async Task<IReadOnlyList<EFaturaDocumentMatchCandidate>> SuggestCandidatesForLoadedDocumentAsync(
		string tenantId, InvoiceFile? document, CancellationToken ct)
	{
		if (document is null || string.IsNullOrWhiteSpace(document.SupplierNif))
			return Array.Empty<EFaturaDocumentMatchCandidate>();

		// Rows that already have an active link are excluded, as on the automatic path, so the
		// suggestions match what can still be linked.
		var excluded = await _matches.ListActiveMatchedRowIdsAsync(tenantId, ct);
		var combined = (await _efatura.ListUnmatchedByIssuerNifAsync(tenantId, document.SupplierNif!, excluded, ct)).ToList();
		if (!string.IsNullOrWhiteSpace(document.Atcud))
		{
			var byAtcud = await _efatura.ListUnmatchedByAtcudAsync(tenantId, document.Atcud!, excluded, ct);
			var known = combined.Select(r => r.Id).ToHashSet();
			combined.AddRange(byAtcud.Where(r => !known.Contains(r.Id)));
		}

		// Reverse finder: each candidate describes the e-Fatura row, carrying
		// the SHARED policy's score for that row against this document.
		var scored = combined
			.Select(row => (row, score: Score(row, document)))
			.OrderByDescending(x => x.score.Score)
			.ToList();

		if (scored.Count == 0)
			return Array.Empty<EFaturaDocumentMatchCandidate>();

		var result = scored.Select(x => x.score).ToList();
		// Only the top-scored row is rebuilt with IsBestCandidate set, which needs at least one
		// entry, as checked above.
		result[0] = new EFaturaDocumentMatchCandidate
		{
			DocumentFileId = result[0].DocumentFileId,
			DocumentNumber = result[0].DocumentNumber,
			SupplierName = result[0].SupplierName,
			SupplierNif = result[0].SupplierNif,
			Atcud = result[0].Atcud,
			IssueDate = result[0].IssueDate,
			TotalAmount = result[0].TotalAmount,
			Currency = result[0].Currency,
			Score = result[0].Score,
			IsBestCandidate = true,
			IsAutoMatchEligible = result[0].IsAutoMatchEligible,
			Reasons = result[0].Reasons,
		};
		return result;
	}

	public async Task<EFaturaDocumentCandidateLookupResult> LookupCandidatesForDocumentAsync(
		string tenantId, Guid documentFileId, CancellationToken ct)
	{
		var document = await _documents.GetByIdForTenantAsync(documentFileId, tenantId, ct);
		// A missing document is reported as having no compatible record rather than as an error.
		if (document is null)
			return new EFaturaDocumentCandidateLookupResult
			{
				Candidates = Array.Empty<EFaturaDocumentMatchCandidate>(),
				Conflicts = Array.Empty<EFaturaDocumentReconciliationConflict>(),
				EmptyReason = EFaturaDocumentCandidateLookupEmptyReason.NoCompatibleRecord,
			};

		var candidates = await SuggestCandidatesForLoadedDocumentAsync(tenantId, document, ct);
		if (candidates.Count > 0)
			return new EFaturaDocumentCandidateLookupResult
			{
				Candidates = candidates,
				Conflicts = Array.Empty<EFaturaDocumentReconciliationConflict>(),
				EmptyReason = EFaturaDocumentCandidateLookupEmptyReason.None,
			};
		// Conflicts are searched only when there are no candidates, and only when both date and
		// total are known, because those two values are the search keys.
		if (!document.IssueDate.HasValue || !document.TotalAmount.HasValue)
			return new EFaturaDocumentCandidateLookupResult
			{
				Candidates = candidates,
				Conflicts = Array.Empty<EFaturaDocumentReconciliationConflict>(),
				EmptyReason = EFaturaDocumentCandidateLookupEmptyReason.NoCompatibleRecord,
			};

		// Keyset paging over reconciled documents with the same issue date and total. Each page
		// continues after the last (UpdatedUtc, DocumentFileId) pair.
		DateTime? keysetUpdatedUtc = null;
		Guid? keysetDocumentFileId = null;
		IReadOnlyList<EFaturaDocumentReconciliationConflict> ranked =
			Array.Empty<EFaturaDocumentReconciliationConflict>();
		while (true)
		{
			const int PageSize = 20;
			var deterministicPage = await _documents
				.ListReconciledDocumentsByDateAndAmountAsync(
					tenantId,
					documentFileId,
					document.IssueDate.Value,
					document.TotalAmount.Value,
					keysetUpdatedUtc,
					keysetDocumentFileId,
					PageSize,
					ct);

			var pageConflicts = deterministicPage
				.Select(candidate => EFaturaDocumentReconciliationConflictPolicy.Classify(document, candidate))
				.Where(conflict => conflict is not null)
				.Select(conflict => conflict!);

			// Ranking and limiting after every page keeps the accumulated conflict list bounded,
			// however many pages are read.
			ranked = EFaturaDocumentReconciliationConflictPolicy.RankAndLimit(
				ranked.Concat(pageConflicts));
			// A short page ends the loop. A full final page of exactly 20 costs one extra, empty
			// query.
			if (deterministicPage.Count < PageSize)
				break;

			var lastCandidate = deterministicPage[^1];
			keysetUpdatedUtc = lastCandidate.UpdatedUtc;
			keysetDocumentFileId = lastCandidate.DocumentFileId;
		}

		return new EFaturaDocumentCandidateLookupResult
		{
			Candidates = candidates,
			Conflicts = ranked,
			EmptyReason = ranked.Count > 0
				? EFaturaDocumentCandidateLookupEmptyReason.ProbableDuplicateAlreadyReconciled
				: EFaturaDocumentCandidateLookupEmptyReason.NoCompatibleRecord,
		};
	}

	/// <summary>The shared policy's score, projected onto the row's own fields.</summary>
	private static EFaturaDocumentMatchCandidate Score(EFaturaImportRow row, Domain.Invoices.InvoiceFile document)
	{
		// The candidate describes the e-Fatura row, not the document. DocumentFileId carries the
		// row's Id, and the number, supplier, ATCUD, date and total come from the row. Only the
		// score, eligibility and reasons come from the policy. Currency stays null because the row
		// supplies none.
		var scored = EFaturaDocumentMatchScorePolicy.Score(row, document);
		return new EFaturaDocumentMatchCandidate
		{
			DocumentFileId = row.Id!.Value,
			DocumentNumber = row.DocumentNumberNormalized ?? row.DocumentNumberRaw,
			SupplierName = row.IssuerName,
			SupplierNif = row.IssuerNif,
			Atcud = row.Atcud,
			IssueDate = row.IssueDate?.ToDateTime(TimeOnly.MinValue),
			TotalAmount = row.TotalAmount,
			Currency = null,
			Score = scored.Score,
			IsBestCandidate = false,
			IsAutoMatchEligible = scored.IsAutoMatchEligible,
			Reasons = scored.Reasons,
		};
	}

	/// <summary>
	/// Manual match from the finder: re-verified in one transaction that the
	/// chosen document is a persisted document of the row's Issuer NIF
	/// supplier or shares the row's exact ATCUD. Fiscal fields are
	/// overwritten. False when any check fails (the caller maps this to a
	/// generic, non-diagnostic error).
	/// </summary>
	public async Task<bool> ConfirmManualMatchAsync(
		string tenantId, Guid recordId, Guid documentFileId, string userId, CancellationToken ct)
		=> (await ConfirmManualMatchWithOutcomeAsync(tenantId, recordId, documentFileId, userId, ct)).Matched;

	public async Task<EFaturaManualMatchOutcome> ConfirmManualMatchWithOutcomeAsync(
		string tenantId, Guid recordId, Guid documentFileId, string userId, CancellationToken ct)
	{
		// Callers inside a transaction are rejected, so the match, the field overwrite and the
		// allocation removal always commit or roll back together here.
		if (_uow.Transaction is not null)
			throw new InvalidOperationException(
				"EFaturaDocumentMatchingService.ConfirmManualMatchAsync cannot run inside an ambient transaction.");

		var row = await _efatura.GetRecordByIdAsync(tenantId, recordId, ct);
		// Only accepted rows with an Issuer NIF can be linked manually. Every other case returns
		// NotMatched without opening a transaction.
		if (row is null || row.ParseStatus != EFaturaRowParseStatus.accepted || string.IsNullOrWhiteSpace(row.IssuerNif))
			return EFaturaManualMatchOutcome.NotMatched;

		await _uow.BeginAsync(ct);
		try
		{
			// Eligibility is checked again inside the transaction, so a document that changed
			// since it was suggested is rejected here.
			var candidates = await _documents.ListPersistedBySupplierNifAsync(
				tenantId, row.IssuerNif!, Array.Empty<Guid>(), ct);
			var isCandidate = candidates.Any(d => d.Id == documentFileId);
			if (!isCandidate && !string.IsNullOrWhiteSpace(row.Atcud))
			{
				// The suggestion path includes the exact ATCUD as a second
				// reconciliation key, so a manual confirmation coming from
				// that UI must accept such a document too.
				var byAtcud = await _documents.ListPersistedByAtcudAsync(
					tenantId, row.Atcud!, Array.Empty<Guid>(), ct);
				isCandidate = byAtcud.Any(d => d.Id == documentFileId);
			}
			// The transaction is already open, so it must be rolled back before this early return.
			if (!isCandidate)
			{
				await _uow.RollbackAsync(ct);
				return EFaturaManualMatchOutcome.NotMatched;
			}

			var match = await _matches.CreateAsync(new EFaturaDocumentMatch
			{
				TenantId = tenantId,
				EFaturaImportRowId = recordId,
				DocumentFileId = documentFileId,
				MatchOrigin = EFaturaDocumentMatchOrigin.manual,
				CreatedByUserId = userId,
				MatchReasons = new[] { "manual_user_confirmed" },
			}, ct);
			var cleared = await OverwriteDocumentFieldsAsync(tenantId, documentFileId, row, match.Id!.Value, userId, ct);
			if (_documentRequests is not null)
				await _documentRequests.ResolveOpenForMatchAsync(
					tenantId, recordId, documentFileId, match.Id!.Value, ct);
			await _uow.CommitAsync(ct);
			// The outcome carries any bank allocations that were removed because the total
			// changed.
			return new EFaturaManualMatchOutcome(true, cleared);
		}
		catch (EFaturaDocumentMatchConflictException)
		{
			await _uow.RollbackAsync(ct);
			return EFaturaManualMatchOutcome.NotMatched;
		}
		catch
		{
			await _uow.RollbackAsync(ct);
			throw;
		}
	}

	/// <summary>
	/// This runs in its own transaction. The result is whatever the repository reports about
	/// whether an active match was removed.
	/// </summary>
	public async Task<bool> RemoveMatchAsync(string tenantId, Guid recordId, string userId, CancellationToken ct)
	{
		if (_uow.Transaction is not null)
			throw new InvalidOperationException(
				"EFaturaDocumentMatchingService.RemoveMatchAsync cannot run inside an ambient transaction.");

		await _uow.BeginAsync(ct);
		try
		{
			var removed = await _matches.RemoveActiveByRowAsync(tenantId, recordId, userId, ct);
			await _uow.CommitAsync(ct);
			return removed;
		}
		catch
		{
			await _uow.RollbackAsync(ct);
			throw;
		}
	}

	/// <summary>
	/// Overwrites the document's fiscal fields with the matched e-Fatura
	/// values, auditing every changed field. When both totals are known and
	/// differ by more than half a cent, the document's active bank
	/// allocations are removed and returned.
	/// </summary>
	private async Task<IReadOnlyList<BankMovementInvoiceAllocation>> OverwriteDocumentFieldsAsync(
		string tenantId, Guid documentFileId, EFaturaImportRow row, Guid matchId, string? createdByUserId,
		CancellationToken ct)
	{
		var document = await _documents.GetByIdForTenantAsync(documentFileId, tenantId, ct);
		if (document is null || document.Status != InvoiceFileStatus.persisted)
			throw new InvalidOperationException(
				"The matched document is no longer eligible for fiscal-field updates.");

		var sourceRowId = row.Id!.Value;
		var rowIssueDate = row.IssueDate?.ToDateTime(TimeOnly.MinValue);
		await RecordFieldOverrideAsync(tenantId, documentFileId, matchId, sourceRowId,
			"supplier_name", document.SupplierName, row.IssuerName, createdByUserId, ct);
		await RecordFieldOverrideAsync(tenantId, documentFileId, matchId, sourceRowId,
			"supplier_nif", document.SupplierNif, row.IssuerNif, createdByUserId, ct);
		await RecordFieldOverrideAsync<decimal?>(tenantId, documentFileId, matchId, sourceRowId,
			"total_amount", document.TotalAmount, row.TotalAmount, createdByUserId, ct);
		await RecordFieldOverrideAsync<decimal?>(tenantId, documentFileId, matchId, sourceRowId,
			"vat_amount", document.VatAmount, row.VatAmount, createdByUserId, ct);
		await RecordFieldOverrideAsync<decimal?>(tenantId, documentFileId, matchId, sourceRowId,
			"net_amount", document.NetAmount, row.TaxableBaseAmount, createdByUserId, ct);
		await RecordFieldOverrideAsync<DateTime?>(tenantId, documentFileId, matchId, sourceRowId,
			"issue_date", document.IssueDate, rowIssueDate, createdByUserId, ct);
		await RecordFieldOverrideAsync(tenantId, documentFileId, matchId, sourceRowId,
			"atcud", document.Atcud, row.Atcud, createdByUserId, ct);

		IReadOnlyList<BankMovementInvoiceAllocation> cleared = Array.Empty<BankMovementInvoiceAllocation>();
		// Allocations are dropped only when both totals are known and differ by more than 0.005.
		// For example, 100.00 against 100.004 keeps them, while 100.00 against 100.01 removes
		// them. A missing total on either side never clears anything.
		if (_allocations is not null
			&& row.TotalAmount is decimal rowTotal
			&& document.TotalAmount is decimal documentTotal
			&& Math.Abs(rowTotal - documentTotal) > 0.005m)
		{
			// The active allocations are listed before removal, so the caller gets back exactly
			// the set that was removed. This runs inside the caller's transaction, so a later
			// failure restores them.
			cleared = await _allocations.ListActiveByInvoiceAsync(tenantId, documentFileId, ct);
			if (cleared.Count > 0)
				await _allocations.RemoveActiveByInvoiceAsync(tenantId, documentFileId, createdByUserId, ct);
		}

		// This write comes after the audit events and the total comparison because both of those
		// read the document's old values, loaded above.
		await _documents.UpdateFromEFaturaMatchAsync(
			documentFileId, tenantId, row.IssuerName, row.IssuerNif,
			row.TotalAmount, row.VatAmount, row.TaxableBaseAmount,
			rowIssueDate, null, row.Atcud, ct);
		return cleared;
	}

	private async Task RecordFieldOverrideAsync<T>(
		string tenantId,
		Guid documentFileId,
		Guid matchId,
		Guid sourceRowId,
		string fieldName,
		T beforeValue,
		T afterValue,
		string? createdByUserId,
		CancellationToken ct)
	{
		// A null incoming value records nothing, and the write below still receives that null.
		// Equal values also record nothing. Decimal equality ignores scale, so 100.0 against
		// 100.00 produces no event.
		if (afterValue is null || Equals(beforeValue, afterValue))
			return;
		// Each value is wrapped as {"v": value} so nulls, strings, numbers and dates all serialize
		// to a JSON object of one shape.
		var before = beforeValue is null
			? null
			: JsonSerializer.Serialize(new { v = beforeValue });
		var after = afterValue is null
			? null
			: JsonSerializer.Serialize(new { v = afterValue });

		await _matches.AppendFieldOverrideEventAsync(new EFaturaDocumentFieldOverrideEvent
		{
			TenantId = tenantId,
			DocumentFileId = documentFileId,
			EFaturaMatchId = matchId,
			FieldName = fieldName,
			Action = "applied",
			SourceEntityId = sourceRowId,
			BeforeValueJson = before,
			AfterValueJson = after,
			DecisionReason = "efatura_exact_match_overwrite",
			DedupKey = ComputeDedupKey(tenantId, documentFileId, fieldName, matchId),
			CreatedByUserId = createdByUserId
		}, ct);
	}

	/// <summary>Deterministic idempotency key so a retried propagation never duplicates the audit event.</summary>
	private static string ComputeDedupKey(string tenantId, Guid documentFileId, string fieldName, Guid matchId)
	{
		// The key uses tenant, document, field and match id only, not the values. A retry for the
		// same match and field therefore yields the same 64-character lowercase hex digest.
		var key = $"{tenantId}|{documentFileId}|{fieldName}|{matchId}";
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
	}
}
