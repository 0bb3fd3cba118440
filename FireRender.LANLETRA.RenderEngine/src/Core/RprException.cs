/*
 * Wraps a native renderer status code in an exception. The constructor stores the status and works
 * out, only once, whether the error is critical and a readable name for it. Status codes that are
 * not listed count as critical and are named "Unknown error".
 */
using System;
using Rpr = FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public class RprException : Exception
	{
		/// <summary>
		/// The status that made the native call fail. RprDevices throws this exception with the
		/// status of a failed context creation.
		/// </summary>
		public Rpr.Status Status { get; }

		//used to mark if message about error is critical or not (if critical it means need to show modal dialog)
		public bool IsCritical { get; }

		/// <summary>
		/// Set once in the constructor from Status; it does not change after that.
		/// </summary>
		public string ErrorName { get; }

		public RprException( Rpr.Status status, string message )
			: base( message )
		{
			Status = status;

			// Both values depend only on Status, so Status must be set before these calls.
			IsCritical = IsStatusCritical();
			ErrorName = GetErrorName();
		}

        /// <summary>
        /// Returns true if error should be considered as critical and render stop should be called
        /// </summary>
        private bool IsStatusCritical()
        {
            // Listed errors that concern one object, parameter, image or feature are treated as
            // non-critical. Memory, context, API version and internal errors are treated as
            // critical.
            switch (Status)
            {
                //non-critical
                case Rpr.Status.ERROR_COMPUTE_API_NOT_SUPPORTED:
                case Rpr.Status.ERROR_INVALID_LIGHTPATH_EXPR:
                case Rpr.Status.ERROR_INVALID_IMAGE:
                case Rpr.Status.ERROR_INVALID_AA_METHOD:
                case Rpr.Status.ERROR_UNSUPPORTED_IMAGE_FORMAT:
                case Rpr.Status.ERROR_INVALID_GL_TEXTURE:
                case Rpr.Status.ERROR_INVALID_CL_IMAGE:
                case Rpr.Status.ERROR_INVALID_OBJECT:
                case Rpr.Status.ERROR_INVALID_PARAMETER:
                case Rpr.Status.ERROR_INVALID_TAG:
                case Rpr.Status.ERROR_INVALID_LIGHT:
                case Rpr.Status.ERROR_UNIMPLEMENTED:
                case Rpr.Status.ERROR_IO_ERROR:
                case Rpr.Status.ERROR_UNSUPPORTED_SHADER_PARAMETER_TYPE:
                case Rpr.Status.ERROR_MATERIAL_STACK_OVERFLOW:
                    return false;

                //critical
                case Rpr.Status.ERROR_OUT_OF_SYSTEM_MEMORY:
                case Rpr.Status.ERROR_OUT_OF_VIDEO_MEMORY:
                case Rpr.Status.ERROR_INVALID_CONTEXT:
                case Rpr.Status.ERROR_INVALID_API_VERSION:
                case Rpr.Status.ERROR_INTERNAL_ERROR:
                    return true;

                //unknown errors are considered critical
                default:
                    // Statuses that are not listed fall here, including ERROR_UNSUPPORTED and
                    // SUCCESS, so an exception built with either of them counts as critical.
                    return true;
            }
        }

		/// <summary>
		/// Gets the name corresponding to the Radeon ProRender status
		/// </summary>
		/// <returns>The string name corresponding to the status</returns>
		private string GetErrorName()
		{
			// Each status that IsStatusCritical lists by name has its own text here. Every other
			// status, such as ERROR_UNSUPPORTED, falls to the default.
			switch ( Status )
			{
				case Rpr.Status.ERROR_COMPUTE_API_NOT_SUPPORTED:
					return "Compute API not supported";
				case Rpr.Status.ERROR_OUT_OF_SYSTEM_MEMORY:
					return "Out of system memory";
				case Rpr.Status.ERROR_OUT_OF_VIDEO_MEMORY:
					return "Out of video memory";
				case Rpr.Status.ERROR_INVALID_LIGHTPATH_EXPR:
					return "Invalid light path expression";
				case Rpr.Status.ERROR_INVALID_IMAGE:
					return "Invalid image";
				case Rpr.Status.ERROR_INVALID_AA_METHOD:
					return "Invalid AA method";
				case Rpr.Status.ERROR_UNSUPPORTED_IMAGE_FORMAT:
					return "Unsupported image format";
				case Rpr.Status.ERROR_INVALID_GL_TEXTURE:
					return "Invalid GL texture";
				case Rpr.Status.ERROR_INVALID_CL_IMAGE:
					return "Invalid CL image";
				case Rpr.Status.ERROR_INVALID_OBJECT:
					return "Invalid object";
				case Rpr.Status.ERROR_INVALID_PARAMETER:
					return "Invalid parameter";
				case Rpr.Status.ERROR_INVALID_TAG:
					return "Invalid tag";
				case Rpr.Status.ERROR_INVALID_LIGHT:
					return "Invalid light";
				case Rpr.Status.ERROR_INVALID_CONTEXT:
					return "Invalid context";
				case Rpr.Status.ERROR_UNIMPLEMENTED:
					return "Unimplemented";
				case Rpr.Status.ERROR_INVALID_API_VERSION:
					return "Invalid API version";
				case Rpr.Status.ERROR_INTERNAL_ERROR:
					return "Internal error";
				case Rpr.Status.ERROR_IO_ERROR:
					return "IO error";
				case Rpr.Status.ERROR_UNSUPPORTED_SHADER_PARAMETER_TYPE:
					return "Unsupported shader parameter type";
				case Rpr.Status.ERROR_MATERIAL_STACK_OVERFLOW:
					return "Material stack overflow";
				default:
					return "Unknown error";
			}
		}
	}	
}
