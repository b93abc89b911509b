/*
 * Stores uploaded icon bytes in Mod_shortcuts_Icons, keyed by their SHA-256 text, and reads them
 * back by that key. SaveAsync inserts only when the hash is new and then re-reads the row through
 * GetAsync. Timestamps are stored as text in one invariant format and parsed back with it.
 */
using System.Globalization;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>The icon cache over <c>Mod_shortcuts_Icons</c>: one row per distinct content.</summary>
public sealed class ShortcutsIconStore : IShortcutsIconStore
{
    /// <summary>
    /// The same format is used to write and to parse the timestamp. With InvariantCulture, "/" and
    /// ":" stay literal, so the stored text round-trips.
    /// </summary>
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";
    private readonly IModuleDb _db;

    public ShortcutsIconStore(IModuleDb db) => _db = db;

    public async Task<(ShortcutIconInfo Info, byte[] Bytes)?> GetAsync(string sha256, CancellationToken ct)
    {
        var row = (await _db.QueryAsync<IconRow>(
            "SELECT Sha256, Format, SizeBytes, Content, UploadedBy, UploadedAt FROM Mod_shortcuts_Icons WHERE Sha256 = @Sha",
            new { Sha = sha256 }, ct)).FirstOrDefault();
        // An unknown hash gives null rather than throwing.
        return row is null ? null : (row.ToInfo(), row.Content);
    }

    public async Task<ShortcutIconInfo> SaveAsync(
        string sha256, ShortcutIconFormat format, byte[] content, string user, DateTime at, CancellationToken ct)
    {
        // The hash is the key, so a second upload of the same bytes keeps the first row as it was.
        await _db.ExecuteAsync("""
            INSERT INTO Mod_shortcuts_Icons (Sha256, Format, SizeBytes, Content, UploadedBy, UploadedAt)
            VALUES (@Sha, @Format, @Size, @Content, @By, @At) ON CONFLICT (Sha256) DO NOTHING
            """, new
        {
            Sha = sha256, Format = format.ToString(), Size = content.Length, Content = content, By = user,
            At = at.ToString(DateFormat, CultureInfo.InvariantCulture),
        }, ct);
        // The returned info is the stored row, so for a repeat upload it carries the first
        // uploader and time, not this call's user and at.
        return (await GetAsync(sha256, ct))!.Value.Info;
    }

    private sealed class IconRow
    {
        public string Sha256 { get; set; } = "";
        public string Format { get; set; } = "";
        public long SizeBytes { get; set; }
        public byte[] Content { get; set; } = [];
        public string UploadedBy { get; set; } = "";
        public string UploadedAt { get; set; } = "";

        /// <summary>
        /// Format was written with ToString, so Enum.Parse reads the same name back. SizeBytes is
        /// read as long and narrowed to int for the info.
        /// </summary>
        public ShortcutIconInfo ToInfo() => new(Sha256, Enum.Parse<ShortcutIconFormat>(Format), (int)SizeBytes, UploadedBy,
            DateTime.ParseExact(UploadedAt, DateFormat, CultureInfo.InvariantCulture));
    }
}
