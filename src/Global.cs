/// <summary>
/// Assembly-wide constants for version, company and trademark text; nothing in this tool reads them
/// at run time.
/// </summary>
internal class Global
{
    public const string Version = "7.0.5";
    public const string Company = "welvitec, Inc.";
    public const string Copyright = "Copyright © welvitec, Inc. 2015";
    public const string Trademark = "welvitec, Inc.";
}
