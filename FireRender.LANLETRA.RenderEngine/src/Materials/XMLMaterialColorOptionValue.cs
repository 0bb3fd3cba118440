/*
 * Turns a colour option string into a ColorData, or into null when there is no string. The values
 * can be separated by semicolons or commas, and they are read either all as doubles or all as
 * ints.
 */
using System;
using System.Globalization;
using FireRender.Types.Data;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class XMLMaterialColorOptionValue
    {
        public static char[] VALUE_SEPARATORS = new char[] {';', ','};

        public ColorData? Color { get; set; }

        public XMLMaterialColorOptionValue(string stringValue)
        {
            if (stringValue == null)
            {
                Color = null;

                return;
            }

            // For example, "0.5,0.25;1" splits into three parts. Its dot sends every part through
            // double parsing.
            var valueStrings = stringValue.Split(VALUE_SEPARATORS);

            // If it contains a dot, we assume it is a floating point value
            if (stringValue.Contains("."))
            {
                var rgb = new double[valueStrings.Length];

                for (var i = 0; i < rgb.Length; i++)
                {
                    rgb[i] = double.Parse(valueStrings[i], CultureInfo.InvariantCulture);
                }

                Color = new ColorData(rgb);
            }
            else
            {
                // With no dot anywhere, "255;128;0" is read as the three ints 255, 128 and 0.
                var rgb = new int[valueStrings.Length];

                for (var i = 0; i < rgb.Length; i++)
                {
                    rgb[i] = int.Parse(valueStrings[i]);
                }

                Color = new ColorData(rgb);
            }
        }

        /// <summary>
        /// An override that is not null wins, even when it is empty. An empty string does not fall
        /// back to the default.
        /// </summary>
        public XMLMaterialColorOptionValue(string defaultValue, string overrideValue) : this(overrideValue ?? defaultValue) { }
    }
}
