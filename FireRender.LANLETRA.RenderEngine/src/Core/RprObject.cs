using System;
using Rpr = FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	/// <summary>
	/// RprObject is the base class that represents RadeonProRender handler for anything you can create using the SDK
	/// Each derived type uses calls on a Renderer or those derived off it to create a Pointer and populate the handler.
	/// </summary>
	public class RprObject : IDisposable
	{
		/// <summary>
		/// This property is the actual handle to the RadeonProRender object. Much of the SDK effectively copies the reference we hold.
		/// This shouldn't need to be added to auto-IDisposable-cleanup
		/// </summary>
		public virtual IntPtr Ptr
		{
			get
			{
				return _ptr;
			}
		}

		/// <summary>
		/// This API needs to call Rpr.ObjectDelete on any contained object that's allocated so that it isn't leaked
		/// This uses C# using to encapsulate try/finally to call Rpr.ObjectDelete so this should almost never be called directly
		/// </summary>
		public virtual void Dispose()
		{
			// ObjectDelete takes the field by ref so it can reset the handle; a second Dispose
			// then finds no live handle.
			Rpr.ObjectDelete( ref _ptr );
		}

		/// <summary>
		/// This is the member variable which is the base location of the Ptr property
		/// </summary>
		protected IntPtr _ptr = IntPtr.Zero;
	}

}
