/*
 * Coating type with a short code and description. The short code is compared in tray naming and
 * appended to tray names.
 */
using BrivoVex.Settings;

namespace BrivoVex.Models;

public class TrayCoatingType
{
    public string ShortName { get; set; }
    public string Description { get; set; }

    internal TrayCoatingType() { }
    internal TrayCoatingType(string shortName, string description)
    {
        ShortName = shortName;
        Description = description;
    }


    /// <summary>
    /// Displays as "Description (ShortName)", for example "Hot dip (HD)".
    /// </summary>
    public override string ToString() => $"{Description} ({ShortName})";
}
