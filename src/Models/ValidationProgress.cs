namespace TordeVik.DatabaseValidator.Models;

/// <summary>
/// Progress information for validation operations
/// </summary>
public class ValidationProgress
{
    /// <summary>
    /// Current operation being performed
    /// </summary>
    public string CurrentOperation { get; set; } = string.Empty;
    
    /// <summary>
    /// Progress message
    /// </summary>
    public string StatusMessage { get; set; } = string.Empty;
    
    /// <summary>
    /// Number of items processed
    /// </summary>
    public int ItemsProcessed { get; set; }
    
    /// <summary>
    /// Total number of items to process
    /// </summary>
    public int TotalItems { get; set; }
    
    /// <summary>
    /// Progress percentage (0-100)
    /// </summary>
    public double Percentage => TotalItems > 0 ? (ItemsProcessed / (double)TotalItems) * 100 : 0;
    
    /// <summary>
    /// Whether the operation is indeterminate (unable to track progress)
    /// </summary>
    public bool IsIndeterminate { get; set; } = true;

    /// <summary>
    /// This repeats the property initializer, so a new progress object counts as indeterminate
    /// until a caller sets it to false.
    /// </summary>
    public ValidationProgress()
    {
        IsIndeterminate = true;
    }
}

/// <summary>
/// Complete validation report
/// </summary>
public class ValidationReport
{
    /// <summary>
    /// Report generation timestamp
    /// </summary>
    public DateTime ValidatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Duration of validation process
    /// </summary>
    public TimeSpan ValidationDuration { get; set; }
    
    /// <summary>
    /// Environment being validated
    /// </summary>
    public string Environment { get; set; } = "Development";
    
    /// <summary>
    /// Database being validated
    /// </summary>
    public string DatabaseName { get; set; } = string.Empty;
    
    /// <summary>
    /// Database version/build
    /// </summary>
    public string DatabaseVersion { get; set; } = string.Empty;
    
    /// <summary>
    /// List of issues found
    /// </summary>
    public List<ValidationIssue> Issues { get; set; } = new();
    
    /// <summary>
    /// Total number of objects checked
    /// </summary>
    public int TotalObjectsChecked { get; set; }
    
    /// <summary>
    /// Number of critical issues
    /// </summary>
    public int CriticalIssues => Issues.Count(i => i.Severity == IssueSeverity.Critical);
    
    /// <summary>
    /// Number of high priority issues
    /// </summary>
    public int HighIssues => Issues.Count(i => i.Severity == IssueSeverity.High);
    
    /// <summary>
    /// Number of medium issues
    /// </summary>
    public int MediumIssues => Issues.Count(i => i.Severity == IssueSeverity.Medium);
    
    /// <summary>
    /// Number of low issues
    /// </summary>
    public int LowIssues => Issues.Count(i => i.Severity == IssueSeverity.Low);
    
    /// <summary>
    /// Total number of issues
    /// </summary>
    public int TotalIssues => Issues.Count;
    
    /// <summary>
    /// Whether database is healthy (no critical or high issues)
    /// </summary>
    public bool IsHealthy => CriticalIssues == 0 && HighIssues == 0;
    
    /// <summary>
    /// Whether there are any issues
    /// </summary>
    public bool HasIssues => Issues.Any();
    
    /// <summary>
    /// Issues grouped by category
    /// </summary>
    public Dictionary<string, int> CategoryCounts { get; set; } = new();

    /// <summary>
    /// Issues is empty at this point, so this starts CategoryCounts as an empty dictionary.
    /// </summary>
    public ValidationReport()
    {
        UpdateCategoryCounts();
    }

    /// <summary>
    /// Adds an issue to the report
    /// </summary>
    public void AddIssue(ValidationIssue issue)
    {
        // Items added straight to Issues skip this recount and leave CategoryCounts stale, while
        // the severity counts are always computed live.
        Issues.Add(issue);
        UpdateCategoryCounts();
    }

    private void UpdateCategoryCounts()
    {
        // The whole dictionary is rebuilt on each add, so the cost grows with the issue count. The
        // keys are enum names, and a type with no issues has no entry.
        CategoryCounts = Issues
            .GroupBy(i => i.Type.ToString())
            .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// Exports report to Markdown format
    /// </summary>
    public string ToMarkdown()
    {
        var markdown = new System.Text.StringBuilder();
        
        markdown.AppendLine($"# Database Validation Report - {DatabaseName}");
        markdown.AppendLine();
        // The literal text "UTC" is printed as is. It holds only while ValidatedAt keeps its
        // UtcNow default.
        markdown.AppendLine($"**Validated:** {ValidatedAt:yyyy-MM-dd HH:mm:ss UTC}");
        markdown.AppendLine($"**Environment:** {Environment}");
        markdown.AppendLine($"**Duration:** {ValidationDuration.TotalSeconds:F1} seconds");
        markdown.AppendLine();
        
        // Summary
        markdown.AppendLine("## Summary");
        markdown.AppendLine($"- ✅ **Healthy:** {(IsHealthy ? "Yes" : "No")}");
        markdown.AppendLine($"- ⚠️ **Total Issues:** {TotalIssues}");
        markdown.AppendLine($"- 🔴 **Critical:** {CriticalIssues}");
        markdown.AppendLine($"- 🟡 **High:** {HighIssues}");
        // N0 adds thousands separators, so 12345 objects show as "12,345".
        markdown.AppendLine($"- 📊 **Objects Checked:** {TotalObjectsChecked:N0}");
        markdown.AppendLine();
        
        if (Issues.Any())
        {
            // Issues by category
            markdown.AppendLine("## Issues by Category");
            foreach (var category in CategoryCounts)
            {
                markdown.AppendLine($"- **{category.Key}:** {category.Value}");
            }
            markdown.AppendLine();
            
            // Detailed issues
            markdown.AppendLine("## Detailed Issues");
            // This sorts by the enum's underlying value; IssueSeverity is declared from Critical
            // (lowest) to Low, so the most severe issues come first.
            foreach (var issue in Issues.OrderBy(i => i.Severity))
            {
                markdown.AppendLine($"### {issue.Type} - {issue.ObjectName}");
                markdown.AppendLine($"- **Severity:** {issue.Severity}");
                markdown.AppendLine($"- **Description:** {issue.Description}");
                if (!string.IsNullOrEmpty(issue.AffectedFeature))
                    markdown.AppendLine($"- **Affected Feature:** {issue.AffectedFeature}");
                if (!string.IsNullOrEmpty(issue.FixScript))
                    markdown.AppendLine($"- **Fix:** ```sql\n{issue.FixScript}\n```");
                markdown.AppendLine();
            }
        }
        else
        {
            markdown.AppendLine("✅ **No issues found! Database is perfectly in sync.**");
        }
        
        return markdown.ToString();
    }

    /// <summary>
    /// Exports report to JSON format
    /// </summary>
    public string ToJson()
    {
        var options = new System.Text.Json.JsonSerializerOptions 
        { 
            WriteIndented = true 
        };
        // The whole object is serialized, including the computed count properties, and enums are
        // written as numbers because no converter is configured.
        return System.Text.Json.JsonSerializer.Serialize(this, options);
    }
}
