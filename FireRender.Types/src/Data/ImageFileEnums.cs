/*
 * Output image file options: an HDR flag and the file format.
 */
using System;

namespace FireRender.Types.Data
{
    [Flags]
    public enum ImageFileFlags
    {
        None = 0,
        HDR = 1
    }

    public enum ImageFileWriter
    {
        PNG,
        BMP,
        Jpeg,
        TIFF
    }
}
