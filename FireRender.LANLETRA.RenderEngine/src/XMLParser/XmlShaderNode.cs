using System.Collections.Generic;

namespace FireRender.LANLETRA.RenderEngine.XMLParser
{
	/// <summary>
	/// One material node of a shader; the Main node becomes the material's root.
	/// </summary>
	public class XmlShaderNode
	{
		public string NodeType { get; set; }
		public string Name { get; set; }
		public IEnumerable<XmlShaderOption> Options { get; set; }
		public bool Main { get; set; }
	}
}
