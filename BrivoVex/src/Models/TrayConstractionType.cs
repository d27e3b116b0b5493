/*
 * Tray construction name, shown as text, or as an empty string when it is null.
 */
namespace BrivoVex.Models;

public class TrayConstractionType
{
    public string Name { get; set; }

    internal TrayConstractionType(string name)
    {
        Name = name;
    }

    public override string ToString() => Name ?? "";
}
