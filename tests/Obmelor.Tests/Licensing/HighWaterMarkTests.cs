using System.Security.Cryptography;
using System.Text;
using Licensing;

namespace Obmelor.Tests.Licensing;

public class HighWaterMarkTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obmelor-hwm-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes a mark in the file's own layout: 16-byte IV, then AES-CBC of the UTC ticks.</summary>
    private void WriteMark(DateTimeOffset mark, string machineId)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(machineId + ":cerberus-hwm-key"));
        var cipher = aes.EncryptCbc(BitConverter.GetBytes(mark.UtcTicks), aes.IV, PaddingMode.PKCS7);
        File.WriteAllBytes(Path.Combine(_dir, HighWaterMark.HwmFileName), [.. aes.IV, .. cipher]);
    }

    [Fact]
    public void FirstCheck_WritesTheMark_WithoutTamper()
    {
        var (tamper, _) = new HighWaterMark().CheckClock(_dir, "machine");

        Assert.False(tamper);
        Assert.True(File.Exists(Path.Combine(_dir, HighWaterMark.HwmFileName)));
    }

    [Theory]
    [InlineData(-1, "machine", false)]
    [InlineData(47, "machine", false)]
    [InlineData(72, "machine", true)]
    [InlineData(72, "other-machine", false)]
    public void ClockMovedBackBeyondTolerance_IsFlagged(int markHoursAhead, string writtenFor, bool expected)
    {
        WriteMark(DateTimeOffset.UtcNow.AddHours(markHoursAhead), writtenFor);

        var (tamper, _) = new HighWaterMark().CheckClock(_dir, "machine");

        Assert.Equal(expected, tamper);
    }
}
