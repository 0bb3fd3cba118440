using System;
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Images
{
	/// <summary>
	/// Image handles created for the background and environment, kept so they are deleted with the
	/// scene.
	/// </summary>
	public class RPRLoadedImages
	{
		private readonly List<IntPtr> _images = new List<IntPtr>();

		public void Add(IntPtr image)
		{
			lock (_images)
			{
				_images.Add(image);
			}
		}

		/// <summary>
		/// Deletes one image and forgets it.
		/// </summary>
		public void DestroyRemove(IntPtr image)
		{
			lock (_images)
			{
				_images.Remove(image);
			}

			Rpr.ObjectDelete(ref image);
		}

		public void DestroyAll()
		{
			lock (_images)
			{
				for (var i = 0; i < _images.Count; i++)
				{
					var image = _images[i];
					Rpr.ObjectDelete(ref image);
				}

				_images.Clear();
			}
		}
	}
}
