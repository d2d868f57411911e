/*
 * Holds the data describing a stored procedure and its parameters, with no behavior of its own.
 * Strings default to empty and the parameter list to an empty list, so a new instance never holds
 * null there.
 */
namespace TordeVik.DatabaseValidator.Models;

// ===============================
// Stored Procedure Models
// ===============================
public class StoredProcedureInfo
{
    public string Name { get; set; } = string.Empty;
    public List<SPParameterInfo> Parameters { get; set; } = new();
}

public class SPParameterInfo
{
    public bool IsNullable { get; set; }
    public bool IsOutput { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;

    public SPParameterInfo()
    {
    }

    public SPParameterInfo(string name, string type)
    {
        Name = name;
        Type = type;
    }
}
