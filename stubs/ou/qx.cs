// Stand-in for ou.qx, the product's hidden string table, which is not in the repository.
// MonitorViewModel reads its labels, keys and formats from it. Nothing here is decoded: every
// accessor returns a visible placeholder made from its own name, and the three that
// MonitorViewModel parses as colours return one neutral placeholder colour.
using System.Runtime.CompilerServices;

namespace ou;

#pragma warning disable CS8981 // the stand-in keeps the lower-case name the code calls

internal static class qx
{
    private const string PlaceholderColour = "#FF808080";

    private static string Placeholder([CallerMemberName] string name = "") => $"[qx.{name}]";

    public static string BF() => Placeholder();
    public static string BK() => Placeholder();
    public static string Bx() => Placeholder();
    public static string CL() => Placeholder();
    public static string EG() => Placeholder();
    public static string EL() => Placeholder();
    public static string EZ() => Placeholder();
    public static string Ei() => Placeholder();
    public static string Ej() => Placeholder();
    public static string Ez() => Placeholder();
    public static string K() => Placeholder();
    public static string eA() => Placeholder();
    public static string eB() => Placeholder();
    public static string eC() => Placeholder();
    public static string eD() => Placeholder();
    public static string eE() => Placeholder();
    public static string eF() => Placeholder();
    public static string eG() => Placeholder();
    public static string ea() => Placeholder();
    public static string eb() => Placeholder();
    public static string ec() => Placeholder();
    public static string ed() => Placeholder();
    public static string ee() => Placeholder();
    public static string ef() => Placeholder();
    public static string eg() => PlaceholderColour;
    public static string eH() => PlaceholderColour;
    public static string eh() => PlaceholderColour;
}
