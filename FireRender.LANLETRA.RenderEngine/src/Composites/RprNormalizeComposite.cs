/*
 * A composite node with a color input and a shadow-catcher input, each bound to another composite
 * through its named native parameter.
 */
using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Composites
{
	public class RprNormalizeComposite : RprComposite
	{
		public RprNormalizeComposite(RprContext context)
			: base(context, Rpr.CompositeType.NORMALIZE)
		{
		}

		public void SetColor(RprComposite composite)
		{
			Rpr.CompositeSetInputC(Ptr, "normalize.color", composite.Ptr);
		}

		public void SetShadowCatcher(RprComposite shadowCatcher)
		{
			Rpr.CompositeSetInputC(Ptr, "normalize.shadowcatcher", shadowCatcher.Ptr);
		}
	}
}
