/*
 * Tray perforation name, shown as text, or as an empty string when it is null.
 */
namespace BrivoVex.Models;

public class TrayPerforationType
{
    public string Name { get; set; }

    internal TrayPerforationType(string name)
    {
        Name = name;
    }

    public override string ToString() => Name ?? "";
}
