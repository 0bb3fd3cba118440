namespace FireRender.Types.Maths
{
    using System;

    public static class Compare
    {
        // The default tolerance value.
        public const float Tolerance = 0.00001f;

        /// <summary>
        /// Calculates if the two float numbers are equal given a certain specified tolerance.
        /// The tolerance is absolute.
        /// </summary>
        public static bool IsEqual(double val1, double val2, double tol = Tolerance)
        {
            // The comparison is strict, so a difference exactly equal to the tolerance is not
            // equal.
            return Math.Abs(val1 - val2) < tol;
        }

        public static bool IsEqual(float val1, float val2, float tol = Tolerance)
        {
            return Math.Abs(val1 - val2) < tol;
        }

        public static bool IsZero(double val1, double tol = Tolerance)
        {
            // Values strictly inside the tolerance count as zero, including negative ones.
            return Math.Abs(val1) < tol;
        }
    }
}
