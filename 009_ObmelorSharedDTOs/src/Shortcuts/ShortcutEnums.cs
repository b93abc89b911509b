using System.Text.Json.Serialization;

namespace Obmelor.Shared.Shortcuts;

// The member names are the text the Mod_shortcuts_* CHECK constraints store and the agent reads,
// so renaming one changes the stored and the wire value.

/// <summary>The operating system a shortcut item is written for.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutOs>))]
public enum ShortcutOs { Windows, Linux, MacOs }

/// <summary>The file the agent writes: .lnk/.url on Windows, .desktop on Linux, a Dock entry, alias or .webloc on macOS.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutKind>))]
public enum ShortcutKind { Lnk, Url, Desktop, DesktopLink, Dock, Alias, Webloc }

/// <summary>What the agent does with the shortcut.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutAction>))]
public enum ShortcutAction { Create, Replace, Update, Delete }

/// <summary>Whose profile the shortcut is placed in.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutScope>))]
public enum ShortcutScope { AllUsers, EveryProfile, AtSignIn }

/// <summary>The folder a shortcut is placed in; <see cref="FullPath"/> names the file itself.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutLocation>))]
public enum ShortcutLocation { Desktop, StartMenu, StartMenuPrograms, Startup, Favorites, ApplicationsMenu, Dock, FullPath }

/// <summary>The window state a Windows shortcut starts its target in.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutRunStyle>))]
public enum ShortcutRunStyle { Normal, Minimized, Maximized }

/// <summary>The format of an uploaded icon.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutIconFormat>))]
public enum ShortcutIconFormat { Ico, Png, Svg, Icns }

/// <summary>What the agent last found for one item in one profile.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShortcutItemState>))]
public enum ShortcutItemState { Applied, Absent, Skipped, Failed, Superseded }
