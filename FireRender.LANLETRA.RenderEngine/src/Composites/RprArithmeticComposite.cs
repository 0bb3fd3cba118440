/*
 * A composite node that combines two input composites with an arithmetic operator. The
 * one-argument constructor leaves the operator to a later SetOperator call. Each setter binds one
 * named input of the native node.
 */
using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Composites
{
	public class RprArithmeticComposite : RprComposite
	{
		public RprArithmeticComposite(RprContext context)
			: base(context, Rpr.CompositeType.ARITHMETIC)
		{
		}

		public RprArithmeticComposite(RprContext context, Rpr.CompositeOp op)
			: this(context)
		{
			SetOperator(op);
		}

		public void SetColor0(RprComposite composite)
		{
			Rpr.CompositeSetInputC(Ptr, "arithmetic.color0", composite.Ptr);
		}

		public void SetColor1(RprComposite composite)
		{
			Rpr.CompositeSetInputC(Ptr, "arithmetic.color1", composite.Ptr);
		}

		public void SetOperator(Rpr.CompositeOp op)
		{
			Rpr.CompositeSetInputOp(Ptr, "arithmetic.op", op);
		}
	}
}
