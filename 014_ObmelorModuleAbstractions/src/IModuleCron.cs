namespace Obmelor.Module.Abstractions;

/// <summary>
/// Cron expressions.
/// </summary>
public interface IModuleCron
{
    /// <summary>Whether the expression is valid; otherwise <paramref name="error"/> says why.</summary>
    bool TryValidate(string expression, out string error);

    /// <summary>The wall-clock times in [<paramref name="from"/>, <paramref name="to"/>], ascending, at most <paramref name="maxCount"/>.</summary>
    IReadOnlyList<DateTime> WallClockOccurrences(string expression, DateTime from, DateTime to, int maxCount);
}
