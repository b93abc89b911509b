/*
 * Keeps an encrypted per-machine record of the latest UTC time seen, so CheckClock can report when
 * the system clock has been set back more than 48 hours. CheckClock derives a key from the machine
 * ID and decrypts the stored timestamp. It compares that timestamp with the current time, then
 * rewrites the file with the current time unless the clock has gone backwards. Read and write
 * failures do not throw; they leave the check as if no record existed.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Licensing;

internal class HighWaterMark
{
    internal const int HwmToleranceHours = 48;

    internal const string HwmFileName = ".cerberus-hwm";

    public (bool clockTamper, DateTimeOffset effective) CheckClock(string directory, string machineId)
    {
        var hwmPath = Path.Combine(directory, HwmFileName);
        var key = DeriveKey(machineId);
        var now = DateTimeOffset.UtcNow;
        bool clockTamper = false;
        DateTimeOffset effective = now;

        if (File.Exists(hwmPath))
        {
            var storedTimestamp = ReadAndDecrypt(hwmPath, key);
            if (storedTimestamp.HasValue)
            {
                var stored = storedTimestamp.Value;
                effective = stored;

                // Only a drop of more than HwmToleranceHours counts as tampering: with a stored
                // time of noon, the current time must be earlier than noon two days before.
                if (now < stored.AddHours(-HwmToleranceHours))
                {
                    clockTamper = true;
                }
            }
        }

        // Update HWM only if the clock has not moved backwards
        if (now >= effective || !File.Exists(hwmPath))
        {
            // A missing or unreadable record leaves effective at now, so the file is rewritten,
            // while a clock up to 48 hours behind the stored time leaves the file unchanged.
            try
            {
                EncryptAndWrite(hwmPath, key, now);
                if (!clockTamper)
                {
                    effective = now;
                }
            }
            catch (IOException) { /* fail-open — can't write but don't fail */ }
            catch (UnauthorizedAccessException) { /* fail-open */ }
        }

        return (clockTamper, effective);
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, which is an AES-256 key, tying the record's encryption to the
    /// machine ID.
    /// </summary>
    private static byte[] DeriveKey(string machineId)
    {
        // Derive a 256-bit key from machine ID using SHA256
        return SHA256.HashData(Encoding.UTF8.GetBytes(machineId + ":cerberus-hwm-key"));
    }

    private static void EncryptAndWrite(string path, byte[] key, DateTimeOffset timestamp)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();

        // Plaintext: just the ticks (8 bytes)
        var plaintext = BitConverter.GetBytes(timestamp.UtcTicks);
        var ciphertext = aes.EncryptCbc(plaintext, aes.IV, PaddingMode.PKCS7);

        // File format: 16-byte IV + ciphertext
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(aes.IV);
        stream.Write(ciphertext);
    }

    private static DateTimeOffset? ReadAndDecrypt(string path, byte[] key)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // Eight bytes of ticks pad to one 16-byte block, so a written file is 32 bytes: the IV
            // plus one block.
            if (bytes.Length < 32) // 16 IV + 16 min ciphertext
                return null;

            var iv = bytes[..16];
            var ciphertext = bytes[16..];

            using var aes = Aes.Create();
            aes.Key = key;
            var plaintext = aes.DecryptCbc(ciphertext, iv, PaddingMode.PKCS7);

            var ticks = BitConverter.ToInt64(plaintext, 0);
            return new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        catch
        {
            // Any failure, such as bad padding, a truncated file or a read error, is treated as no
            // stored time.
            return null;
        }
    }
}
