using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using TordeVik.DatabaseValidator.Models;
using TordeVik.DatabaseValidator.Services;
using Xunit;

namespace TordeVik.DatabaseValidator.Tests;

/// <summary>
/// Each job as MainWindow's handlers run it, against the SQL Server stand-in (stubs/start.sh).
/// The tests share its dbo database, so they stay in this one class and run one at a time.
/// </summary>
public class JobTests
{
    // Read as App.OnStartup reads it.
    static readonly string ConnectionString = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: false)
        .Build()
        .GetConnectionString("DefaultConnection")!;

    /// <summary>
    /// Fresh per test like the schema; the null loggers keep the jobs quiet.
    /// </summary>
    readonly TordeVikValidator _validator = new(ConnectionString, NullLogger<TordeVikValidator>.Instance);
    readonly DatabaseFixer _fixer = new(ConnectionString, NullLogger<DatabaseFixer>.Instance);

    // FinInvoices is absent; Users lacks Email (and so IX_Users_Email), holds FullName as text
    // (compatible with nvarchar) and IsActive as int (expected bit).
    public JobTests() => Execute(@"
        DROP TABLE IF EXISTS [Users], [Holidays], [sch_GradeRemark], [AsstPaperComponents], [FinInvoices];
        CREATE TABLE [Users] ([Id] int PRIMARY KEY, [Username] nvarchar(50), [FullName] text,
            [PasswordHash] nvarchar(200), [Role] nvarchar(20), [Department] nvarchar(50), [Status] nvarchar(20),
            [IsActive] int, [CreatedAt] datetime, [UpdatedAt] datetime, [LastLogin] datetime);
        CREATE INDEX [IX_Users_Username] ON [Users] ([Username]);
        CREATE INDEX [IX_Users_Role] ON [Users] ([Role]);
        CREATE INDEX [IX_Users_Status] ON [Users] ([Status]);
        CREATE TABLE [Holidays] ([Id] int PRIMARY KEY, [Title] nvarchar(100), [Description] nvarchar(400),
            [StartDate] datetime, [EndDate] datetime, [Type] nvarchar(20), [IsActive] bit,
            [CreatedAt] datetime, [UpdatedAt] datetime);
        CREATE INDEX [IX_Holidays_StartDate] ON [Holidays] ([StartDate]);
        CREATE TABLE [sch_GradeRemark] ([RemarkId] int PRIMARY KEY, [DescriptorId] int, [MinMark] decimal(5,2),
            [MaxMark] decimal(5,2), [RemarkText] nvarchar(200), [IsActive] bit);
        CREATE INDEX [IX_GradeRemark_DescriptorId] ON [sch_GradeRemark] ([DescriptorId]);
        CREATE TABLE [AsstPaperComponents] ([Id] int PRIMARY KEY, [PaperId] int, [ComponentName] nvarchar(100),
            [ComponentType] nvarchar(20), [MaxScore] decimal(6,2), [Weight] decimal(5,2), [IsActive] bit);");

    static void Execute(string sql)
    {
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Flattens each issue to "Type ObjectName Severity fixable|manual", so one array comparison
    /// checks order and all four fields together.
    /// </summary>
    static string[] Describe(ValidationReport report) => report.Issues
        .Select(i => $"{i.Type} {i.ObjectName} {i.Severity} {(i.IsAutoFixable ? "fixable" : "manual")}")
        .ToArray();

    [Fact]
    public async Task Validate_ReportsEachDifferenceWithItsSeverity()
    {
        var report = await _validator.ValidateTordeVikAsync();

        // The order is part of the result: table first, then the column, the type mismatch and the
        // index.
        Assert.Equal(new[]
        {
            "MissingTable FinInvoices Critical manual",
            "MissingColumn Users High fixable",
            "WrongColumnType Users.IsActive High manual",
            "MissingIndex IX_Users_Email Medium fixable",
        }, Describe(report));
        // For a missing column, ExpectedValue carries the column name and ActualValue the type
        // that the fix will add.
        Assert.Equal(("Email", "nvarchar(255)"), (report.Issues[1].ExpectedValue, report.Issues[1].ActualValue));
        // The four issues break down as FinInvoices critical, the column and IsActive high, and
        // the index medium.
        Assert.Equal((1, 2, 1, 0), (report.CriticalIssues, report.HighIssues, report.MediumIssues, report.LowIssues));
        Assert.False(report.IsHealthy);
        Assert.Equal(47, report.TotalObjectsChecked);
    }

    [Fact]
    public async Task Validate_UnreachableDatabase_GivesOneCriticalIssue()
    {
        // Port 1 on loopback with a two-second timeout makes the connection fail quickly instead
        // of hanging.
        var closed = new SqlConnectionStringBuilder(ConnectionString) { DataSource = "127.0.0.1,1", ConnectTimeout = 2 };
        var validator = new TordeVikValidator(closed.ConnectionString, NullLogger<TordeVikValidator>.Instance);

        var report = await validator.ValidateTordeVikAsync();

        // A failed connection is expected to stop validation with exactly one critical issue on
        // "Database", not a thrown exception.
        var issue = Assert.Single(report.Issues);
        Assert.Equal((IssueSeverity.Critical, "Database"), (issue.Severity, issue.ObjectName));
        Assert.StartsWith("Cannot connect", issue.Description);
    }

    [Fact]
    public async Task AutoFix_AddsTheMissingColumnAndIndex()
    {
        var report = await _validator.ValidateTordeVikAsync();

        // FixIssuesAsync returns how many fixes succeeded; here the count is 2, for the two
        // fixable issues, the column and the index.
        Assert.Equal(2, await _fixer.FixIssuesAsync(report));

        // After the fix only the two manual issues remain, still in their original order.
        Assert.Equal(new[]
        {
            "MissingTable FinInvoices Critical manual",
            "WrongColumnType Users.IsActive High manual",
        }, Describe(await _validator.ValidateTordeVikAsync()));

        // A bare nvarchar would be nvarchar(1) and cut every value to one character.
        using var connection = new SqlConnection(ConnectionString);
        connection.Open();
        using var length = new SqlCommand(@"SELECT CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'Users' AND COLUMN_NAME = 'Email'", connection);
        Assert.Equal(255, Convert.ToInt32(length.ExecuteScalar()));
    }

    [Fact]
    public async Task FixOneIssue_FixesOnlyThatIssue()
    {
        var report = await _validator.ValidateTordeVikAsync();
        var issue = report.Issues.Single(i => i.Type == IssueType.MissingColumn);

        // A report holding just one issue proves that the fixer acts only on the issues it is
        // given.
        Assert.Equal(1, await _fixer.FixIssuesAsync(new ValidationReport { Issues = { issue } }));

        var after = await _validator.ValidateTordeVikAsync();
        Assert.DoesNotContain(after.Issues, i => i.Type == IssueType.MissingColumn);
        // The index issue left in place shows that nothing outside the given report was applied.
        Assert.Contains(after.Issues, i => i.Type == IssueType.MissingIndex);
    }

    [Fact]
    public async Task AutoFix_AFailingFixIsNotCountedAndTheOthersAreKept()
    {
        var report = await _validator.ValidateTordeVikAsync();
        // FinInvoices does not exist, so this fixable issue's ALTER TABLE must fail inside the
        // fixer.
        report.AddIssue(new ValidationIssue(IssueType.MissingColumn, "FinInvoices", "Column 'Amount' is missing")
        {
            ExpectedValue = "Amount",
            ActualValue = "decimal"
        });

        // The failed fix is left out of the count, and the two real fixes still go through.
        Assert.Equal(2, await _fixer.FixIssuesAsync(report));
        Assert.DoesNotContain((await _validator.ValidateTordeVikAsync()).Issues, i => i.IsAutoFixable);
    }

    [Fact]
    public async Task Export_MarkdownAndJsonCarryTheReport()
    {
        var report = await _validator.ValidateTordeVikAsync();

        var markdown = report.ToMarkdown();
        Assert.Contains("- ✅ **Healthy:** No", markdown);
        Assert.Contains("- ⚠️ **Total Issues:** 4", markdown);
        Assert.Contains("- 🔴 **Critical:** 1", markdown);
        Assert.Contains("- 🟡 **High:** 2", markdown);
        Assert.Contains("- **MissingColumn:** 1", markdown);
        var details = markdown[markdown.IndexOf("## Detailed Issues")..];
        // The detailed section opens with the critical FinInvoices issue.
        Assert.StartsWith("## Detailed Issues" + Environment.NewLine + "### MissingTable - FinInvoices", details);
        // The asserts expect High details to come before Medium ones.
        Assert.True(details.IndexOf("Severity:** High") < details.IndexOf("Severity:** Medium"));
        // The markdown carries the issue's bracketed fix script with nvarchar(255) NULL, not the
        // unbracketed template.
        Assert.Contains("ALTER TABLE [dbo].[Users] ADD [Email] nvarchar(255) NULL;", details);

        using var json = JsonDocument.Parse(report.ToJson());
        Assert.Equal(4, json.RootElement.GetProperty("TotalIssues").GetInt32());
        // The JSON keeps the same issue order as the report, so index 3 is the missing index.
        Assert.Equal("IX_Users_Email", json.RootElement.GetProperty("Issues")[3].GetProperty("ObjectName").GetString());
    }
}
