using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Components;

/// <summary>
/// The circuit's <see cref="IModuleToasts"/>: notices the layout shows until dismissed or until
/// they time out.
/// </summary>
public sealed class ModuleToasts : IModuleToasts
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(6);

    private readonly List<Toast> _toasts = [];

    /// <summary>Raised, on any thread, when a toast comes or goes.</summary>
    public event Action? Changed;

    /// <summary>The toasts showing now, oldest first.</summary>
    public IReadOnlyList<Toast> Current
    {
        get
        {
            lock (_toasts)
                return _toasts.ToArray();
        }
    }

    public void ShowSuccess(string message) => Add(new Toast(message, isError: false));

    public void ShowError(string message) => Add(new Toast(message, isError: true));

    public void Dismiss(Toast toast)
    {
        lock (_toasts)
        {
            if (!_toasts.Remove(toast))
                return;
        }
        Changed?.Invoke();
    }

    private void Add(Toast toast)
    {
        lock (_toasts)
            _toasts.Add(toast);
        Changed?.Invoke();
        _ = Task.Delay(Lifetime).ContinueWith(_ => Dismiss(toast), TaskScheduler.Default);
    }
}
