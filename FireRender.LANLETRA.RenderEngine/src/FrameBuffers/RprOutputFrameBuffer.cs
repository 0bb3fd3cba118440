/*
 * Builds a fixed graph of composite nodes that turns the color, background, opacity and shadow
 * catcher AOVs into the final image. Each AOV is wrapped, normalized, and then color and
 * background are blended with opacity as the weight. That result is blended toward a constant
 * shadow color, weighted by the normalized shadow catcher times an adjustable intensity. Update
 * must point the wrappers at the current AOV buffers before Compute runs, and Resolve calls
 * Compute before its own resolve.
 */
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Composites;
using FireRender.LANLETRA.RenderEngine.Core;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    /// <summary>
    /// Special composite frame buffer that handles the output.
    /// </summary>
    public class RprOutputFrameBuffer : RprCompositeFrameBuffer
    {
        /// <summary>
        /// These four wrappers are the only nodes that read frame buffers, and they are empty until
        /// Update is called.
        /// </summary>
        private RprFrameBufferComposite Color;
        private RprFrameBufferComposite Background;
        private RprFrameBufferComposite Opacity;
        private RprFrameBufferComposite ShadowCatcher;

        private RprNormalizeComposite ColorNormalized;
        private RprNormalizeComposite BackgroundNormalized;
        private RprNormalizeComposite OpacityNormalized;
        private RprNormalizeComposite ShadowCatcherNormalized;

        private RprConstantComposite One;
        
        private RprConstantComposite ShadowColor;
        private RprConstantComposite ShadowIntensity;

        private RprArithmeticComposite ShadowMultiply;
        private RprLerpValueComposite LerpColor;
        private RprLerpValueComposite LerpShadow;
        
        public RprOutputFrameBuffer(RprContext context)
            : base(context, true, true)
        {
            Color = new  RprFrameBufferComposite(context);
            Background = new RprFrameBufferComposite(context);
            Opacity = new RprFrameBufferComposite(context);
            ShadowCatcher = new RprFrameBufferComposite(context);
            
            ColorNormalized = new RprNormalizeComposite(context);
            ColorNormalized.SetColor(Color);
            
            BackgroundNormalized = new RprNormalizeComposite(context);
            BackgroundNormalized.SetColor(Background);
            
            OpacityNormalized = new RprNormalizeComposite(context);
            OpacityNormalized.SetColor(Opacity);
           
            // A constant with only its first channel set to 1, used as the shadow catcher input of
            // the shadow catcher normalization.
            One = new RprConstantComposite(context, 1, 0, 0 ,0);
            ShadowCatcherNormalized = new RprNormalizeComposite(context);
            ShadowCatcherNormalized.SetColor(ShadowCatcher);
            ShadowCatcherNormalized.SetShadowCatcher(One);
            
            ShadowColor = new RprConstantComposite(context);
            // Shadows blend toward black with alpha 1.
            ShadowColor.SetValue(0, 0, 0, 1);
            
            ShadowIntensity = new RprConstantComposite(context);
            ShadowIntensity.SetValue(1, 1, 1, 1);

            // The shadow weight is the normalized catcher scaled by intensity; for example, a
            // catcher value of 0.8 at intensity 0.5 gives a weight of 0.4.
            ShadowMultiply = new RprArithmeticComposite(context, CompositeOp.MUL);
            ShadowMultiply.SetColor0(ShadowCatcherNormalized);
            ShadowMultiply.SetColor1(ShadowIntensity);
            
            LerpColor = new RprLerpValueComposite(context);
            LerpColor.SetColor0(BackgroundNormalized);
            LerpColor.SetColor1(ColorNormalized);
            LerpColor.SetWeight(OpacityNormalized);
            
            // This is the root node, and Compute evaluates only this node.
            LerpShadow = new RprLerpValueComposite(context);
            LerpShadow.SetColor0(LerpColor);
            LerpShadow.SetColor1(ShadowColor);
            LerpShadow.SetWeight(ShadowMultiply);
        }

        public override void Dispose()
        {
            Color.Dispose();
            Background.Dispose();
            Opacity.Dispose();
            ShadowCatcher.Dispose();

            ColorNormalized.Dispose();
            BackgroundNormalized.Dispose();
            OpacityNormalized.Dispose();
            ShadowCatcherNormalized.Dispose();
            
            One.Dispose();
            ShadowColor.Dispose();
            ShadowIntensity.Dispose();

            ShadowMultiply.Dispose();
            LerpColor.Dispose();
            LerpShadow.Dispose();
            
            base.Dispose();
        }

        /// <summary>
        /// Only the RGB channels take the intensity; alpha stays at 1.
        /// </summary>
        public void SetShadowIntensity(float intensity)
        {
            ShadowIntensity.SetValue(intensity, intensity, intensity, 1);
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException unless all four AOVs are registered.
        /// The manager calls this after resizing, rescaling and applying settings.
        /// </summary>
        public override void Update(Dictionary<Aov, RprAovFrameBuffer> aovs)
        {
            Color.SetFrameBuffer(aovs[Aov.COLOR]);
            Background.SetFrameBuffer(aovs[Aov.BACKGROUND]);
            Opacity.SetFrameBuffer(aovs[Aov.OPACITY]);
            ShadowCatcher.SetFrameBuffer(aovs[Aov.SHADOW_CATCHER]);
        }

        /// <summary>
        /// Writes the graph result into this buffer, which is then resolved by the base Resolve.
        /// </summary>
        public override void Compute() { LerpShadow.Compute(this); }
    }
}
