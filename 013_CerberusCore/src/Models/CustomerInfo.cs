namespace Cerberus.Core.Models;

/// <summary>
/// The licensed customer, stored as JSON in the customer extension.
/// </summary>
public class CustomerInfo
{
    public string Name { get; set; } = string.Empty;
}
