/*
 * Parses a single float option using invariant culture, so a dot is always the decimal separator;
 * a non-null override wins over the default.
 */
using System.Globalization;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class XMLMaterialFloat1OptionValue
    {
        public float Value { get; set; }

        public XMLMaterialFloat1OptionValue(string stringValue)
        {
            Value = float.Parse(stringValue, CultureInfo.InvariantCulture);
        }

        public XMLMaterialFloat1OptionValue(string defaultValue, string overrideValue) : this(overrideValue ?? defaultValue) { }
    }
}
