/*
 * Builds a shadow-catcher plane whose material blends a transparent white node with a black
 * diffuse node. The blend weight comes from a small arithmetic node graph over the INVEC lookup
 * and the floor normal. That weight is scaled by half the floor shadow intensity, so the plane
 * darkens only where the dot product with the normal is negative. The final multiply node is kept
 * in _shadowAlpha, so Update can change the intensity without rebuilding the graph. Update also
 * detaches the plane when the intensity is zero.
 */
using System;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Shapes
{
	public class RprFloorShadow : RprShape
	{
		/// <summary>
		/// Scales the settings' ShadowIntensity; for example 0.8 becomes a blend weight of 0.4.
		/// </summary>
		private const float IntensityMultiplier = 0.5f;

		private IntPtr _shadowAlpha = IntPtr.Zero;

		public RprFloorShadow(RprContext context, RprImages images, RprMaterialSystem materialSystem, MeshData data,
		                      FloorData floorData, RprSettings settings)
			: base(context, images, materialSystem, data)
		{
			var intensity = settings.Floor.ShadowIntensity * IntensityMultiplier;

			var normal = floorData.Normal.Normalized;

			var matShadow = IntPtr.Zero;
			// Black diffuse; this is what shows at full blend weight.
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.DIFFUSE, out matShadow);
			Rpr.MaterialNodeSetInputF(matShadow, "color", 0, 0, 0, 1);

			var matNoShadow = IntPtr.Zero;
			// color0 of the blend, used where the weight is 0, which leaves the floor see-through.
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.TRANSPARENT, out matNoShadow);
			Rpr.MaterialNodeSetInputF(matNoShadow, "color", 1, 1, 1, 1);

			var matFakeShadow = IntPtr.Zero;
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.BLEND, out matFakeShadow);

			var wi = IntPtr.Zero;
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.INPUT_LOOKUP, out wi);
			Rpr.MaterialNodeSetInputU(wi, "value", MaterialNodeLookup.INVEC);

			var nmwi = IntPtr.Zero;
			// Computes dot(INVEC, -normal).
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.ARITHMETIC, out nmwi);
			Rpr.MaterialNodeSetInputU(nmwi, "op", MaterialNodeOp.DOT3);
			Rpr.MaterialNodeSetInputN(nmwi, "color0", wi);
			Rpr.MaterialNodeSetInputF(nmwi, "color1", -normal.X, -normal.Y, -normal.Z, 0);

			var nmwi1_ = IntPtr.Zero;
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.ARITHMETIC, out nmwi1_);
			Rpr.MaterialNodeSetInputU(nmwi1_, "op", MaterialNodeOp.MUL);
			Rpr.MaterialNodeSetInputN(nmwi1_, "color0", nmwi);
			Rpr.MaterialNodeSetInputF(nmwi1_, "color1", -1, -1, -1, -1);

			var flnmwi1_ = IntPtr.Zero;
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.ARITHMETIC, out flnmwi1_);
			// Together with the multiplies around it, this turns the dot product into a 0/1
			// switch. Take x = dot(INVEC, normal): floor(x) is -1 for x in [-1, 0) and 0 for x in
			// [0, 1), and negating gives 1 or 0. Example: x = -0.3 floors to -1 and becomes 1, so
			// the weight is the full intensity; x = 0.4 gives 0 and the plane stays transparent.
			Rpr.MaterialNodeSetInputU(flnmwi1_, "op", MaterialNodeOp.FLOOR);
			Rpr.MaterialNodeSetInputN(flnmwi1_, "color0", nmwi1_);

			var flnmwi1_mnmwi1 = IntPtr.Zero;
			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.ARITHMETIC, out flnmwi1_mnmwi1);
			Rpr.MaterialNodeSetInputU(flnmwi1_mnmwi1, "op", MaterialNodeOp.MUL);
			Rpr.MaterialNodeSetInputN(flnmwi1_mnmwi1, "color0", flnmwi1_);
			Rpr.MaterialNodeSetInputF(flnmwi1_mnmwi1, "color1", -1, -1, -1, -1);

			Rpr.MaterialSystemCreateNode(materialSystem.Ptr, MaterialNodeType.ARITHMETIC, out _shadowAlpha);
			Rpr.MaterialNodeSetInputU(_shadowAlpha, "op", MaterialNodeOp.MUL);
			Rpr.MaterialNodeSetInputN(_shadowAlpha, "color0", flnmwi1_mnmwi1);
			// Scales the 0/1 switch by the intensity to give the blend weight.
			Rpr.MaterialNodeSetInputF(_shadowAlpha, "color1", intensity, intensity, intensity, intensity);

			Rpr.MaterialNodeSetInputN(matFakeShadow, "color0", matNoShadow);
			Rpr.MaterialNodeSetInputN(matFakeShadow, "color1", matShadow);
			Rpr.MaterialNodeSetInputN(matFakeShadow, "weight", _shadowAlpha);

			// The plane catches shadows but casts none, and is hidden from specular rays, so it
			// does not appear in reflections.
			Rpr.ShapeSetShadowCatcher(Ptr, true);
			Rpr.ShapeSetShadow(Ptr, false);
			Rpr.ShapeSetVisibilityInSpecular(Ptr, false);
			Rpr.ShapeSetMaterial(Ptr, matFakeShadow);

			// Every node handle goes into the engine-wide Shaders list.
			Shaders.Add(matShadow);
			Shaders.Add(matNoShadow);
			Shaders.Add(matFakeShadow);
			Shaders.Add(wi);
			Shaders.Add(nmwi);
			Shaders.Add(nmwi1_);
			Shaders.Add(flnmwi1_);
			Shaders.Add(flnmwi1_mnmwi1);
			Shaders.Add(_shadowAlpha);
		}

		public void Update(RprFloorSettings settings)
		{
			var intensity = settings.ShadowIntensity * IntensityMultiplier;
			// Only the multiplier is changed, so the graph built in the constructor stays in
			// place.
			Rpr.MaterialNodeSetInputF(_shadowAlpha, "color1", intensity, intensity, intensity, 1);
			// Zero intensity detaches the shape from the scene; a later positive value reattaches
			// it.
			SetVisible(intensity > 0);
		}
	}
}
