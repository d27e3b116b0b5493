namespace EvleTra;

/// <summary>
/// Millimetres against feet, the host's internal length unit.
/// </summary>
public static class MeasureUnit
{
    private const double MmPerFoot = 304.8;

    public static double MmToFeet(double millimetres) => millimetres / MmPerFoot;

    public static double FeetToMm(double feet) => feet * MmPerFoot;
}
