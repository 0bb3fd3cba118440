using System;

namespace FireRender.Types.Maths
{
    public static class Maths
    {
        /// <summary>
        /// Linear interpolation: t = 0 gives a, t = 1 gives b; t is not clamped.
        /// </summary>
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        public static float ToDegrees(double radians)
        {
            return (float)(radians * 180.0 / Math.PI);
        }
    }
}
