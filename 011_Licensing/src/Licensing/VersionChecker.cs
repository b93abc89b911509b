/*
 * Decides whether the running version is within a product's maximum; an absent, wildcard or
 * unparseable value allows it.
 */
using System;

namespace Licensing;

internal static class VersionChecker
{
    public static bool IsVersionCompatible(string? maxVersion, string? currentVersion)
    {
        if (string.IsNullOrEmpty(maxVersion) || maxVersion == "*")
            return true;

        if (string.IsNullOrEmpty(currentVersion))
            return true;

        if (!Version.TryParse(maxVersion, out var max) || !Version.TryParse(currentVersion, out var current))
            return true; // fail-open on unparseable versions

        // Example: a maximum of 2.0 allows 1.5 and 2.0 but not 2.1.
        return current <= max;
    }
}
