namespace Obmelor.Shared.Enums;

/// <summary>
/// Which set of agent fields a collection filter reads.
/// </summary>
public enum FilterGroup
{
    ConnectionFields
}
