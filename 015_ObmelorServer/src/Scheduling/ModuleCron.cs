using Cronos;
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Scheduling;

/// <summary>
/// <see cref="IModuleCron"/> on Cronos: five-field cron expressions, evaluated on wall-clock
/// (offset-less) times.
/// </summary>
public sealed class ModuleCron : IModuleCron
{
    /// <inheritdoc />
    public bool TryValidate(string expression, out string error)
    {
        try
        {
            CronExpression.Parse(expression);
            error = string.Empty;
            return true;
        }
        catch (CronFormatException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The firings from <paramref name="from"/> to <paramref name="to"/> (both inclusive), at most
    /// <paramref name="maxCount"/>, ascending. Times are taken and returned without a zone.
    /// </summary>
    public IReadOnlyList<DateTime> WallClockOccurrences(string expression, DateTime from, DateTime to, int maxCount) =>
        CronExpression.Parse(expression)
            .GetOccurrences(DateTime.SpecifyKind(from, DateTimeKind.Utc), DateTime.SpecifyKind(to, DateTimeKind.Utc), fromInclusive: true, toInclusive: true)
            .Take(maxCount)
            .Select(t => DateTime.SpecifyKind(t, DateTimeKind.Unspecified))
            .ToList();
}
