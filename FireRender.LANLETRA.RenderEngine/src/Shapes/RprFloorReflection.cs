using System;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Shapes
{
	/// <summary>
	/// Floor plane that only reflects: its material blends a transparent base toward a reflection
	/// by the reflection intensity. It casts no shadow.
	/// </summary>
	public class RprFloorReflection : RprShape
	{
		private IntPtr _reflection = IntPtr.Zero;
		private IntPtr _blend = IntPtr.Zero;

		public RprFloorReflection(RprContext context, RprImages images, RprMaterialSystem materialSystem, MeshData data,
		                          FloorData floorData, RprSettings settings)
			: base(context, images, materialSystem, data)
		{
			var matNoReflection = IntPtr.Zero;
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.TRANSPARENT, out matNoReflection);
			Rpr.MaterialNodeSetInputF(matNoReflection, "color", 1, 1, 1, 1);

			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.REFLECTION, out _reflection);
			Rpr.MaterialNodeSetInputF(_reflection, "color", 1, 1, 1, 1);

			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.BLEND, out _blend);
			Rpr.MaterialNodeSetInputN(_blend, "color0", matNoReflection);
			Rpr.MaterialNodeSetInputN(_blend, "color1", _reflection);

			Rpr.ShapeSetShadow(Ptr, false);
			Rpr.ShapeSetMaterial(Ptr, _blend);

			Shaders.Add(matNoReflection);
			Shaders.Add(_reflection);
			Shaders.Add(_blend);

			Update(settings.Floor);
		}

		/// <summary>
		/// Rewrites the blend weight and the roughness; at zero intensity the plane is detached from
		/// the scene.
		/// </summary>
		public void Update(RprFloorSettings settings)
		{
			var intensity = settings.ReflectionIntensity;
			var roughness = settings.Roughness;
			Rpr.MaterialNodeSetInputF(_reflection, "roughness", roughness, roughness, roughness, 1);
			Rpr.MaterialNodeSetInputF(_blend, "weight", intensity, intensity, intensity, 1);
			SetVisible(intensity > 0);
		}
	}
}
