using System.Collections.Generic;

namespace FireRender.LANLETRA.RenderEngine.XMLParser
{
	/// <summary>
	/// A template material: the shader it uses and its properties, whose values the material data
	/// may replace.
	/// </summary>
	public class XmlMaterial
	{
		public IDictionary<string, XmlParameter> Properties { get; set; }
		public string Shader { get; set; }
	}
}
