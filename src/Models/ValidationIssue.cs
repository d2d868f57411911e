namespace TordeVik.DatabaseValidator.Models;

/// <summary>
/// Represents a database validation issue
/// </summary>
public class ValidationIssue
{
    /// <summary>
    /// Type of issue found
    /// </summary>
    public IssueType Type { get; set; }
    
    /// <summary>
    /// Name of the database object (table, SP, column)
    /// </summary>
    public string ObjectName { get; set; } = string.Empty;
    
    /// <summary>
    /// Schema where the object is located
    /// </summary>
    public string Schema { get; set; } = "dbo";
    
    /// <summary>
    /// Expected value/definition
    /// </summary>
    public string ExpectedValue { get; set; } = string.Empty;
    
    /// <summary>
    /// Actual value/definition found
    /// </summary>
    public string ActualValue { get; set; } = string.Empty;
    
    /// <summary>
    /// Human-readable description of the issue
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Severity of the issue
    /// </summary>
    public IssueSeverity Severity { get; set; }
    
    /// <summary>
    /// Whether this issue can be auto-fixed
    /// </summary>
    public bool IsAutoFixable { get; set; }
    
    /// <summary>
    /// SQL statement to fix this issue (if auto-fixable)
    /// </summary>
    public string FixScript { get; set; } = string.Empty;
    
    /// <summary>
    /// Additional context or feature affected
    /// </summary>
    public string AffectedFeature { get; set; } = string.Empty;

    /// <summary>
    /// The parameterless constructor leaves Type at its default value and never calls
    /// DetermineSeverity, so Medium is set explicitly here.
    /// </summary>
    public ValidationIssue()
    {
        Severity = IssueSeverity.Medium;
        IsAutoFixable = false;
    }

    public ValidationIssue(IssueType type, string objectName, string description)
    {
        Type = type;
        ObjectName = objectName;
        Description = description;
        // Severity and fixability are derived once from the type; changing Type afterwards does
        // not update them.
        Severity = DetermineSeverity(type);
        IsAutoFixable = IsFixable(type);
    }

    private IssueSeverity DetermineSeverity(IssueType type) => type switch
    {
        IssueType.MissingTable => IssueSeverity.Critical,
        IssueType.MissingStoredProcedure => IssueSeverity.Critical,
        IssueType.MissingFunction => IssueSeverity.Critical,
        IssueType.MissingColumn => IssueSeverity.High,
        IssueType.WrongParameterType => IssueSeverity.High,
        IssueType.WrongColumnType => IssueSeverity.High,
        IssueType.MissingIndex => IssueSeverity.Medium,
        IssueType.MissingForeignKey => IssueSeverity.Medium,
        IssueType.OrphanedObject => IssueSeverity.Low,
        _ => IssueSeverity.Medium
    };

    private bool IsFixable(IssueType type) => type switch
    {
        IssueType.MissingTable => false, // Too complex to auto-generate
        IssueType.MissingColumn => true, // Can generate ALTER TABLE ADD
        IssueType.MissingIndex => true, // Can generate CREATE INDEX
        IssueType.MissingForeignKey => true, // Can generate ALTER TABLE ADD CONSTRAINT
        IssueType.OrphanedObject => false, // Requires manual review
        _ => false
    };

    /// <summary>
    /// Generates SQL fix statement if possible
    /// </summary>
    public string GenerateFixStatement()
    {
        // A FixScript that is already set always wins over the generated statement, so callers can
        // override the templates below.
        if (!string.IsNullOrEmpty(FixScript))
            return FixScript;

        // For MissingColumn, ExpectedValue holds the column name and ActualValue the type
        // definition. For example, table Students, column Age and type int give "ALTER TABLE
        // dbo.Students ADD Age int;".
        return Type switch
        {
            IssueType.MissingColumn => 
                $"ALTER TABLE {Schema}.{ObjectName} ADD {ExpectedValue} {ActualValue};",
            
            IssueType.MissingIndex => 
                $"CREATE INDEX IX_{ObjectName}_{ExpectedValue} ON {Schema}.{ObjectName} ({ExpectedValue});",
            
            IssueType.MissingForeignKey => 
                $"ALTER TABLE {Schema}.{ObjectName} ADD CONSTRAINT FK_{ObjectName}_{ExpectedValue} " +
                $"FOREIGN KEY ({ExpectedValue}) REFERENCES {Schema}.{ActualValue}(Id);",
            
            _ => "-- No auto-fix available"
        };
    }

    /// <summary>
    /// Used for log and list display, for example "[High] MissingColumn: Students - Column
    /// missing".
    /// </summary>
    public override string ToString()
    {
        return $"[{Severity}] {Type}: {ObjectName} - {Description}";
    }
}
