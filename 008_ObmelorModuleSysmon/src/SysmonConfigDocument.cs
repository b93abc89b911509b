using System.Xml;
using System.Xml.Linq;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// A Sysmon XML configuration as read from its bytes, with line numbers kept for the rules.
/// </summary>
public sealed class SysmonConfigDocument
{
    public const string InvalidXmlKey = "Sysmon.Config.InvalidXml";
    public const string NotSysmonKey = "Sysmon.Config.NotSysmon";

    private SysmonConfigDocument(XElement root)
    {
        Root = root;
        SchemaVersion = (string?)root.Attribute("schemaversion");
    }

    internal XElement Root { get; }

    /// <summary>The root's schemaversion attribute as written, or null when it is absent.</summary>
    public string? SchemaVersion { get; }

    /// <summary>
    /// Throws <see cref="SysmonConfigException"/> when the bytes are not well-formed XML or the
    /// root element is not &lt;Sysmon&gt;.
    /// </summary>
    public static SysmonConfigDocument Load(byte[] content)
    {
        XDocument xml;
        try
        {
            using var stream = new MemoryStream(content);
            xml = XDocument.Load(stream, LoadOptions.SetLineInfo);
        }
        catch (XmlException)
        {
            throw new SysmonConfigException(InvalidXmlKey);
        }
        if (xml.Root is not { Name.LocalName: "Sysmon" } root)
            throw new SysmonConfigException(NotSysmonKey);
        return new(root);
    }
}
