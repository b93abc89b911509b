using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The checks the service runs on a settings, policy or item request before it is stored. Each
/// returns null when the request is valid, otherwise the problem in words a person can act on.
/// </summary>
public static class ShortcutsRules
{
    public const int MaxNameLength = 200;
    public const int MaxTextLength = 2048;
    private static readonly char[] BadNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    private static readonly string[] Modifiers = ["Ctrl", "Alt", "Shift"];

    public static string? Check(ShortcutsSettingsRequest? r)
    {
        if (r is null)
        {
            return "A settings body is required.";
        }
        return r.LeaseDays is < 1 or > 365 ? "The lease must be 1 to 365 days." : null;
    }

    public static string? Check(ShortcutPolicyRequest? r)
    {
        if (r is null)
        {
            return "A policy body is required.";
        }
        string name = r.Name?.Trim() ?? "";
        if (name.Length == 0 || name.Length > MaxNameLength || name.Any(char.IsControl))
        {
            return $"A policy name is required: at most {MaxNameLength} characters, on one line.";
        }
        return r.Description is { Length: > MaxTextLength } ? $"A description may be at most {MaxTextLength} characters." : null;
    }

    /// <summary>
    /// One item on its own: known values, a kind and a location the item's Os has, a plain file
    /// name, a subfolder inside its folder, an absolute full path exactly when the location is a
    /// full path, a target unless the item deletes, and a hotkey of the form "Ctrl+Alt+K".
    /// </summary>
    public static string? Check(ShortcutItemRequest? r)
    {
        if (r is null)
        {
            return "An item body is required.";
        }
        if (!Enum.IsDefined(r.Os) || !Enum.IsDefined(r.Kind) || !Enum.IsDefined(r.Action) || !Enum.IsDefined(r.Scope)
            || !Enum.IsDefined(r.Location) || (r.RunStyle is { } style && !Enum.IsDefined(style)))
        {
            return "An item needs a known os, kind, action, scope and location.";
        }
        if (!KindFits(r.Os, r.Kind))
        {
            return $"A {r.Os} item cannot be a {r.Kind} shortcut.";
        }
        if (!LocationFits(r.Os, r.Kind, r.Location))
        {
            return $"A {r.Os} {r.Kind} shortcut cannot be placed in {r.Location}.";
        }
        string name = r.Name?.Trim() ?? "";
        if (name.Length == 0 || name.Length > MaxNameLength || name.Any(char.IsControl) || name.IndexOfAny(BadNameChars) >= 0
            || name is "." or "..")
        {
            return $"A shortcut name is required: at most {MaxNameLength} characters, without \\ / : * ? \" < > |.";
        }
        if (!string.IsNullOrEmpty(r.SubFolder) && !SubFolderOk(r.SubFolder))
        {
            return "The subfolder must stay inside its folder: no '..', no drive or leading slash.";
        }
        if (r.Location == ShortcutLocation.FullPath)
        {
            if (!FullPathOk(r.Os, r.FullPath))
            {
                return r.Os == ShortcutOs.Windows
                    ? "A full path must be absolute (C:\\… or \\\\server\\…), without '..'."
                    : "A full path must be absolute (/…), without '..'.";
            }
        }
        else if (!string.IsNullOrWhiteSpace(r.FullPath))
        {
            return "Only a FullPath location takes a full path.";
        }
        if (r.Action != ShortcutAction.Delete && string.IsNullOrWhiteSpace(r.Target))
        {
            return "A target is required.";
        }
        if (r.Kind is ShortcutKind.Url or ShortcutKind.Webloc && r.Action != ShortcutAction.Delete
            && !Uri.TryCreate(r.Target?.Trim(), UriKind.Absolute, out _))
        {
            return "A link shortcut's target must be an absolute URL.";
        }
        if (new[] { r.Target, r.Arguments, r.WorkingDirectory, r.Comment }.Any(t => t is { Length: > MaxTextLength } || (t?.Any(char.IsControl) ?? false)))
        {
            return $"Target, arguments, working directory and comment are at most {MaxTextLength} characters each, on one line.";
        }
        if (r.IconSha256 is { } sha && (sha.Length != 64 || !sha.All(Uri.IsHexDigit)))
        {
            return "An icon is named by its SHA-256 (64 hex digits).";
        }
        if (r.IconIndex is < 0 || r.Ordinal is < 0)
        {
            return "The icon index and the ordinal may not be negative.";
        }
        if (r.Hotkey is { } hotkey && (r.Kind != ShortcutKind.Lnk || CanonicalHotkey(hotkey) is null))
        {
            return "A hotkey is for a Windows .lnk only, written as modifiers and one key, e.g. Ctrl+Alt+K.";
        }
        return r.RunStyle is not null && r.Kind != ShortcutKind.Lnk ? "A run style is for a Windows .lnk only." : null;
    }

    /// <summary>A refusal of the service in its own words, without the parameter suffix <see cref="ArgumentException"/> adds.</summary>
    public static string Problem(ArgumentException ex) =>
        ex.ParamName is null ? ex.Message : ex.Message.Replace($" (Parameter '{ex.ParamName}')", "");

    /// <summary>A hotkey may belong to one item of the policy only; modifiers in any order count as the same hotkey.</summary>
    public static string? CheckHotkeys(IEnumerable<ShortcutItemRequest> items)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (ShortcutItemRequest item in items)
        {
            if (item.Hotkey is { } hotkey && CanonicalHotkey(hotkey) is { } canonical && !seen.Add(canonical))
            {
                return $"The hotkey {canonical} is already used by another item of this policy.";
            }
        }
        return null;
    }

    /// <summary>"alt+ctrl+k" gives "Ctrl+Alt+K"; null when it is not one or more distinct modifiers and a letter, digit or F1-F24.</summary>
    public static string? CanonicalHotkey(string hotkey)
    {
        string[] parts = hotkey.Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return null;
        }
        List<string> mods = [];
        foreach (string part in parts[..^1])
        {
            string? mod = Modifiers.FirstOrDefault(m => m.Equals(part, StringComparison.OrdinalIgnoreCase));
            if (mod is null || mods.Contains(mod))
            {
                return null;
            }
            mods.Add(mod);
        }
        string key = parts[^1].ToUpperInvariant();
        bool keyOk = (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
            || (key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key[1..], out int f) && f is >= 1 and <= 24);
        return keyOk ? string.Join('+', Modifiers.Where(mods.Contains).Append(key)) : null;
    }

    private static bool KindFits(ShortcutOs os, ShortcutKind kind) => os switch
    {
        ShortcutOs.Windows => kind is ShortcutKind.Lnk or ShortcutKind.Url,
        ShortcutOs.Linux => kind is ShortcutKind.Desktop or ShortcutKind.DesktopLink,
        _ => kind is ShortcutKind.Dock or ShortcutKind.Alias or ShortcutKind.Webloc,
    };

    /// <summary>The Dock kind and location go together; the Start menu and Favorites are Windows folders, the applications menu is not.</summary>
    private static bool LocationFits(ShortcutOs os, ShortcutKind kind, ShortcutLocation location) =>
        (kind == ShortcutKind.Dock) == (location == ShortcutLocation.Dock)
        && location switch
        {
            ShortcutLocation.StartMenu or ShortcutLocation.StartMenuPrograms or ShortcutLocation.Favorites => os == ShortcutOs.Windows,
            ShortcutLocation.ApplicationsMenu => os != ShortcutOs.Windows,
            _ => true,
        };

    private static bool SubFolderOk(string subFolder) =>
        subFolder.Length <= MaxNameLength && !subFolder.Any(char.IsControl) && !subFolder.Contains(':')
        && !subFolder.StartsWith('\\') && !subFolder.StartsWith('/')
        && subFolder.Split('\\', '/').All(s => s.Trim() is not ("" or "." or ".."));

    private static bool FullPathOk(ShortcutOs os, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaxTextLength || path.Any(char.IsControl))
        {
            return false;
        }
        bool absolute = os == ShortcutOs.Windows
            ? (path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\') || path.StartsWith(@"\\")
            : path.StartsWith('/');
        return absolute && path.Split('\\', '/').All(s => s != "..");
    }
}
