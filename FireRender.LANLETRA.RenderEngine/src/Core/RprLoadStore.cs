/*
 * Binds the scene export function of RprLoadStore64.dll. Export forwards integer custom parameters
 * and always passes zero float parameters with null arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public static class RprLoadStore
	{
		[DllImport(DllName)]
		private static extern int rprsExport(
			string rprsFileName,
			IntPtr context,
			IntPtr scene,
			int extraCustomParam_int_number,
			string[] extraCustomParam_int_names,
			IntPtr extraCustomParam_int_values,
			int extraCustomParam_float_number,
			string[] extraCustomParam_float_names,
			IntPtr extraCustomParam_float_values
		);

		/// <summary>
		/// extraCustomParam_int_values must point to unmanaged memory holding
		/// extraCustomParam_int_number ints, in the same order as the names. The caller allocates
		/// and frees that memory, and the native result code is returned unchanged.
		/// </summary>
		public static int Export(
			string filename,
			IntPtr context,
			IntPtr scene,
			int extraCustomParam_int_number,
			string[] extraCustomParam_int_names,
			IntPtr extraCustomParam_int_values
		)
		{
			return rprsExport(filename, context, scene, extraCustomParam_int_number, extraCustomParam_int_names, extraCustomParam_int_values, 0, null, IntPtr.Zero);
		}

		private const string DllName = "RprLoadStore64.dll";

		public const int RPRLOADSTORE_PARAMETER_TYPE_UNDEF = 0;
		public const int RPRLOADSTORE_PARAMETER_TYPE_INT = 1;
		public const int RPRLOADSTORE_PARAMETER_TYPE_FLOAT = 2;
	}
}
