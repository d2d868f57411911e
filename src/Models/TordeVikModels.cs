/*
 * Issue kinds and severity levels stored on each validation issue; severity also selects the color
 * and glyph the converters show.
 */
namespace TordeVik.DatabaseValidator.Models
{
    public enum IssueType
    {
        MissingTable,
        MissingView,
        MissingStoredProcedure,
        MissingFunction,
        MissingColumn,
        MissingIndex,
        WrongParameterCount,
        WrongParameterType,
        WrongColumnType,
        MissingForeignKey,
        OrphanedObject
    }

    public enum IssueSeverity
    {
        Critical,
        High,
        Medium,
        Low
    }
}
