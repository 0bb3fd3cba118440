using System.Collections.Generic;

namespace FireRender.LANLETRA.RenderEngine.XMLParser
{
	/// <summary>
	/// A shader definition: the material nodes a template material is built from.
	/// </summary>
	public class XmlShader
	{
		public string Name { get; set; }
		public IEnumerable<XmlShaderNode> Nodes { get; set; }
	}
}
