/*
 * Checks a SQL Server database against a fixed expected schema and gathers each mismatch into a
 * ValidationReport. ValidateTordeVikAsync is the only public method: it first probes a connection,
 * then runs the table, column and index checks in that order. Each check loads one snapshot of
 * catalog metadata over its own connection and compares it with hard-coded expectations held in
 * fields or locals. Progress goes to an optional IProgress callback, and the cancellation token
 * reaches every query. A failed connection becomes a single Critical issue, while a failed
 * metadata query is logged and thrown to the caller.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using TordeVik.DatabaseValidator.Models;
using System.Data;
using System.Diagnostics;
using System.Text;

namespace TordeVik.DatabaseValidator.Services
{
    public class TordeVikValidator
    {
        /// <summary>
        /// Each helper opens a fresh SqlConnection from this string; no connection is kept between
        /// calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly ILogger<TordeVikValidator> _logger;

        // TordeVik tables and expected columns
        private readonly HashSet<string> _tablesToCheck;
        /// <summary>
        /// Maps table name to column name to the bare DATA_TYPE expected, without length or
        /// precision, which is how INFORMATION_SCHEMA.COLUMNS reports it. The outer keys use the
        /// default case-sensitive comparer, but lookups go into the case-insensitive catalog
        /// dictionaries, so case does not affect matching.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _expectedColumns;

        /// <summary>
        /// Only stores its arguments and builds the expectation tables; nothing touches the
        /// database until ValidateTordeVikAsync runs. The five names in the table set are the same
        /// five keys as the column map, so every checked table also gets its columns checked.
        /// </summary>
        public TordeVikValidator(string connectionString, ILogger<TordeVikValidator> logger)
        {
            _connectionString = connectionString;
            _logger = logger;

            // Define TordeVik tables
            _tablesToCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Users", "Holidays", "sch_GradeRemark", "AsstPaperComponents", "FinInvoices"
            };

            // Define expected columns for each table
            _expectedColumns = new Dictionary<string, Dictionary<string, string>>
            {
                ["Users"] = new Dictionary<string, string>
                {
                    ["Id"] = "int",
                    ["Username"] = "nvarchar",
                    ["FullName"] = "nvarchar",
                    ["Email"] = "nvarchar",
                    ["PasswordHash"] = "nvarchar",
                    ["Role"] = "nvarchar",
                    ["Department"] = "nvarchar",
                    ["Status"] = "nvarchar",
                    ["IsActive"] = "bit",
                    ["CreatedAt"] = "datetime",
                    ["UpdatedAt"] = "datetime",
                    ["LastLogin"] = "datetime"
                },
                ["Holidays"] = new Dictionary<string, string>
                {
                    ["Id"] = "int",
                    ["Title"] = "nvarchar",
                    ["Description"] = "nvarchar",
                    ["StartDate"] = "datetime",
                    ["EndDate"] = "datetime",
                    ["Type"] = "nvarchar",
                    ["IsActive"] = "bit",
                    ["CreatedAt"] = "datetime",
                    ["UpdatedAt"] = "datetime"
                },
                ["sch_GradeRemark"] = new Dictionary<string, string>
                {
                    ["RemarkId"] = "int",
                    ["DescriptorId"] = "int",
                    ["MinMark"] = "decimal",
                    ["MaxMark"] = "decimal",
                    ["RemarkText"] = "nvarchar",
                    ["IsActive"] = "bit"
                },
                ["AsstPaperComponents"] = new Dictionary<string, string>
                {
                    ["Id"] = "int",
                    ["PaperId"] = "int",
                    ["ComponentName"] = "nvarchar",
                    ["ComponentType"] = "nvarchar",
                    ["MaxScore"] = "decimal",
                    ["Weight"] = "decimal",
                    ["IsActive"] = "bit"
                },
                ["FinInvoices"] = new Dictionary<string, string>
                {
                    ["Id"] = "int",
                    ["InvoiceNumber"] = "nvarchar",
                    ["StudentId"] = "int",
                    ["Amount"] = "decimal",
                    ["IssueDate"] = "datetime",
                    ["DueDate"] = "datetime",
                    ["Status"] = "nvarchar",
                    ["IsActive"] = "bit"
                }
            };
        }

        /// <summary>
        /// Runs connect, tables, columns and indexes strictly in sequence and returns the filled
        /// report. Cancellation is not swallowed: an OperationCanceledException from any step
        /// reaches the catch below, is logged as a failure and is rethrown.
        /// </summary>
        public async Task<ValidationReport> ValidateTordeVikAsync(
            IProgress<ValidationProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            // DatabaseName is a fixed label, not read from the connection string; Environment
            // falls back to Development when ASPNETCORE_ENVIRONMENT is unset.
            var report = new ValidationReport
            {
                DatabaseName = "TordevikDb",
                Environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Development"
            };

            try
            {
                _logger.LogInformation("Starting database validation");

                // Test connection
                progress?.Report(new ValidationProgress
                {
                    StatusMessage = "Connecting to database...",
                    IsIndeterminate = true
                });

                // A connection failure is reported rather than thrown, so the caller still gets a
                // report; it is filed as IssueType.MissingTable against the object name Database,
                // at Critical severity.
                if (!await CanConnectAsync(cancellationToken))
                {
                    report.AddIssue(new ValidationIssue(
                        IssueType.MissingTable,
                        "Database",
                        "Cannot connect to TordeVikDb. Check connection string.")
                    {
                        Severity = IssueSeverity.Critical
                    });
                    // Returning here skips all three checks, and this method never assigns
                    // ValidationDuration or TotalObjectsChecked.
                    return report;
                }

                // Validate tables
                await ValidateTablesAsync(report, progress, cancellationToken);

                // Validate columns
                await ValidateColumnsAsync(report, progress, cancellationToken);

                // Validate indexes
                await ValidateIndexesAsync(report, progress, cancellationToken);

                report.ValidationDuration = stopwatch.Elapsed;
                // Counts expected tables plus expected columns, not indexes: 5 tables + 12 + 9 + 6
                // + 7 + 8 columns = 47. The figure does not depend on what was found, since it
                // comes only from the expectation fields.
                report.TotalObjectsChecked = _tablesToCheck.Count + _expectedColumns.Sum(c => c.Value.Count);

                _logger.LogInformation(
                    "Validation completed. Found {IssueCount} issues in {Duration:F1}s",
                    report.TotalIssues,
                    report.ValidationDuration.TotalSeconds);

                return report;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Validation failed");
                // Failures, metadata query failures from the Get... helpers included, are logged
                // and rethrown, so a failed query never passes for a missing or valid schema.
                throw;
            }
        }

        private async Task<bool> CanConnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Opens and disposes a throwaway connection only as a probe. Any failure other
                // than cancellation is logged and turned into false; cancellation propagates, so a
                // cancelled run is not mistaken for an unreachable server.
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync(cancellationToken);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Connection failed");
                return false;
            }
        }

        /// <summary>
        /// Returns dbo base table names, compared case-insensitively. Any error is logged and
        /// rethrown.
        /// </summary>
        private async Task<HashSet<string>> GetExistingTablesAsync(CancellationToken cancellationToken)
        {
            // The case-insensitive comparer means a catalog name that differs from an expected
            // name only in case still counts as present.
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync(cancellationToken);

                using var command = connection.CreateCommand();
                // Only dbo base tables are listed, so a view, or a table in another schema, that
                // has an expected name is still reported missing.
                command.CommandText = @"
                    SELECT TABLE_NAME 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_TYPE = 'BASE TABLE'
                    AND TABLE_SCHEMA = 'dbo'
                    ORDER BY TABLE_NAME";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    tables.Add(reader.GetString(0));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting tables");
                throw;
            }

            return tables;
        }

        /// <summary>
        /// Builds table -&gt; column -&gt; DATA_TYPE for dbo, with case-insensitive keys at both
        /// levels. INFORMATION_SCHEMA.COLUMNS also lists view columns, so a view with an expected
        /// table's name would pass here. Any error is logged and rethrown.
        /// </summary>
        private async Task<Dictionary<string, Dictionary<string, string>>> GetExistingColumnsAsync(CancellationToken cancellationToken)
        {
            // Both levels are case-insensitive, so the lookups in ValidateColumnsAsync ignore case
            // for table and column names alike.
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync(cancellationToken);

                using var command = connection.CreateCommand();
                command.CommandText = @"
                    SELECT 
                        TABLE_NAME,
                        COLUMN_NAME,
                        DATA_TYPE
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA = 'dbo'
                    ORDER BY TABLE_NAME, ORDINAL_POSITION";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    string tableName = reader.GetString(0);
                    string columnName = reader.GetString(1);
                    string dataType = reader.GetString(2);

                    // Each inner dictionary is created on the first column seen for its table; the
                    // ORDER BY groups rows by table, but the code does not rely on that.
                    if (!result.ContainsKey(tableName))
                    {
                        result[tableName] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }

                    // Indexer assignment rather than Add, so a repeated table and column pair
                    // overwrites the earlier entry instead of throwing.
                    result[tableName][columnName] = dataType;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting columns");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Fetches the dbo table set once, then walks the expected names and files a Critical
        /// MissingTable issue for each absent one. The first progress report sets the total; each
        /// later one carries the running count, ending at 5 of 5 on the last table.
        /// </summary>
        private async Task ValidateTablesAsync(
            ValidationReport report,
            IProgress<ValidationProgress>? progress,
            CancellationToken cancellationToken)
        {
            progress?.Report(new ValidationProgress
            {
                CurrentOperation = "Validating Tables",
                StatusMessage = "Checking TordeVik tables...",
                IsIndeterminate = false,
                TotalItems = _tablesToCheck.Count
            });

            var existingTables = await GetExistingTablesAsync(cancellationToken);
            int checkedCount = 0;

            foreach (var tableName in _tablesToCheck)
            {
                checkedCount++;
                progress?.Report(new ValidationProgress
                {
                    CurrentOperation = "Validating Tables",
                    StatusMessage = $"Checking table {tableName}...",
                    ItemsProcessed = checkedCount,
                    TotalItems = _tablesToCheck.Count
                });

                if (!existingTables.Contains(tableName))
                {
                    report.AddIssue(new ValidationIssue(
                        IssueType.MissingTable,
                        tableName,
                        $"Table '{tableName}' is missing from the database")
                    {
                        Severity = IssueSeverity.Critical,
                        AffectedFeature = GetAffectedFeature(tableName)
                    });
                }
            }
        }

        /// <summary>
        /// Compares each expected column with the dbo column snapshot. It records a High
        /// MissingColumn issue with an auto-fix script, or a High WrongColumnType issue when
        /// AreTypesCompatible rejects the pair. Catalog columns that are not expected are never
        /// reported.
        /// </summary>
        private async Task ValidateColumnsAsync(
            ValidationReport report,
            IProgress<ValidationProgress>? progress,
            CancellationToken cancellationToken)
        {
            // totalChecks counts columns only: 12 + 9 + 6 + 7 + 8 = 42 for the current map.
            int totalChecks = _expectedColumns.Sum(c => c.Value.Count);
            int processed = 0;

            progress?.Report(new ValidationProgress
            {
                CurrentOperation = "Validating Columns",
                StatusMessage = "Checking table columns...",
                IsIndeterminate = false,
                TotalItems = totalChecks
            });

            var existingColumns = await GetExistingColumnsAsync(cancellationToken);

            foreach (var tableEntry in _expectedColumns)
            {
                string tableName = tableEntry.Key;

                if (!existingColumns.TryGetValue(tableName, out var tableColumns))
                {
                    // Adding the table's whole column count keeps the counter in step with
                    // totalChecks; if Holidays is absent, processed jumps by 9 and no per-column
                    // reports are sent for it.
                    processed += tableEntry.Value.Count;
                    continue; // Table already reported as missing
                }

                foreach (var columnEntry in tableEntry.Value)
                {
                    processed++;
                    string columnName = columnEntry.Key;
                    string expectedType = columnEntry.Value;

                    progress?.Report(new ValidationProgress
                    {
                        CurrentOperation = "Validating Columns",
                        StatusMessage = $"Checking {tableName}.{columnName}...",
                        ItemsProcessed = processed,
                        TotalItems = totalChecks
                    });

                    // Column names match case-insensitively because the inner dictionaries from
                    // GetExistingColumnsAsync use OrdinalIgnoreCase.
                    if (!tableColumns.TryGetValue(columnName, out string? actualType))
                    {
                        // A bare nvarchar or decimal is nvarchar(1) or decimal(18,0) in T-SQL, so
                        // the added column gets a size that keeps text and fractions.
                        string columnDefinition = expectedType switch
                        {
                            "nvarchar" => "nvarchar(255)",
                            "decimal" => "decimal(18,2)",
                            _ => expectedType
                        };
                        // For a missing column, ExpectedValue holds the column name and
                        // ActualValue the sized definition used by the fix script; for example, a
                        // missing Users.Email gives Email, nvarchar(255) and ALTER TABLE
                        // [dbo].[Users] ADD [Email] nvarchar(255) NULL;. The column is added as
                        // NULL so the statement can run on a table that already holds rows.
                        report.AddIssue(new ValidationIssue(
                            IssueType.MissingColumn,
                            tableName,
                            $"Column '{columnName}' is missing from table '{tableName}'")
                        {
                            Severity = IssueSeverity.High,
                            ExpectedValue = columnName,
                            ActualValue = columnDefinition,
                            AffectedFeature = GetAffectedFeature(tableName),
                            FixScript = $"ALTER TABLE [dbo].[{tableName}] ADD [{columnName}] {columnDefinition} NULL;",
                            IsAutoFixable = true
                        });
                    }
                    else if (!AreTypesCompatible(expectedType, actualType))
                    {
                        // Type mismatches carry no FixScript and are not marked auto-fixable.
                        // Their object name is Table.Column, such as Users.IsActive, whereas a
                        // missing column uses the table name alone.
                        report.AddIssue(new ValidationIssue(
                            IssueType.WrongColumnType,
                            $"{tableName}.{columnName}",
                            $"Column type mismatch: expected {expectedType}, actual {actualType}")
                        {
                            Severity = IssueSeverity.High,
                            ExpectedValue = expectedType,
                            ActualValue = actualType,
                            AffectedFeature = GetAffectedFeature(tableName)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Expected indexes live in a local and are matched by name only. The table and column list
        /// serve just to build the message and the fix script, so an index on Users(Username) under
        /// another name still counts as missing.
        /// </summary>
        private async Task ValidateIndexesAsync(
            ValidationReport report,
            IProgress<ValidationProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Define expected indexes
            var expectedIndexes = new Dictionary<string, (string TableName, List<string> Columns)>
            {
                ["IX_Users_Username"] = ("Users", new List<string> { "Username" }),
                ["IX_Users_Email"] = ("Users", new List<string> { "Email" }),
                ["IX_Users_Role"] = ("Users", new List<string> { "Role" }),
                ["IX_Users_Status"] = ("Users", new List<string> { "Status" }),
                ["IX_Holidays_StartDate"] = ("Holidays", new List<string> { "StartDate" }),
                ["IX_GradeRemark_DescriptorId"] = ("sch_GradeRemark", new List<string> { "DescriptorId" })
            };

            progress?.Report(new ValidationProgress
            {
                CurrentOperation = "Validating Indexes",
                StatusMessage = "Checking for missing indexes...",
                IsIndeterminate = false,
                TotalItems = expectedIndexes.Count
            });

            var existingIndexes = await GetExistingIndexesAsync(cancellationToken);
            int processed = 0;

            foreach (var indexEntry in expectedIndexes)
            {
                processed++;
                string indexName = indexEntry.Key;
                var (tableName, columns) = indexEntry.Value;

                progress?.Report(new ValidationProgress
                {
                    CurrentOperation = "Validating Indexes",
                    StatusMessage = $"Checking index {indexName}...",
                    ItemsProcessed = processed,
                    TotalItems = expectedIndexes.Count
                });

                if (!existingIndexes.Contains(indexName))
                {
                    // The column list is joined with ", " for the message and ExpectedValue. For
                    // the single-column entries here, the fix becomes, for example, CREATE
                    // NONCLUSTERED INDEX [IX_Users_Username] ON [dbo].[Users] ([Username]);.
                    // Missing indexes rate Medium, below the High of column problems and the
                    // Critical of missing tables.
                    string columnList = string.Join(", ", columns);
                    report.AddIssue(new ValidationIssue(
                        IssueType.MissingIndex,
                        indexName,
                        $"Missing index on {tableName}({columnList})")
                    {
                        Severity = IssueSeverity.Medium,
                        ExpectedValue = columnList,
                        AffectedFeature = GetAffectedFeature(tableName),
                        FixScript = $"CREATE NONCLUSTERED INDEX [{indexName}] ON [dbo].[{tableName}] ([{columnList}]);",
                        IsAutoFixable = true
                    });
                }
            }
        }

        /// <summary>
        /// Collects names of non-primary-key indexes on user tables in every schema, not only dbo.
        /// A same-named index elsewhere counts as present. Any error is logged and rethrown.
        /// </summary>
        private async Task<HashSet<string>> GetExistingIndexesAsync(CancellationToken cancellationToken)
        {
            var indexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var connection = new SqlConnection(_connectionString);
                await connection.OpenAsync(cancellationToken);

                using var command = connection.CreateCommand();
                // o.type = 'U' keeps user tables only; i.name IS NOT NULL drops heaps, whose
                // sys.indexes row has no name; is_primary_key = 0 drops primary-key indexes.
                // DISTINCT collapses a name that appears on several tables into one row.
                command.CommandText = @"
                    SELECT DISTINCT i.name
                    FROM sys.indexes i
                    INNER JOIN sys.objects o ON i.object_id = o.object_id
                    WHERE o.type = 'U'
                    AND i.name IS NOT NULL
                    AND i.is_primary_key = 0
                    ORDER BY i.name";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    string indexName = reader.GetString(0);
                    // Empty names are skipped as a further guard after the query's NULL filter.
                    if (!string.IsNullOrEmpty(indexName))
                    {
                        indexes.Add(indexName);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting indexes");
                throw;
            }

            return indexes;
        }

        /// <summary>
        /// Maps a table name to a display feature label, ignoring case, and returns General for any
        /// unmapped name. The map is rebuilt on every call.
        /// </summary>
        private string GetAffectedFeature(string objectName)
        {
            var featureMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Users"] = "User Management",
                ["Holidays"] = "Holiday Management",
                ["sch_GradeRemark"] = "Grade Scale Management",
                ["AsstPaperComponents"] = "Assessment Management",
                ["FinInvoices"] = "Financial Management"
            };

            return featureMap.TryGetValue(objectName, out var feature) ? feature : "General";
        }

        /// <summary>
        /// Treats two type names as compatible when both appear in the same family array, or when
        /// they are equal after normalizing. For example, expected decimal and actual money are
        /// both in the decimal array, so the result is true; expected int and actual bigint share
        /// no array and differ, so it is false.
        /// </summary>
        private bool AreTypesCompatible(string expected, string actual)
        {
            // Lower-casing and removing spaces lets a value such as " NVarChar " match nvarchar; a
            // null input is turned into an empty string instead of throwing.
            expected = expected?.ToLowerInvariant().Replace(" ", "") ?? "";
            actual = actual?.ToLowerInvariant().Replace(" ", "") ?? "";

            // A family matches only when both names sit in the same array; the keys are never
            // consulted, only the arrays.
            var compatibilityMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["int"] = new[] { "int", "integer", "int32" },
                ["bigint"] = new[] { "bigint", "int64", "long" },
                ["nvarchar"] = new[] { "nvarchar", "varchar", "text", "ntext", "string" },
                ["datetime"] = new[] { "datetime", "datetime2", "smalldatetime" },
                ["decimal"] = new[] { "decimal", "numeric", "money" },
                ["bit"] = new[] { "bit", "boolean", "bool" },
                ["float"] = new[] { "float", "real", "double" },
            };

            foreach (var entry in compatibilityMap)
            {
                if (entry.Value.Contains(expected) && entry.Value.Contains(actual))
                    return true;
            }

            // Fallback for types outside every family: uniqueidentifier against uniqueidentifier
            // is true, while date against datetime is false, since date appears in no array.
            return expected == actual;
        }
    }
}
