namespace Obmelor.Module.Abstractions;

/// <summary>
/// Marks a module service that keeps live state for open pages.
/// </summary>
public interface IModuleLiveFeature
{
}
