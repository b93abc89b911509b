namespace Obmelor.Module.Power;

/// <summary>How a measure's value is shown and edited; stored form is the same for all kinds.</summary>
public enum PowerSettingKind
{
    /// <summary>A count of minutes; 0 means the measure never triggers.</summary>
    Minutes,
    /// <summary>0–100.</summary>
    Percent,
    /// <summary>One of a fixed list of labelled values.</summary>
    Choice,
}
