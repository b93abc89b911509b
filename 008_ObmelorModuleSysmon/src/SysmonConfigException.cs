using System;

namespace Obmelor.Module.Sysmon;

/// <summary>Thrown when a Sysmon XML configuration is invalid. ErrorKey is the i18n key to look up.</summary>
public sealed class SysmonConfigException : Exception
{
    /// <summary>
    /// The key doubles as Message, so logs show the raw key.
    /// </summary>
    public SysmonConfigException(string errorKey) : base(errorKey)
        => ErrorKey = errorKey;

    public string ErrorKey { get; }
}
