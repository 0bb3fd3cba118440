namespace FireRender.LANLETRA.RenderEngine.XMLParser
{
	/// <summary>
	/// A named material property with its option type and value.
	/// </summary>
	public class XmlParameter
	{
		public string Name { get; }
		public string Type { get; }
		public string Value { get; }

		public XmlParameter(string name, string type, string value)
		{
			Name = name;
			Type = type;
			Value = value;
		}
	}
}
