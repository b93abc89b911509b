namespace Obmelor.Module.Sysmon;

/// <summary>One problem found in a configuration; Line is null when it concerns the whole file.</summary>
public sealed record SysmonValidationIssue(string Message, int? Line);

/// <summary>The outcome of checking a configuration against the Sysmon rules.</summary>
public sealed record SysmonValidationResult(bool Valid, IReadOnlyList<SysmonValidationIssue> Errors);
