using System;

namespace FireRender.Types.Data {
    /// <summary>
    /// Sky and sun settings passed to the sky builder. Type decides which position fields count:
    /// the sun angles for Analytical, and the date, time and place otherwise.
    /// </summary>
    public class SkyData : IEquatable<SkyData> {

        /// <summary>
        /// Defaults use Analytical positioning, so the sun starts at altitude 30 and azimuth 0. The
        /// date, time and location defaults only matter once Type is switched.
        /// </summary>
        public SkyData() {
            Type = SunPositionType.Analytical;
            Turbidity = 3.0f;
            Intensity = 1.0f;
            Saturation = 1.0f;
            SunDisc = 5.0f;
            FilterColor = new ColorData(0.4f, 0.4f, 0.4f, 1.0f);
            GroundColor = new ColorData(0.4f, 0.4f, 0.4f, 1.0f);
            AlbedoColor = new ColorData(1.0f, 1.0f, 1.0f, 1.0f);
            DateYear = 2017;
            DateMonth = 1;
            DateDay = 1;
            TimeHours = 12;
            TimeMinutes = 0;
            TimeSeconds = 0;
            TimeZone = 0.0f;
            DaylightSaving = false;
            Latitude = 35.0f;
            Longitude = 18.0f;
            Altitude = 30.0f;
            Azimuth = 0.0f;
        }

        /// <summary>
        /// Copying constructor - perform a shallow copy of 'other' so that this instance will be completely unique, although holding the same data.
        /// </summary>
        /// <param name="other">The SkyData instance to copy</param>
        public SkyData(SkyData other) {
            Type = other.Type;
            Turbidity = other.Turbidity;
            Intensity = other.Intensity;
            Saturation = other.Saturation;
            SunDisc = other.SunDisc;
            FilterColor = other.FilterColor;
            GroundColor = other.GroundColor;
            AlbedoColor = other.AlbedoColor;

            DateYear = other.DateYear;
            DateMonth = other.DateMonth;
            DateDay = other.DateDay;

            TimeHours = other.TimeHours;
            TimeMinutes = other.TimeMinutes;
            TimeSeconds = other.TimeSeconds;
            TimeZone = other.TimeZone;
            DaylightSaving = other.DaylightSaving;

            Latitude = other.Latitude;
            Longitude = other.Longitude;

            Altitude = other.Altitude;
            Azimuth = other.Azimuth;
        }

        /// <summary>
        /// Type of positioning data that will be used by the sun/sky methods
        /// </summary>
        public SunPositionType Type;

        // General sky data
        /// <see cref="SkyBuilder.Turbidity"/>
        public float Turbidity;
        /// <see cref="FireRenderEnvironment.Intensity"/>
        public float Intensity;
        /// <see cref="SkyBuilder.Saturation"/>
        public float Saturation;
        /// <see cref="SkyBuilder.SunDisc"/>
        public float SunDisc;
        /// <see cref="SkyBuilder.FilterColor"/>
        public ColorData FilterColor;
        /// <see cref="SkyBuilder.GroundColor"/>
        public ColorData GroundColor;
        /// <see cref="SkyBuilder.AlbedoColor"/>
        public ColorData AlbedoColor;

        // Env. date
        /// <see cref="SkyBuilder.SetDate"/>
        public int DateYear, DateMonth, DateDay;

        // Env. time
        /// <see cref="SkyBuilder.SetTime"/>
        public int TimeHours, TimeMinutes, TimeSeconds;
        /// <see cref="SkyBuilder.SetTimeZone"/>
        public float TimeZone;
        /// <see cref="SkyBuilder.DaylightSaving"/>
        public bool DaylightSaving;

        // Location orientation
        /// <see cref="SkyBuilder.SetLatitude"/>
        public float Latitude;
        /// <see cref="SkyBuilder.SetLongitude"/>
        public float Longitude;

        // Sun altitude/azimuth (used instead of time, month and day, if defined)
        /// <see cref="FireRenderEnvironment.SunPosition"/>
        public float Altitude, Azimuth;

        /// <summary>
        /// Float fields are compared exactly, so any change in value, however small, makes the
        /// instances unequal.
        /// </summary>
        public bool Equals(SkyData other) {
            // SkyData defines no == operator, so this null test is a plain reference check.
            if (other == null || Type != other.Type
                || Turbidity != other.Turbidity
                || Intensity != other.Intensity
                || Saturation != other.Saturation
                || SunDisc != other.SunDisc
                || !FilterColor.Equals(other.FilterColor)
                || !GroundColor.Equals(other.GroundColor)
                || !AlbedoColor.Equals(other.AlbedoColor))
                return false;

            // Only the fields of the active positioning mode are compared. With Analytical,
            // differing dates, times or locations still count as equal; otherwise differing
            // altitude or azimuth do.
            if (Type == SunPositionType.Analytical)
                return Altitude == other.Altitude && Azimuth == other.Azimuth;

            return DateYear == other.DateYear && DateMonth == other.DateMonth && DateDay == other.DateDay &&
                   TimeHours == other.TimeHours && TimeMinutes == other.TimeMinutes && TimeSeconds == other.TimeSeconds &&
                   TimeZone == other.TimeZone && DaylightSaving == other.DaylightSaving &&
                   Latitude == other.Latitude && Longitude == other.Longitude;
        }
    }
}
