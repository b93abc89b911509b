/*
 * Checks loading and rule validation of Sysmon configuration XML. Load turns a UTF-8 string into a
 * SysmonConfigDocument, which throws SysmonConfigException with an error key when the text will
 * not parse or its root is not Sysmon. SysmonConfigRules.Validate then checks a loaded document,
 * optionally against a maximum schema version.
 */
using System.Text;
using Obmelor.Module.Sysmon;

namespace Obmelor.Tests.Sysmon;

public class SysmonConfigTests
{
    /// <summary>
    /// The valid sample mixes nested rule groups with or and and relations, include and exclude
    /// filters, conditions containing spaces, and hash names in mixed case. A rule too strict on
    /// any of these fails the first test.
    /// </summary>
    private const string Valid = """
        <Sysmon schemaversion="4.90">
          <HashAlgorithms>md5,sha256,IMPHASH</HashAlgorithms>
          <EventFiltering>
            <RuleGroup name="Office" groupRelation="or">
              <ProcessCreate onmatch="include">
                <ParentImage condition="contains any">winword.exe;excel.exe</ParentImage>
                <Rule name="shell" groupRelation="and">
                  <Image condition="end with">cmd.exe</Image>
                  <User>SYSTEM</User>
                </Rule>
              </ProcessCreate>
            </RuleGroup>
            <DnsQuery onmatch="exclude">
              <QueryName condition="end with">.microsoft.com</QueryName>
            </DnsQuery>
          </EventFiltering>
        </Sysmon>
        """;

    private static SysmonConfigDocument Load(string xml) => SysmonConfigDocument.Load(Encoding.UTF8.GetBytes(xml));

    [Fact]
    public void ValidConfiguration_LoadsAndPasses()
    {
        var document = Load(Valid);
        // No maximum schema version is passed here; the only case that sets one is the
        // newer-version row below.
        var result = SysmonConfigRules.Validate(document, null);

        Assert.Equal("4.90", document.SchemaVersion);
        Assert.True(result.Valid, string.Join("; ", result.Errors.Select(e => e.Message)));
    }

    /// <summary>
    /// The unclosed EventFiltering and the empty string both fail at parsing with the invalid-XML
    /// key, while well-formed XML with another root gets the separate not-Sysmon key.
    /// </summary>
    [Theory]
    [InlineData("<Sysmon schemaversion=\"4.90\"><EventFiltering></Sysmon>", SysmonConfigDocument.InvalidXmlKey)]
    [InlineData("", SysmonConfigDocument.InvalidXmlKey)]
    [InlineData("<Config schemaversion=\"4.90\"/>", SysmonConfigDocument.NotSysmonKey)]
    public void MalformedConfiguration_IsRefusedWithItsKey(string xml, string key)
    {
        var ex = Assert.Throws<SysmonConfigException>(() => Load(xml));
        Assert.Equal(key, ex.ErrorKey);
    }

    /// <summary>
    /// Rows give the XML, text expected in the error, and the maximum schema. In order they cover a
    /// missing schemaversion, the unknown hash crc32, the misspelled ProcessCreat, onmatch written
    /// as Include, groupRelation xor, and the condition "ends with" where "end with" is accepted.
    /// The last row sets 4.91 against a maximum of 4.90, reported as newer.
    /// </summary>
    [Theory]
    [InlineData("<Sysmon><EventFiltering/></Sysmon>", "schemaversion", null)]
    [InlineData("<Sysmon schemaversion=\"4.90\"><HashAlgorithms>md5,crc32</HashAlgorithms></Sysmon>", "crc32", null)]
    [InlineData("<Sysmon schemaversion=\"4.90\"><EventFiltering><ProcessCreat onmatch=\"include\"/></EventFiltering></Sysmon>", "ProcessCreat", null)]
    [InlineData("<Sysmon schemaversion=\"4.90\"><EventFiltering><ProcessCreate onmatch=\"Include\"/></EventFiltering></Sysmon>", "onmatch", null)]
    [InlineData("<Sysmon schemaversion=\"4.90\"><EventFiltering><RuleGroup groupRelation=\"xor\"/></EventFiltering></Sysmon>", "xor", null)]
    [InlineData("<Sysmon schemaversion=\"4.90\"><EventFiltering><ProcessCreate onmatch=\"include\"><Image condition=\"ends with\">a</Image></ProcessCreate></EventFiltering></Sysmon>", "ends with", null)]
    [InlineData("<Sysmon schemaversion=\"4.91\"/>", "newer", "4.90")]
    public void InvalidConfiguration_FailsValidation(string xml, string expected, string? maxSchema)
    {
        var result = SysmonConfigRules.Validate(Load(xml), maxSchema);

        Assert.False(result.Valid);
        // Assert.Single fails a row that yields a second error too, so each sample must trip only
        // the rule it targets.
        Assert.Contains(expected, Assert.Single(result.Errors).Message);
    }
}
