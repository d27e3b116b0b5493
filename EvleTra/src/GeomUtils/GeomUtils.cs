using Autodesk.Revit.DB;
using System;

namespace EvleTra.GeomUtils
{
    public static class GeomUtils
    {
        private const double PRECISION = 0.00001;
        private const double VECTOR_TOLERANCE = 0.001;
        public const double _eps = 0.000000001;

        /// <summary>
        /// Checks whether a vector is considered vertical within a specified tolerance.
        /// </summary>
        public static bool IsVertical(XYZ v)
        {
            // Z is ignored and the vector is not normalized, so a zero vector also counts as
            // vertical.
            return IsZero(v.X, VECTOR_TOLERANCE) && IsZero(v.Y, VECTOR_TOLERANCE);
        }

        public static bool IsZero(double a, double tolerance = _eps)
        {
            // The comparison is strict, so a value exactly equal to the tolerance is not treated
            // as zero.
            return tolerance > Math.Abs(a);
        }

    }
}
