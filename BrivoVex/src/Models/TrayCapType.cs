/*
 * A fixed set of cap kinds, each exposed only through a static instance whose text is its keyword.
 */
namespace BrivoVex.Models;

internal class TrayCapType
{
    private string _typeKeyWord;
    private TrayCapType(string typeKeyWord) => _typeKeyWord = typeKeyWord;
    public override string ToString() => _typeKeyWord;
    public static TrayCapType Sheet = new("Крышка стандартная");
}
