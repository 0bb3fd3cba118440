/*
 * A composite node that interpolates between two input composites. The weight is supplied by a
 * third composite rather than a plain number, and each setter binds one named input of the native
 * node.
 */
using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Composites
{
	public class RprLerpValueComposite : RprComposite
	{
		public RprLerpValueComposite(RprContext context)
			: base(context, Rpr.CompositeType.LERP_VALUE)
		{
		}

		public void SetColor0(RprComposite composite)
		{
			Rpr.CompositeSetInputC(Ptr, "lerp.color0", composite.Ptr);
		}

		public void SetColor1(RprComposite composite)
		{
			Rpr.CompositeSetInputC(Ptr, "lerp.color1", composite.Ptr);
		}

		public void SetWeight(RprComposite composite)
		{
			Rpr.CompositeSetInputC(Ptr, "lerp.weight", composite.Ptr);
		}
	}
}
