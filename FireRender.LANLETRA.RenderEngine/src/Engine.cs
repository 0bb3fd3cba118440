using System;
using System.Collections.Generic;
using System.IO;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.LANLETRA.RenderEngine.XMLParser;
using FireRender.Types.Data;
using FireRender.Types.Utils;

namespace FireRender.LANLETRA.RenderEngine
{
	/// <summary>
	/// State shared by the render systems through Singleton&lt;Engine&gt;: the scene's material nodes
	/// and loaded images, the material library with its template and the caller's model.
	/// </summary>
	public class Engine
	{
		private const string TemplateFileName = "MaterialTemplate.xml";

		/// <summary>
		/// Material node handles of the scene, deleted with it.
		/// </summary>
		public IList<IntPtr> Shaders { get; } = new List<IntPtr>();

		public RPRLoadedImages Images { get; } = new RPRLoadedImages();

		/// <summary>
		/// The loaded template, or null when the library holds none; materials are then built from
		/// their data.
		/// </summary>
		public XmlInfo XmlData { get; private set; }

		public ModelData Model { get; set; }

		public string RPRMaterialLibraryPath => Path.Combine(IoUtils.GetExecutingDirectory(), "MaterialLibrary");

		public string RPRMaterialLibraryMaterialsPath => Path.Combine(RPRMaterialLibraryPath, "Materials");

		public void InitXmlTemplate()
		{
			var path = Path.Combine(RPRMaterialLibraryPath, TemplateFileName);
			XmlData = File.Exists(path) ? XmlInfo.Load(path) : null;
		}

		public void DeleteScene()
		{
			for (var i = 0; i < Shaders.Count; i++)
			{
				var shader = Shaders[i];
				Rpr.ObjectDelete(ref shader);
			}

			Shaders.Clear();
			Images.DestroyAll();
		}
	}
}
