/*
 * Runs a one-time migration of legacy history rows into reconciliation records, under the
 * repository's serial write lock and inside one SQLite transaction. MigrationExistsAsync is
 * checked first, so a migration already on record returns AlreadyCompleted. Otherwise, for each
 * legacy row it asks the request's provider for totals at that row's date and time and subtracts
 * what is already covered. It then imports only the metrics still uncovered. A receipt is inserted
 * only when the pass ends with Migrated status.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository
{
    public async Task<LegacyUsageMigrationResult> MigrateLegacyUsageRecordsAsync(
        LegacyUsageMigrationRequest request,
        CancellationToken cancellationToken)
    {
        // The wait happens before the try, so the Release in the finally runs only after the lock
        // was actually taken. A cancelled wait throws without releasing.
        await _serialWriteLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InitializeAsync(cancellationToken)
                    .ConfigureAwait(false);
            await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false);
            // This is checked before any transaction is opened, so a recorded migration returns
            // without reading legacy rows.
            if (await MigrationExistsAsync(connection, cancellationToken).ConfigureAwait(false))
            {
                return LegacyUsageMigrationResult.AlreadyCompleted;
            }

            await using var transaction = (SqliteTransaction)await connection
                    .BeginTransactionAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Holds an exception from the body so the transaction can be disposed before the
            // exception is rethrown.
            Exception? failure = null;
            try
            {
                LegacyUsageMigrationResult result;
                if (!await ReadLegacyTableExistsAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    // With no legacy table there is nothing to import, yet the status is Migrated,
                    // so the receipt below is still inserted.
                    result = LegacyUsageMigrationResult.Migrated(0);
                }
                else
                {
                    int migrated = 0;
                    // Stays null while every provider call succeeds. Each failure overwrites it,
                    // so if rows 2 and 5 both fail, the result carries row 5's exception.
                    LegacyUsageMigrationResult? failedResult = null;
                    List<LegacyHistoryRow> rows = await ReadLegacyHistoryRowsAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);

                    foreach (LegacyHistoryRow row in rows)
                    {
                        UsageMetricReconciliation[] provider;
                        try
                        {
                            // The spread copies the provider's sequence into an array once. A null
                            // sequence becomes an ArgumentNullException, which the filter below
                            // turns into a Failed result like any other provider error.
                            provider = await request.ReadProviderTotalsAsync(
                                    row.SummaryDateLocal,
                                    row.RecordedAtUtc,
                                    cancellationToken)
                                .ConfigureAwait(false) is { } events
                                ? [.. events]
                                : throw new ArgumentNullException(
                                    nameof(request),
                                    "A legacy migration provider returned null.");
                        }
                        catch (Exception exception) when (exception is not OperationCanceledException
                            && exception is not OutOfMemoryException
                            && exception is not StackOverflowException
                            && exception is not AccessViolationException
                            && exception is not ThreadAbortException
                            && exception is not AppDomainUnloadedException
                            && exception is not BadImageFormatException
                            && exception is not CannotUnloadAppDomainException
                            && exception is not InvalidProgramException)
                        {
                            // Cancellation and the listed runtime-fatal exceptions are not matched
                            // by the filter and leave the whole body. Any other provider error
                            // only skips this row, and the loop goes on with the remaining rows.
                            failedResult = LegacyUsageMigrationResult.Failed(exception);
                            continue;
                        }

                        // These are the sums already stored for this row. They are passed with the
                        // row's own total and model count so that only the part the provider
                        // totals don't yet cover is imported.
                        CoveredSums coveredSums = await GetCoveredProviderSumsAsync(
                                connection,
                                transaction,
                                row,
                                cancellationToken)
                            .ConfigureAwait(false);
                        IReadOnlyList<UsageMetricReconciliation> missingMetrics = LegacyUsageMigration
                            .GetUncoveredMetricsForLegacyTotal(
                                row.TotalTokens,
                                row.ModelCount,
                                provider,
                                coveredSums.TotalTokens,
                                coveredSums.CoveredModelCount);
                        // A fully covered row imports nothing and is not counted in migrated.
                        if (missingMetrics.Count == 0)
                        {
                            continue;
                        }

                        await ImportReconciliationAsync(
                                connection,
                                transaction,
                                new LegacyUsageMigrationReconciliation(
                                    row.SummaryDateLocal,
                                    LegacyUsageMigration.RunId,
                                    row.RecordedAtUtc,
                                    missingMetrics),
                                cancellationToken)
                            .ConfigureAwait(false);
                        // This counts rows, not metrics: three rows with one fully covered give
                        // Migrated(2).
                        migrated++;
                    }

                    result = failedResult ?? LegacyUsageMigrationResult.Migrated(migrated);
                }

                // A Failed result still commits the rows imported in this pass, but no receipt is
                // inserted.
                if (result.Status == LegacyUsageMigrationStatus.Migrated)
                {
                    await InsertMigrationReceiptAsync(
                            connection,
                            transaction,
                            DateTimeOffset.UtcNow,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return result;
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            if (transaction != null)
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }

            if (failure != null)
            {
                // Rethrows with the original stack trace kept, after the transaction was disposed
                // and before the finally releases the lock.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            return LegacyUsageMigrationResult.AlreadyCompleted;
        }
        finally
        {
            // Runs on every exit, including AlreadyCompleted and rethrown failures, so the next
            // writer is not left waiting.
            _serialWriteLock.Release();
        }
    }
}
