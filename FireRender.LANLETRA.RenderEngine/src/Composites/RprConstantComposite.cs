/*
 * A composite node that outputs a constant four-component value. The five-argument constructor
 * creates the node and sets that value in one step.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;

namespace FireRender.LANLETRA.RenderEngine.Composites
{
	public class RprConstantComposite : RprComposite
	{
		public RprConstantComposite(RprContext context)
			: base(context, Rpr.CompositeType.CONSTANT)
		{
		}

		public RprConstantComposite(RprContext context, float x, float y, float z, float w)
			: this(context)
		{
			SetValue(x, y, z, w);
		}

		public void SetValue(float x, float y, float z, float w)
		{
			Rpr.CompositeSetInput4f(Ptr, "constant.input", x, y, z, w);
		}
	}
}
