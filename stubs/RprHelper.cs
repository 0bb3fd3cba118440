// Stand-in for the sky helper (outside code, not shipped here). It gives the sun's position: the given angles
// for an Analytical sky, otherwise the Astronomical Almanac's low-precision solar coordinates from the date,
// time, time zone, daylight saving and place; a sun colour from a simple air-mass extinction that reddens
// toward the horizon and with turbidity; and a simple sky image: blue, brighter toward the zenith, with a glow
// around the sun, the ground colour below the horizon, all scaled by intensity, saturation and daylight.
using System;
using FireRender.Types.Data;

namespace FireRender.LANLETRA.RenderEngine.Images
{
	public static class RprHelper
	{
		private const double Radians = Math.PI / 180;

		private static SkyData _sky = new SkyData();

		public static void setSkyData(SkyData sky)
		{
			_sky = new SkyData(sky);
		}

		/// <summary>
		/// Sun altitude above the horizon, in radians.
		/// </summary>
		public static double getSunAltitude()
		{
			SunPosition(out var altitude, out _);
			return altitude;
		}

		/// <summary>
		/// Sun azimuth clockwise from north, in radians.
		/// </summary>
		public static double getSunAzimuth()
		{
			SunPosition(out _, out var azimuth);
			return azimuth;
		}

		public static void getSunLightColor(float[] rgb)
		{
			var color = SunColor(getSunAltitude());
			for (var c = 0; c < 3; c++)
			{
				rgb[c] = (float)color[c];
			}
		}

		/// <summary>
		/// Fills width * height RGB floats, a latitude-longitude image with the zenith in the top row and north in
		/// the first column; false when rgb can't hold them.
		/// </summary>
		public static bool generateSkyImage(uint width, uint height, float[] rgb)
		{
			if (rgb == null || width == 0 || height == 0 || rgb.Length < (long)width * height * 3)
			{
				return false;
			}

			SunPosition(out var sunAltitude, out var sunAzimuth);
			var sun = Direction(sunAltitude, sunAzimuth);
			var sunColor = SunColor(sunAltitude);
			// Daylight fades from 10 degrees above the horizon to 6 below (the end of civil twilight).
			var daylight = Math.Min(1, Math.Max(0.02, (sunAltitude / Radians + 6) / 16));
			var glowFalloff = 12 / Math.Max(1, _sky.Turbidity);
			var color = new double[3];
			var index = 0;
			for (var y = 0; y < height; y++)
			{
				var altitude = Math.PI / 2 - Math.PI * (y + 0.5) / height;
				var up = Math.Sin(altitude);
				for (var x = 0; x < width; x++)
				{
					if (altitude < 0)
					{
						color[0] = _sky.GroundColor.r;
						color[1] = _sky.GroundColor.g;
						color[2] = _sky.GroundColor.b;
					}
					else
					{
						var direction = Direction(altitude, 2 * Math.PI * (x + 0.5) / width);
						var cosine = direction[0] * sun[0] + direction[1] * sun[1] + direction[2] * sun[2];
						var glow = Math.Exp(-Math.Acos(Math.Min(1, Math.Max(-1, cosine))) * glowFalloff);
						var brightness = 0.3 + 0.7 * up;
						color[0] = (0.7 - 0.45 * up) * brightness + sunColor[0] * glow;
						color[1] = (0.8 - 0.35 * up) * brightness + sunColor[1] * glow;
						color[2] = 0.95 * brightness + sunColor[2] * glow;
					}

					var grey = 0.2126 * color[0] + 0.7152 * color[1] + 0.0722 * color[2];
					for (var c = 0; c < 3; c++)
					{
						rgb[index++] = (float)Math.Max(0, (grey + (color[c] - grey) * _sky.Saturation) * _sky.Intensity * daylight);
					}
				}
			}

			return true;
		}

		private static void SunPosition(out double altitude, out double azimuth)
		{
			var sky = _sky;
			if (sky.Type == SunPositionType.Analytical)
			{
				altitude = sky.Altitude * Radians;
				azimuth = sky.Azimuth * Radians;
				return;
			}

			// Universal time from the clock time; daylight saving puts the clock one hour ahead of the zone's
			// standard time (time zone and longitude positive east).
			var zone = sky.TimeZone + (sky.DaylightSaving ? 1 : 0);
			var universalTime = new DateTime(sky.DateYear, sky.DateMonth, sky.DateDay)
				.AddHours(sky.TimeHours + sky.TimeMinutes / 60.0 + sky.TimeSeconds / 3600.0 - zone);
			var days = (universalTime - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays;
			// The sun's ecliptic longitude from its mean longitude and mean anomaly, then its declination and
			// right ascension, and the local hour angle from the sidereal time.
			var meanAnomaly = (357.528 + 0.9856003 * days) * Radians;
			var eclipticLongitude = (280.460 + 0.9856474 * days + 1.915 * Math.Sin(meanAnomaly) + 0.020 * Math.Sin(2 * meanAnomaly)) * Radians;
			var obliquity = (23.439 - 0.0000004 * days) * Radians;
			var declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(eclipticLongitude));
			var rightAscension = Math.Atan2(Math.Cos(obliquity) * Math.Sin(eclipticLongitude), Math.Cos(eclipticLongitude));
			var hourAngle = (280.46061837 + 360.98564736629 * days + sky.Longitude) * Radians - rightAscension;
			var latitude = sky.Latitude * Radians;

			var sine = Math.Sin(latitude) * Math.Sin(declination) + Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hourAngle);
			altitude = Math.Asin(Math.Min(1, Math.Max(-1, sine)));
			azimuth = Math.Atan2(-Math.Cos(declination) * Math.Sin(hourAngle),
				Math.Sin(declination) * Math.Cos(latitude) - Math.Cos(declination) * Math.Sin(latitude) * Math.Cos(hourAngle));
			if (azimuth < 0)
			{
				azimuth += 2 * Math.PI;
			}
		}

		/// <summary>
		/// White light through the air mass at the sun's altitude (Kasten and Young), with Rayleigh optical depths
		/// for red, green and blue and an aerosol depth that grows with turbidity.
		/// </summary>
		private static double[] SunColor(double altitude)
		{
			var degrees = Math.Max(0, altitude / Radians);
			var airMass = 1 / (Math.Sin(degrees * Radians) + 0.50572 * Math.Pow(degrees + 6.07995, -1.6364));
			var rayleigh = new[] { 0.04, 0.10, 0.22 };
			var aerosol = new[] { 0.76, 1.0, 1.3 };
			var turbidity = 0.04 * Math.Max(0, _sky.Turbidity - 1);
			var color = new double[3];
			for (var c = 0; c < 3; c++)
			{
				color[c] = Math.Exp(-(rayleigh[c] + turbidity * aerosol[c]) * airMass);
			}

			return color;
		}

		/// <summary>
		/// Unit vector for an altitude and an azimuth clockwise from north: x east, y up, z north.
		/// </summary>
		private static double[] Direction(double altitude, double azimuth)
		{
			return new[] { Math.Cos(altitude) * Math.Sin(azimuth), Math.Sin(altitude), Math.Cos(altitude) * Math.Cos(azimuth) };
		}
	}
}
