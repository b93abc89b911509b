namespace Obmelor.Tests.Server;

/// <summary>The server with one tag group, <c>lab</c> (agents tagged lab*), for the policy targeting tests.</summary>
public class LabTagFactory : ObmelorFactory
{
    public LabTagFactory()
    {
    }

    protected LabTagFactory(string engine) : base(engine)
    {
    }

    protected override void AddSettings(IDictionary<string, string?> settings)
    {
        settings["Groups:0:Kind"] = "Tag";
        settings["Groups:0:Key"] = "lab";
        settings["Groups:0:Name"] = "Lab";
        settings["Groups:0:Filters:0:Group"] = "ConnectionFields";
        settings["Groups:0:Filters:0:FieldPath"] = "Tags";
        settings["Groups:0:Filters:0:Operator"] = "StartsWith";
        settings["Groups:0:Filters:0:Value"] = "lab";
    }
}
