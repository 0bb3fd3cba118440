/*
 * Stand-in for the native scene exporter (outside code, not shipped here). It exports no scene: it
 * writes the file at the given path with one line per custom parameter, name=value, and returns 0,
 * or non-zero when the file can't be written.
 */
#include <stdio.h>

int rprsExport(
	const char* rprsFileName,
	void* context,
	void* scene,
	int extraCustomParam_int_number,
	const char** extraCustomParam_int_names,
	const int* extraCustomParam_int_values,
	int extraCustomParam_float_number,
	const char** extraCustomParam_float_names,
	const float* extraCustomParam_float_values)
{
	FILE* file;
	int i;

	if (rprsFileName == NULL || (file = fopen(rprsFileName, "w")) == NULL)
	{
		return 1;
	}

	for (i = 0; i < extraCustomParam_int_number; i++)
	{
		fprintf(file, "%s=%d\n", extraCustomParam_int_names[i], extraCustomParam_int_values[i]);
	}

	for (i = 0; i < extraCustomParam_float_number; i++)
	{
		fprintf(file, "%s=%g\n", extraCustomParam_float_names[i], extraCustomParam_float_values[i]);
	}

	return fclose(file) == 0 ? 0 : 1;
}
