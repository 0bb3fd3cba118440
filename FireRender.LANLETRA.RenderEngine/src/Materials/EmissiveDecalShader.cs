/*
 * Drives two material nodes, a color operand and a blend weight, from an emissive strength and a
 * multiplier. It remembers the last emissive value, so the multiplier alone can be reapplied
 * later.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Maths;
using System;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class EmissiveDecalShader
    {
        public float Emissive { get; private set; }
        private readonly IntPtr _color;
        private readonly IntPtr _blend;

        public EmissiveDecalShader(IntPtr color, IntPtr blend, float emissive)
        {
            _color = color;
            _blend = blend;
            Emissive = emissive;
        }

        public void Update(float emissive, float multiplier)
        {
            // Only the blend weight uses brightness clamped to 0..1. Color1 receives the raw
            // product, so a brightness of 3 still triples the color.
            var brightness = emissive * multiplier;
            var blendWeight = Maths.Lerp(0.0f, 0.5f, Maths.Clamp(brightness, 0.0f, 1.0f));

            Rpr.MaterialNodeSetInputF(_color, "color1", brightness, brightness, brightness, 1.0f);
            Rpr.MaterialNodeSetInputF(_blend, "weight", blendWeight, 0.0f, 0.0f, 0.0f);
            // The multiplier is not stored, so every call to Update(multiplier) must pass it
            // again.
            Emissive = emissive;
        }

        public void Update(float multiplier)
        {
            Update(Emissive, multiplier);
        }
    }
}
