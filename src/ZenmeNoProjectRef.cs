/*
 * Server project reference; its label appends the code only when that code is not blank.
 */
namespace ZenmeNo;

internal sealed record ZenmeNoProjectRef(string Id, string Name, string? ProjectCode = null)
{
    public string DisplayLabel
        => !string.IsNullOrWhiteSpace(ProjectCode) ? Name + " · " + ProjectCode : Name;
}
