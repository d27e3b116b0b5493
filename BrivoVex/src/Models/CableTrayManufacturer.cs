/*
 * Manufacturer name paired with a suite string, displayed as "Name (Suite)", for example "A (B)".
 */
namespace BrivoVex.Models;

public class CableTrayManufacturer
{
    public string Name { get; set; }
    public string Suite { get; set; }

    internal CableTrayManufacturer() { }
    internal CableTrayManufacturer(string name, string suite)
    {
        Name = name;
        Suite = suite;
    }
        
    public override string ToString() => $"{Name} ({Suite})";
}
