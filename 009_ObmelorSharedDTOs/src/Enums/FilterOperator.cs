namespace Obmelor.Shared.Enums;

/// <summary>
/// How a collection filter compares a field with its value.
/// </summary>
public enum FilterOperator
{
    StartsWith
}
