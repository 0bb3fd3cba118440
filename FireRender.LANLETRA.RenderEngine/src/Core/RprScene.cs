/*
 * Wraps a native scene created in a context. It attaches and detaches shapes and lights and sets
 * the scene camera, silently skipping null objects and objects without a native handle.
 */
using FireRender.LANLETRA.RenderEngine.Cameras;
using FireRender.LANLETRA.RenderEngine.Lights;
using FireRender.LANLETRA.RenderEngine.Shapes;

using System;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public class RprScene : RprObject
	{
		public RprScene(RprContext context)
		{
			Rpr.ContextCreateScene(context.Ptr, out _ptr);
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public void AttachShape(RprShape shape)
		{
			if (shape == null || shape.Ptr == IntPtr.Zero)
			{
				return;
			}
			
			Rpr.SceneAttachShape(Ptr, shape.Ptr);
		}

		public void DetachShape(RprShape shape)
		{
			if (shape == null || shape.Ptr == IntPtr.Zero)
			{
				return;
			}

			Rpr.SceneDetachShape(Ptr, shape.Ptr);
		}

		public void AttachLight(RprLight light)
		{
			if (light == null || light.Ptr == IntPtr.Zero)
			{
				return;
			}

			Rpr.SceneAttachLight(Ptr, light.Ptr);
		}

		public void DetachLight(RprLight light)
		{
			if (light == null || light.Ptr == IntPtr.Zero)
			{
				return;
			}

			Rpr.SceneDetachLight(Ptr, light.Ptr);
		}

		public void SetCamera(RprCamera camera)
		{
			// The handle of the last camera set is kept, so setting the same camera again makes no
			// native call. Unlike shapes and lights, camera must not be null here.
			if (_activeCameraPtr == camera.Ptr)
			{
				return;
			}

			Rpr.SceneSetCamera(Ptr, camera.Ptr);
			_activeCameraPtr = camera.Ptr;
		}

		private IntPtr _activeCameraPtr = IntPtr.Zero;
	}
}
