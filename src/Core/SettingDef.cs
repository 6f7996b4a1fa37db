namespace BradaBex.Core;

/// <summary>One row of ServerSettingsCatalog: where a setting lives and how the editor shows it.</summary>
public class SettingDef
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string SectionHeader { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
    public IniFileKind File { get; set; }
    public string IniSection { get; set; } = "";
    public string Key { get; set; } = "";
    public SettingType Type { get; set; }
    public string DefaultValue { get; set; } = "";
}
