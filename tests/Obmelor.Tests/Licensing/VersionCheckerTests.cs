using Licensing;

namespace Obmelor.Tests.Licensing;

public class VersionCheckerTests
{
    [Theory]
    [InlineData("2.10", "2.9", true)]
    [InlineData("2.9", "2.10", false)]
    [InlineData("2.0", "2.0", true)]
    [InlineData("2.0", "2.0.1", false)]
    [InlineData("*", "99.0", true)]
    [InlineData(null, "1.0", true)]
    [InlineData("2.0", null, true)]
    [InlineData("not-a-version", "3.0", true)]
    public void IsVersionCompatible(string? maxVersion, string? current, bool expected) =>
        Assert.Equal(expected, VersionChecker.IsVersionCompatible(maxVersion, current));
}
