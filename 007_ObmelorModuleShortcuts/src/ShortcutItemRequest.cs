/*
 * Holds an init-only request for one shortcut item, with defaults on a few members and a factory
 * that builds a request from a stored ShortcutItemRecord.
 */
using System;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts
{
    public sealed record ShortcutItemRequest
    {
        /// <summary>
        /// Defaults to true, so a request built without setting Enabled is active.
        /// </summary>
        public bool Enabled { get; init; } = true;
        public ShortcutOs Os { get; init; }
        public ShortcutKind Kind { get; init; }
        public ShortcutAction Action { get; init; }
        public ShortcutScope Scope { get; init; }
        public ShortcutLocation Location { get; init; }
        /// <summary>
        /// Name, SubFolder and Target default to an empty string rather than null, unlike the
        /// optional string members.
        /// </summary>
        public string Name { get; init; } = "";
        public string SubFolder { get; init; } = "";
        public string? FullPath { get; init; }
        public string Target { get; init; } = "";
        public string? Arguments { get; init; }
        public string? WorkingDirectory { get; init; }
        public string? Comment { get; init; }
        public string? IconSha256 { get; init; }
        public int? IconIndex { get; init; }
        public string? Hotkey { get; init; }
        public ShortcutRunStyle? RunStyle { get; init; }
        public bool OnlyIfTargetExists { get; init; }
        /// <summary>
        /// Defaults to true when it is not set, but From always overwrites it with the record's
        /// value.
        /// </summary>
        public bool RemoveWhenNotApplied { get; init; } = true;
        public int? Ordinal { get; init; }
        
        /// <summary>
        /// Copies each of the twenty record members one to one, so r must not be null.
        /// </summary>
        public static ShortcutItemRequest From(ShortcutItemRecord r) => new()
        {
            Enabled = r.Enabled, Os = r.Os, Kind = r.Kind, Action = r.Action, Scope = r.Scope, Location = r.Location,
            Name = r.Name, SubFolder = r.SubFolder, FullPath = r.FullPath, Target = r.Target, Arguments = r.Arguments,
            WorkingDirectory = r.WorkingDirectory, Comment = r.Comment, IconSha256 = r.IconSha256, IconIndex = r.IconIndex, Hotkey = r.Hotkey,
            RunStyle = r.RunStyle, OnlyIfTargetExists = r.OnlyIfTargetExists, RemoveWhenNotApplied = r.RemoveWhenNotApplied, Ordinal = r.Ordinal
        };
    }
}
