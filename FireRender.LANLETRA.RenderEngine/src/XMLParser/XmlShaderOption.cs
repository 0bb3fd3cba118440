namespace FireRender.LANLETRA.RenderEngine.XMLParser
{
	/// <summary>
	/// One input of a material node: its literal Value, or the material property named by
	/// Parameter, optionally scaled by the property named by Multiplier.
	/// </summary>
	public class XmlShaderOption
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public string Value { get; set; }
		public string Parameter { get; set; }
		public string Multiplier { get; set; }
		public bool SearchSw { get; set; }
		public bool IsBump { get; set; }
	}
}
