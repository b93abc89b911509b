namespace Obmelor.Module.Abstractions;

/// <summary>
/// Short notices shown to the current user.
/// </summary>
public interface IModuleToasts
{
    void ShowSuccess(string message);

    void ShowError(string message);
}
