/*
 * Parses an unsigned integer option with uint.Parse; the override string is used whenever it is
 * not null.
 */
namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class XMLMaterialUintOptionValue
    {
        public uint Value { get; set; }

        public XMLMaterialUintOptionValue(string stringValue)
        {
            Value = uint.Parse(stringValue);
        }

        public XMLMaterialUintOptionValue(string defaultValue, string overrideValue) : this(overrideValue ?? defaultValue) { }
    }
}
