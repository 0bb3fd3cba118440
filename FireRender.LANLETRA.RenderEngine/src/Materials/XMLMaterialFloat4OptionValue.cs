/*
 * Parses a four-float option from values separated by semicolons or commas, filling the missing
 * alpha and widening a single value. A null string leaves Value null, and hasValue reports that.
 */
using System;
using System.Globalization;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class XMLMaterialFloat4OptionValue
    {
        public float[] Value { get; set; }

        public XMLMaterialFloat4OptionValue(string stringValue)
        {
            if (stringValue == null)
            {
                Value = null;

                return;
            }

            var valueStrings = stringValue.Split(';', ',');

            Value = new float[4];

            // Each parsed value goes into the slot with the same position, in order.
            for (var i = 0; i < valueStrings.Length; i++)
            {
                Value[i] = float.Parse(valueStrings[i], CultureInfo.InvariantCulture);
            }

            if (valueStrings.Length == 1) // single value is spread across the 3 colour components
            {
                // For example, "0.5" becomes [0.5, 0.5, 0.5, 1].
                Value[2] = Value[1] = Value[0];
                Value[3] = 1;
            }
            else if (valueStrings.Length == 3)
            {
                // For example, "1,0,0" becomes [1, 0, 0, 1].
                Value[3] = 1;
            }
            else if (valueStrings.Length < 4)
            {
                // Two values reach this throw, while four values are kept just as given.
                throw new Exception("Insufficient values specified for Float4 Option - " + stringValue);
            }
        }

        public XMLMaterialFloat4OptionValue(string defaultValue, string overrideValue) : this(overrideValue ?? defaultValue) { }

        public bool hasValue()
        {
            return Value != null;
        }
    }
}
