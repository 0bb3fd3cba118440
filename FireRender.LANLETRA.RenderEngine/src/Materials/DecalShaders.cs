/*
 * Builds a fixed graph of material nodes for a decal, once per instance, and keeps each node
 * handle in a public field so other code can set further inputs later. Projected UVs pass through
 * a multiply node and then an add node, and the result feeds the color, mask and bump textures.
 * The color texture's alpha drives a masked color, which feeds an emissive path. Diffuse is
 * blended with the emissive node, and with a microfacet reflection weighted by Fresnel. Several
 * operands are left unset here. Every created node is appended to the caller's list, and
 * Reinitialize builds a complete second set.
 */
using System;
using FireRender.LANLETRA.RenderEngine.Core;
using System.Collections.Generic;
using FireRender.Types.Data;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    /// <summary>
    /// Each IntPtr field is zero until Initialize runs, and is overwritten on every Reinitialize.
    /// </summary>
    public class DecalShaders
    {
        public DecalData Data;
        public DecalMapping Mapping;
        public IntPtr Input;
        public IntPtr ColorTexture;
        public IntPtr MaskTexture;
        public IntPtr BumpTexture;
        public IntPtr UvProject;
        public IntPtr UvScale;
        public IntPtr UvOffset;
        public IntPtr Diffuse;
        public IntPtr Normal;
        public IntPtr Bump;
        public IntPtr ColorAlpha;
        public IntPtr MaskAlpha;
        public IntPtr MaskColor;
        public IntPtr InvertMask;
        public IntPtr InvertMaskAlpha;
        public IntPtr CombinedAlpha;
        public IntPtr MaskedColor;
        public IntPtr Opacity;
        public IntPtr EmissiveColor;
        public IntPtr Emissive;
        public IntPtr BlendEmissive;
        public IntPtr Reflection;
        public IntPtr Fresnel;
        public IntPtr BlendReflection;
        public IntPtr BlendFinal;

        /// <summary>
        /// Created with the instance, so Description is non-null even before Initialize.
        /// </summary>
        public DecalDescription Description = new DecalDescription();
		/// <summary>
		/// Stops a repeated Initialize call from creating and listing a duplicate graph.
		/// </summary>
		private bool _initialized = false;

        /// <summary>
        /// Nodes are created in dependency order, because each MaterialNodeSetInputN call needs the
        /// source node's handle to exist already. For example, UvProject must come before UvScale.
        /// Moving a block above the node it reads would link a zero handle.
        /// </summary>
        public void Initialize(IntPtr materialSystem, IList<IntPtr> shaders)
        {
            if (_initialized) { return; }

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.UV_PROJECT, out UvProject);
            Rpr.ObjectSetName(UvProject, "DecalUvProject");

            // UvScale multiplies the projected UV in color1 by a color0 that is not set here.
            // UvOffset then adds its own unset color0. For example, a UV of 0.5 with a scale of 2
            // and an offset of -0.5 gives 0.5*2-0.5 = 0.5.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out UvScale);
            Rpr.MaterialNodeSetInputU(UvScale, "op", Rpr.MaterialNodeOp.MUL);
            Rpr.MaterialNodeSetInputN(UvScale, "color1", UvProject);
            Rpr.ObjectSetName(UvScale, "DecalUvScale");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out UvOffset);
            Rpr.MaterialNodeSetInputU(UvOffset, "op", Rpr.MaterialNodeOp.ADD);
            Rpr.MaterialNodeSetInputN(UvOffset, "color1", UvScale);
            Rpr.ObjectSetName(UvOffset, "DecalUvOffset");

            // All three textures read the same UvOffset node, so color, mask and bump stay
            // aligned, and any change to the UV chain moves all of them together.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.IMAGE_TEXTURE, out ColorTexture);
            Rpr.MaterialNodeSetInputN(ColorTexture, "uv", UvOffset);
            Rpr.ObjectSetName(ColorTexture, "DecalColorTexture");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.IMAGE_TEXTURE, out MaskTexture);
            Rpr.MaterialNodeSetInputN(MaskTexture, "uv", UvOffset);
            Rpr.ObjectSetName(MaskTexture, "DecalMaskTexture");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.IMAGE_TEXTURE, out BumpTexture);
            Rpr.MaterialNodeSetInputN(BumpTexture, "uv", UvOffset);
            Rpr.ObjectSetName(BumpTexture, "DecalBumpTexture");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.DIFFUSE, out Diffuse);
            Rpr.MaterialNodeSetInputN(Diffuse, "color", ColorTexture);
            Rpr.ObjectSetName(Diffuse, "DecalDiffuse");

            // Normal and Bump both read BumpTexture. Neither one is connected to Diffuse or to any
            // other node in this method.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.NORMAL_MAP, out Normal);
            Rpr.MaterialNodeSetInputN(Normal, "color", BumpTexture);
            Rpr.ObjectSetName(Normal, "DecalNormal");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.BUMP_MAP, out Bump);
            Rpr.MaterialNodeSetInputN(Bump, "color", BumpTexture);
            Rpr.ObjectSetName(Bump, "DecalBump");

            // Reflection and Fresnel get no inputs here apart from their names.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.MICROFACET, out Reflection);
            Rpr.ObjectSetName(Reflection, "DecalReflection");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.FRESNEL_SCHLICK, out Fresnel);
            Rpr.ObjectSetName(Fresnel, "DecalFresnel");

            // SELECT_W takes the fourth channel of the color texture, which serves as its alpha.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out ColorAlpha);
            Rpr.MaterialNodeSetInputU(ColorAlpha, "op", Rpr.MaterialNodeOp.SELECT_W);
            Rpr.MaterialNodeSetInputN(ColorAlpha, "color0", ColorTexture);
            Rpr.ObjectSetName(ColorAlpha, "DecalColorAlpha");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out MaskAlpha);
            Rpr.MaterialNodeSetInputU(MaskAlpha, "op", Rpr.MaterialNodeOp.SELECT_W);
            Rpr.MaterialNodeSetInputN(MaskAlpha, "color0", MaskTexture);
            Rpr.ObjectSetName(MaskAlpha, "DecalMaskAlpha");

            // MaskColor reads only the X channel of the mask texture, while MaskAlpha reads its W
            // channel.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out MaskColor);
            Rpr.MaterialNodeSetInputU(MaskColor, "op", Rpr.MaterialNodeOp.SELECT_X);
            Rpr.MaterialNodeSetInputN(MaskColor, "color0", MaskTexture);
            Rpr.ObjectSetName(MaskColor, "DecalMaskColor");

            // Computes 1 minus the mask channel, so a mask of 0.25 becomes 0.75. The result feeds
            // no other node in this method.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out InvertMask);
            Rpr.MaterialNodeSetInputU(InvertMask, "op", Rpr.MaterialNodeOp.SUB);
            Rpr.MaterialNodeSetInputF(InvertMask, "color0", 1.0f, 1.0f, 1.0f, 1.0f);
            Rpr.MaterialNodeSetInputN(InvertMask, "color1", MaskColor);
            Rpr.ObjectSetName(InvertMask, "DecalInvertMask");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out InvertMaskAlpha);
            Rpr.MaterialNodeSetInputU(InvertMaskAlpha, "op", Rpr.MaterialNodeOp.SUB);
            Rpr.MaterialNodeSetInputF(InvertMaskAlpha, "color0", 1.0f, 1.0f, 1.0f, 1.0f);
            Rpr.MaterialNodeSetInputN(InvertMaskAlpha, "color1", MaskAlpha);
            Rpr.ObjectSetName(InvertMaskAlpha, "DecalInvertMaskAlpha");

            // CombinedAlpha multiplies the color alpha by a color1 that is not set here.
            // MaskedColor then scales the color texture by that product. For example, color (0.8,
            // 0.4, 0.2) with a combined alpha of 0.5 gives (0.4, 0.2, 0.1).
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out CombinedAlpha);
            Rpr.MaterialNodeSetInputU(CombinedAlpha, "op", Rpr.MaterialNodeOp.MUL);
            Rpr.MaterialNodeSetInputN(CombinedAlpha, "color0", ColorAlpha);
            Rpr.ObjectSetName(CombinedAlpha, "DecalCombinedAlpha");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out MaskedColor);
            Rpr.MaterialNodeSetInputU(MaskedColor, "op", Rpr.MaterialNodeOp.MUL);
            Rpr.MaterialNodeSetInputN(MaskedColor, "color0", ColorTexture);
            Rpr.MaterialNodeSetInputN(MaskedColor, "color1", CombinedAlpha);
            Rpr.ObjectSetName(MaskedColor, "DecalMaskedColor");

            // Opacity is a multiply node with both operands left unset.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out Opacity);
            Rpr.MaterialNodeSetInputU(Opacity, "op", Rpr.MaterialNodeOp.MUL);
            Rpr.ObjectSetName(Opacity, "DecalOpacity");

            // EmissiveColor multiplies the masked color by a color1 that is not set here, and
            // Emissive takes its color from that product.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.ARITHMETIC, out EmissiveColor);
            Rpr.MaterialNodeSetInputU(EmissiveColor, "op", Rpr.MaterialNodeOp.MUL);
            Rpr.MaterialNodeSetInputN(EmissiveColor, "color0", MaskedColor);
            Rpr.ObjectSetName(EmissiveColor, "DecalEmissiveColor");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.EMISSIVE, out Emissive);
            Rpr.MaterialNodeSetInputN(Emissive, "color", EmissiveColor);
            Rpr.ObjectSetName(Emissive, "DecalEmissive");

            // BlendEmissive mixes Diffuse with Emissive and has no weight set here.
            // BlendReflection uses Fresnel as its weight between Diffuse and Reflection.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.BLEND, out BlendEmissive);
            Rpr.MaterialNodeSetInputN(BlendEmissive, "color0", Diffuse);
            Rpr.MaterialNodeSetInputN(BlendEmissive, "color1", Emissive);
            Rpr.ObjectSetName(BlendEmissive, "DecalBlendEmissive");

            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.BLEND, out BlendReflection);
            Rpr.MaterialNodeSetInputN(BlendReflection, "color0", Diffuse);
            Rpr.MaterialNodeSetInputN(BlendReflection, "color1", Reflection);
            Rpr.MaterialNodeSetInputN(BlendReflection, "weight", Fresnel);
            Rpr.ObjectSetName(BlendReflection, "DecalBlendReflection");

            // BlendFinal is created with no inputs.
            Rpr.MaterialSystemCreateNode(materialSystem, Rpr.MaterialNodeType.BLEND, out BlendFinal);
            Rpr.ObjectSetName(BlendFinal, "DecalBlendFinal");

            // Appends all 24 handles in a fixed order that differs from the creation order. Code
            // that reads this list by position depends on this order.
            shaders.Add(ColorTexture);
            shaders.Add(MaskTexture);
            shaders.Add(BumpTexture);
            shaders.Add(UvProject);
            shaders.Add(UvScale);
            shaders.Add(UvOffset);
            shaders.Add(Diffuse);
            shaders.Add(Normal);
            shaders.Add(Bump);
            shaders.Add(ColorAlpha);
            shaders.Add(MaskAlpha);
            shaders.Add(MaskColor);
            shaders.Add(InvertMask);
            shaders.Add(InvertMaskAlpha);
            shaders.Add(CombinedAlpha);
            shaders.Add(MaskedColor);
            shaders.Add(Reflection);
            shaders.Add(Fresnel);
            shaders.Add(Opacity);
            shaders.Add(EmissiveColor);
            shaders.Add(Emissive);
            shaders.Add(BlendEmissive);
            shaders.Add(BlendReflection);
            shaders.Add(BlendFinal);

			// The flag is set only after every node has been created and listed. If any earlier
			// step throws, the next call starts over.
			_initialized = true;
        }

        /// <summary>
        /// Clearing the flag forces a complete new set of 24 nodes, which overwrites every handle
        /// field. The handles from the earlier set are not removed from the shaders list, so the
        /// list then holds both sets.
        /// </summary>
        public void Reinitialize(IntPtr materialSystem, IList<IntPtr> shaders)
        {
            _initialized = false;
            Initialize(materialSystem, shaders);
        }
    }
}
