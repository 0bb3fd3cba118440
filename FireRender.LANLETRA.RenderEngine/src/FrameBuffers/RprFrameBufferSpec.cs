using System;
using FireRender.Types.Common;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
	/// <summary>
	/// Specifies the dimension and aspect ratio of the render frame buffers.
	/// </summary>
	internal class RprFrameBufferSpec
	{
		/// <summary>
		/// Zero-sized buffers can crash native APIs, so calculated sizes are clamped to at least
		/// 100 pixels.
		/// </summary>
		private const uint MinimumWidth = 100;
		private const uint MinimumHeight = 100;

		/// <summary>
		/// Any negative ratio means "use the ratio of the requested resolution" rather than a fixed
		/// aspect.
		/// </summary>
		private const float MissingAspectRatio = -1.0f;

		private const uint DefaultWidth = MinimumWidth;
		private const uint DefaultHeight = MinimumHeight;
		private const float DefaultAspectRatio = MissingAspectRatio;

		// these are the raw requested values
		private uint _requestedWidth = MinimumWidth;
		private uint _requestedHeight = MinimumHeight;
		private float _requestedAspectRatio = MissingAspectRatio;

		// these are the calculated values after any constraints have been applied
		private uint _calculatedWidth = MinimumWidth;
		private uint _calculatedHeight = MinimumHeight;
		/// <summary>
		/// Stays consistent with the 100x100 defaults until the first calculation runs.
		/// </summary>
		private float _calculatedAspectRatio = 1.0f;

		/// <summary>
		/// The calculated frame width.
		/// </summary>
		// ReSharper disable once ConvertToAutoProperty
		public uint CalculatedWidth => _calculatedWidth;

		/// <summary>
		/// The calculated frame height.
		/// </summary>
		// ReSharper disable once ConvertToAutoProperty
		public uint CalculatedHeight => _calculatedHeight;

		/// <summary>
		/// The calculated aspect ratio.
		/// </summary>
		// ReSharper disable once ConvertToAutoProperty
		public float CalculatedAspectRatio => _calculatedAspectRatio;

		/// <summary>
		/// Constructor.
		/// </summary>
		public RprFrameBufferSpec()
		{
			// The default 100x100 equals the initial requested values, so this call returns false
			// and changes nothing.
			RequestResolutionChange(DefaultWidth, DefaultHeight);
			// -1 equals the initial requested ratio, so this is also a no-op, and the calculated
			// values stay at 100x100 with ratio 1.
			RequestAspectChange(DefaultAspectRatio);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="width">Requested width of the frame buffer (pixels).</param>
		/// <param name="height">Requested height of the frame buffer (pixels).</param>
		public RprFrameBufferSpec(uint width, uint height)
		{
			RequestResolutionChange(width, height);
			RequestAspectChange(DefaultAspectRatio);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name = "width">Frame buffer width in pixels.</param>
		/// <param name = "height">Frame buffer height in pixels.</param>
		/// <param name = "aspectRatio">Frame buffer aspect ratio.</param>
		public RprFrameBufferSpec(uint width, uint height, float aspectRatio)
		{
			RequestResolutionChange(width, height);
			RequestAspectChange(aspectRatio);
		}

		/// <summary>
		/// Analyzes the given requested aspect ratio for changes and applies new calculations.
		/// </summary>
		/// <param name = "requestedAspectRatio">The Requested aspect ratio (a negative ratio keeps the aspect ratio of the requested resolution).</param>
		/// <returns>Returns true if the calculated values have changed.</returns>
		public bool RequestAspectChange(float requestedAspectRatio)
		{
			// only do work if we actually need to...
			if (requestedAspectRatio == _requestedAspectRatio)
			{
				return false;
			}

			_requestedAspectRatio = requestedAspectRatio;

			if (_requestedAspectRatio < 0.0f)
			{
				// Clamped to the minimum as in RequestResolutionChange.
				_calculatedWidth = Math.Max(_requestedWidth, MinimumWidth);
				_calculatedHeight = Math.Max(_requestedHeight, MinimumHeight);

				_calculatedAspectRatio = (float)_calculatedWidth / _calculatedHeight;
			}
			else
			{
				CalculateWithAspectRatio();
			}

			return true;
		}

		/// <summary>
		/// Analyzes the given requseted width and height for changes and applies new calculations.
		/// </summary>
		/// <param name = "requestedWidth">The requested frame buffer width in pixels.</param>
		/// <param name = "requestedHeight">The requested frame buffer height in pixels.</param>
		/// <returns>Returns true if the calculated values have changed.</returns>
		public bool RequestResolutionChange(uint requestedWidth, uint requestedHeight)
		{
			// only perform calculations if we actually need to...
			if (requestedWidth == _requestedWidth && requestedHeight == _requestedHeight)
			{
				// Requests are compared against the raw requested values, not the calculated ones,
				// so a repeat of a clamped request also returns false.
				return false;
			}

			_requestedWidth = requestedWidth;
			_requestedHeight = requestedHeight;

			//some API's will crash if you pass in a width of 0, whether it is 0x199 or 199x0;
			//so we clamp the value to Max(minimum, requested);
			if (_requestedAspectRatio < 0)
			{
				_calculatedWidth = Math.Max(_requestedWidth, MinimumWidth);
				_calculatedHeight = Math.Max(_requestedHeight, MinimumHeight);

				// The values are clamped first, so the height is at least 100 and this division is
				// never by zero.
				_calculatedAspectRatio = (float)_calculatedWidth / _calculatedHeight;
			}
			else
			{
				// A ratio of exactly 0 also comes here, and the height then divides by zero.
				CalculateWithAspectRatio();
			}

			return true;
		}

		/// <summary>
		/// Output log entries with the internal settings.
		/// </summary>
		public void LogInternals()
		{
			Log.Debug($"RenderBufferSpec::LogInternals(): Rw[{_requestedWidth}], Rh[{_requestedHeight}], Ra[{_requestedAspectRatio}], Cw[{_calculatedWidth}], Ch[{_calculatedHeight}], Ca[{_calculatedAspectRatio}]", true);
		}

		/// <summary>
		/// Applies constraint calculations to the stored (raw) request values.
		/// This will always adhere to the aspect ratio, which can cause skew for the frame size.
		/// </summary>
		private void CalculateWithAspectRatio()
		{
			if (_requestedAspectRatio < 0.0f)
			{
				throw new ArgumentException("RenderBufferSpec::CalculateWithAspectRatio(): No aspect ratio set.");
			}

			// test the raw requested width
			_calculatedWidth = Math.Max(_requestedWidth, MinimumWidth);

			// the height is the calculated width over the aspect ratio
			_calculatedHeight = (uint)(_calculatedWidth / _requestedAspectRatio);

			// test the calcuated height against the minimum
			if (_calculatedHeight < MinimumHeight)
			{
				// the height is too small, so clamp it to the minimum
				_calculatedHeight = Math.Max(_calculatedHeight, MinimumHeight);

				// and then use the clamped height and the aspect ratio to refigure the width
				_calculatedWidth = (uint)(_calculatedHeight * _requestedAspectRatio);
			}

			// The ratio can differ slightly from the requested one because of truncation. For
			// example, width 100 at ratio 3 gives height 33, which is raised to 100, and width
			// becomes 300.
			_calculatedAspectRatio = (float)_calculatedWidth / _calculatedHeight;
		}
	}
}
