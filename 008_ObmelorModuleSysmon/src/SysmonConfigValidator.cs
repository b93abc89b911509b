using System.Security.Cryptography;

namespace Obmelor.Module.Sysmon;

public static class SysmonConfigValidator
{
    /// <summary>
    /// SHA-256 of the exact bytes, as upper-case hex. Revisions store it as their expected hash
    /// and agents report the loaded file's hash in the same form.
    /// </summary>
    public static string ComputeHash(byte[] content) => Convert.ToHexString(SHA256.HashData(content));
}
