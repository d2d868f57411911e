/*
 * Checks the model rules without any database: an issue's type sets its severity and
 * auto-fixability, a fix statement prefers FixScript over the type's template, and health depends
 * on severity.
 */
using TordeVik.DatabaseValidator.Models;
using Xunit;

namespace TordeVik.DatabaseValidator.Tests;

/// <summary>The rules that the validate, fix and report jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Each row pairs a type with the severity and fixability it must produce; the name and
    /// description play no part.
    /// </summary>
    [Theory]
    [InlineData(IssueType.MissingTable, IssueSeverity.Critical, false)]
    [InlineData(IssueType.MissingColumn, IssueSeverity.High, true)]
    [InlineData(IssueType.MissingIndex, IssueSeverity.Medium, true)]
    [InlineData(IssueType.MissingForeignKey, IssueSeverity.Medium, true)]
    [InlineData(IssueType.OrphanedObject, IssueSeverity.Low, false)]
    [InlineData(IssueType.MissingView, IssueSeverity.Medium, false)]
    public void Issue_TakesSeverityAndFixabilityFromItsType(IssueType type, IssueSeverity severity, bool fixable)
    {
        var issue = new ValidationIssue(type, "Users", "description");

        Assert.Equal((severity, fixable), (issue.Severity, issue.IsAutoFixable));
    }

    [Fact]
    public void GenerateFixStatement_UsesTheFixScriptElseTheTypesTemplate()
    {
        var column = new ValidationIssue(IssueType.MissingColumn, "Users", "") { ExpectedValue = "Email", ActualValue = "nvarchar" };
        // With no FixScript, the statement is built from ObjectName, ExpectedValue and
        // ActualValue, without brackets.
        Assert.Equal("ALTER TABLE dbo.Users ADD Email nvarchar;", column.GenerateFixStatement());

        column.FixScript = "ALTER TABLE [dbo].[Users] ADD [Email] nvarchar NULL;";
        Assert.Equal(column.FixScript, column.GenerateFixStatement());

        // A type with no template gives this SQL comment line instead of a statement.
        Assert.Equal("-- No auto-fix available", new ValidationIssue(IssueType.MissingTable, "Users", "").GenerateFixStatement());
    }

    [Fact]
    public void Report_IsHealthyWithOnlyMediumAndLowIssues()
    {
        var report = new ValidationReport();
        report.AddIssue(new ValidationIssue(IssueType.MissingIndex, "IX_Users_Email", ""));
        report.AddIssue(new ValidationIssue(IssueType.OrphanedObject, "Old", ""));
        Assert.True(report.IsHealthy);

        // One High issue, WrongColumnType, is enough to make the report unhealthy.
        report.AddIssue(new ValidationIssue(IssueType.WrongColumnType, "Users.IsActive", ""));
        Assert.False(report.IsHealthy);
    }
}
