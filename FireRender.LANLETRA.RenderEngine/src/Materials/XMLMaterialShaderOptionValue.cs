/*
 * Stores a shader name option as the raw string, with no parsing. A non-null override is used in
 * place of the default.
 */
namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class XMLMaterialShaderOptionValue
    {
        public string ShaderName { get; set; }

        public XMLMaterialShaderOptionValue(string stringValue)
        {
            ShaderName = stringValue;
        }

        public XMLMaterialShaderOptionValue(string defaultValue, string overrideValue) : this(overrideValue ?? defaultValue) { }
    }
}
