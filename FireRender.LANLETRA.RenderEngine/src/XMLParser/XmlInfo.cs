using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FireRender.LANLETRA.RenderEngine.XMLParser
{
	/// <summary>
	/// The material library template: shader definitions and the materials that use them, keyed
	/// by material name.
	/// </summary>
	public class XmlInfo
	{
		public IDictionary<string, XmlMaterial> Materials { get; set; }
		public IEnumerable<XmlShader> Shaders { get; set; }

		/// <summary>
		/// Reads a template of the form
		/// &lt;MaterialLibrary&gt;&lt;Shaders&gt;&lt;Shader Name&gt;&lt;Node Type Name Main&gt;&lt;Option Name Type Value Parameter Multiplier SearchSw IsBump/&gt;
		/// and &lt;Materials&gt;&lt;Material Name Shader&gt;&lt;Property Name Type Value/&gt;.
		/// </summary>
		public static XmlInfo Load(string path)
		{
			var root = XDocument.Load(path).Root;

			return new XmlInfo
			{
				Shaders = root.Elements("Shaders").Elements("Shader").Select(s => new XmlShader
				{
					Name = (string)s.Attribute("Name"),
					Nodes = s.Elements("Node").Select(n => new XmlShaderNode
					{
						NodeType = (string)n.Attribute("Type"),
						Name = (string)n.Attribute("Name"),
						Main = (bool?)n.Attribute("Main") ?? false,
						Options = n.Elements("Option").Select(o => new XmlShaderOption
						{
							Name = (string)o.Attribute("Name"),
							Type = (string)o.Attribute("Type"),
							Value = (string)o.Attribute("Value"),
							Parameter = (string)o.Attribute("Parameter"),
							Multiplier = (string)o.Attribute("Multiplier"),
							SearchSw = (bool?)o.Attribute("SearchSw") ?? false,
							IsBump = (bool?)o.Attribute("IsBump") ?? false,
						}).ToList(),
					}).ToList(),
				}).ToList(),
				Materials = root.Elements("Materials").Elements("Material").ToDictionary(m => (string)m.Attribute("Name"), m => new XmlMaterial
				{
					Shader = (string)m.Attribute("Shader"),
					Properties = m.Elements("Property").ToDictionary(p => (string)p.Attribute("Name"),
						p => new XmlParameter((string)p.Attribute("Name"), (string)p.Attribute("Type"), (string)p.Attribute("Value") ?? "")),
				}),
			};
		}
	}
}
