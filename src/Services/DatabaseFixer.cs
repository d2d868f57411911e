/*
 * Applies the auto-fixable issues from a ValidationReport to the database. FixIssuesAsync picks
 * the issues flagged IsAutoFixable and opens one connection and one transaction for all of them.
 * It sends each issue to ApplyFixAsync, which routes it by IssueType to a helper that runs one
 * statement. A failed fix is logged and skipped, so the remaining fixes still run and are
 * committed together at the end.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using TordeVik.DatabaseValidator.Models;
using System.Data;

namespace TordeVik.DatabaseValidator.Services;

/// <summary>
/// Service to automatically fix database validation issues
/// </summary>
public class DatabaseFixer
{
    private readonly string _connectionString;
    private readonly ILogger<DatabaseFixer> _logger;

    public DatabaseFixer(string connectionString, ILogger<DatabaseFixer> logger)
    {
        _connectionString = connectionString;
        _logger = logger;
    }

    /// <summary>
    /// Fixes all auto-fixable issues in the report
    /// </summary>
    public async Task<int> FixIssuesAsync(ValidationReport report, IProgress<ValidationProgress>? progress = null)
    {
        var fixedCount = 0;
        // An empty report, or one with no flagged issues, returns 0 before any connection is
        // opened.
        var fixableIssues = report.Issues.Where(i => i.IsAutoFixable).ToList();

        if (!fixableIssues.Any())
        {
            _logger.LogInformation("No fixable issues found");
            return 0;
        }

        progress?.Report(new ValidationProgress
        {
            CurrentOperation = "Applying Fixes",
            StatusMessage = "Starting auto-fix process...",
            TotalItems = fixableIssues.Count,
            IsIndeterminate = false
        });

        using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();

        // BeginTransactionAsync returns a DbTransaction, so it is cast to SqlTransaction for
        // SqlCommand; the later uses assume the cast succeeded.
        using var transaction = await connection.BeginTransactionAsync() as SqlTransaction;

        try
        {
            foreach (var issue in fixableIssues)
            {
                try
                {
                    // Every command joins this transaction, so nothing is kept until CommitAsync
                    // succeeds.
                    var success = await ApplyFixAsync(issue, connection, transaction!);
                    
                    if (success)
                    {
                        fixedCount++;
                        _logger.LogInformation("Fixed issue: {Issue}", issue.Description);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to fix issue: {Issue}", issue.Description);
                }

                progress?.Report(new ValidationProgress
                {
                    CurrentOperation = "Applying Fixes",
                    StatusMessage = $"Fixed {fixedCount}/{fixableIssues.Count} issues...",
                    ItemsProcessed = fixedCount,
                    TotalItems = fixableIssues.Count
                });
            }

            await transaction!.CommitAsync();
        }
        catch (Exception ex)
        {
            await transaction!.RollbackAsync();
            _logger.LogError(ex, "Fix transaction failed, rolling back");
            throw;
        }

        return fixedCount;
    }

    private async Task<bool> ApplyFixAsync(ValidationIssue issue, SqlConnection connection, SqlTransaction transaction)
    {
        // Any other type, including MissingForeignKey, returns false and is not counted as fixed.
        return issue.Type switch
        {
            IssueType.MissingColumn => await AddMissingColumnAsync(issue, connection, transaction),
            IssueType.MissingIndex => await AddMissingIndexAsync(issue, connection, transaction),
            _ => false
        };
    }

    private async Task<bool> AddMissingColumnAsync(ValidationIssue issue, SqlConnection connection, SqlTransaction transaction)
    {
        try
        {
            // Only the part after the first dot is kept and the schema is always dbo:
            // "sales.Orders" targets [dbo].[Orders].
            var parts = issue.ObjectName.Split('.');
            var tableName = parts.Length > 1 ? parts[1] : parts[0];
            // ExpectedValue holds the column name and ActualValue its type definition.
            var columnName = issue.ExpectedValue;
            var columnDefinition = issue.ActualValue;

            if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(columnDefinition))
                return false;

            // Doubling "]" keeps names inside their brackets. For Orders, Notes and NVARCHAR(200)
            // this gives ALTER TABLE [dbo].[Orders] ADD [Notes] NVARCHAR(200) NULL; the column is
            // always nullable.
            var sql = $"ALTER TABLE [dbo].[{tableName.Replace("]", "]]")}] ADD [{columnName.Replace("]", "]]")}] {columnDefinition} NULL;";
            
            using var command = new SqlCommand(sql, connection, transaction);
            await command.ExecuteNonQueryAsync();
            
            _logger.LogInformation("Added column {Column} to table {Table}", columnName, tableName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add column");
            return false;
        }
    }

    private async Task<bool> AddMissingIndexAsync(ValidationIssue issue, SqlConnection connection, SqlTransaction transaction)
    {
        try
        {
            // Runs the stored FixScript as it is and does not build one; an empty script counts as
            // not fixed.
            var sql = issue.FixScript;
            if (string.IsNullOrEmpty(sql))
                return false;

            using var command = new SqlCommand(sql, connection, transaction);
            await command.ExecuteNonQueryAsync();
            
            _logger.LogInformation("Added index: {Index}", issue.ObjectName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add index");
            return false;
        }
    }
}
