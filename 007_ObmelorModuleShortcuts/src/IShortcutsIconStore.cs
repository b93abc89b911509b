using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>The content-addressed icon store, keyed by lowercase hex SHA-256.</summary>
public interface IShortcutsIconStore
{
    /// <summary>The icon and its bytes; null when no icon has that hash.</summary>
    Task<(ShortcutIconInfo Info, byte[] Bytes)?> GetAsync(string sha256, CancellationToken ct);
    /// <summary>Stores the icon once; saving a hash already stored keeps the first upload.</summary>
    Task<ShortcutIconInfo> SaveAsync(string sha256, ShortcutIconFormat format, byte[] content, string user, DateTime at, CancellationToken ct);
}
