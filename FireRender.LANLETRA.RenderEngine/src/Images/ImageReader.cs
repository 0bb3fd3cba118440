/*
 * Loads images into RPR handles and rewrites their pixels in place. GetImage creates an image from
 * a file, optionally runs it through GetInvertedImage and then GetMirroredImage, and can store the
 * result in a per-instance cache. Both transforms follow the same path. They read the handle's
 * format, description and raw bytes into unmanaged memory, and move or scale pixels there with
 * SwapImagePixels or SetPixelBrightness. They then delete the old handle and replace it, through
 * the ref parameter, with a new image built from the edited buffer. PixelOperation chooses what
 * GetInvertedImage does, and ImageBrightness is used only under PO_SET_BRIGHTNESS.
 */
using System;
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;

using FireRender.Types.Common;
using System.Runtime.InteropServices;

namespace FireRender.LANLETRA.RenderEngine.Images
{
    /// <summary>
    /// RUProRender API image reader class
    /// </summary>
    public class ImageReader
    {
        /// <summary>
        /// Bytes per component for each component type. SwapImagePixels looks every type up here,
        /// so a type outside these three makes that lookup throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<Rpr.ComponentType, uint> componentSizes = new Dictionary<Rpr.ComponentType, uint>
        {
            { Rpr.ComponentType.UINT8, 1 },
            { Rpr.ComponentType.FLOAT16, 2 },
            { Rpr.ComponentType.FLOAT32, 4 },
        };

        /// <summary>
        /// Function type for image processing
        /// </summary>
        /// <value>The type of the pixel operation.</value>
        public TypeOfPixelOperation PixelOperation { get; set; }

        /// <summary>
        /// Shows image brightness (it is used for IBL)
        /// </summary>
        public float ImageBrightness { get; set; }
        /// <summary>
        /// Keyed by the file name with the inversion and mirroring it was loaded with. Entries are
        /// only added here, never removed.
        /// </summary>
        private Dictionary<string, IntPtr> imagesCache = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Initializes a new instance of the <see cref="T:FireRender.LANLETRA.RenderEngine.Images.ImageReader"/> class.
        /// </summary>
        public ImageReader()
        {
            // By default GetInvertedImage flips rows top to bottom, unless another operation is
            // set before the call.
            PixelOperation = TypeOfPixelOperation.PO_SWAP_BY_X;
        }


        /// <summary>
        /// Auxiliary function - swaps 2 pixels
        /// </summary>
        /// <param name="imgData">Image data</param>
        /// <param name="pos1">Position 1</param>
        /// <param name="pos2">Position 2</param>
        /// <param name="numComponents">Number components</param>
        /// <param name="componentType">Component type</param>
        private void SwapImagePixels(IntPtr imgData, int pos1, int pos2, uint numComponents, uint componentType)
        {
            // Positions arrive in component units (pixel index times component count) and become
            // byte offsets here. For example, pixel 5 of an RGBA FLOAT32 image is component 20,
            // which is byte 80.
            pos1 *= (int)componentSizes[(Rpr.ComponentType)componentType];
            pos2 *= (int)componentSizes[(Rpr.ComponentType)componentType];
            // Swaps one whole pixel byte by byte: component size times component count bytes, for
            // example 4 × 4 = 16 bytes for RGBA FLOAT32.
            for (int i = 0; i < componentSizes[(Rpr.ComponentType)componentType] * numComponents; i++)
            {
                byte temp = Marshal.ReadByte(imgData, pos1 + i);
                Marshal.WriteByte(imgData, pos1 + i, Marshal.ReadByte(imgData, pos2 + i));
                Marshal.WriteByte(imgData, pos2 + i, temp);
            }
        }

        /// <summary>
        /// Auxiliary function - set new pixel brightness
        /// </summary>
        /// <param name="imgData">Image data</param>
        /// <param name="pos">Position</param>
        /// <param name="numComponents">Number components</param>
        /// <param name="componentType">Component type</param>
        private void SetPixelBrightness(IntPtr imgData, int pos, uint numComponents, uint componentType)
        {
            // The square root of ImageBrightness is the per-component factor. For example,
            // ImageBrightness 4 gives 2, so a UINT8 value of 200 becomes 400 and is clamped to
            // 255.
            float brightness = (float)Math.Sqrt(ImageBrightness);
            for (int i = 0; i < numComponents; i++)
            {
                // Only UINT8 and FLOAT32 components are scaled; FLOAT16 and any other type fall to
                // default and stay unchanged.
                switch ((Rpr.ComponentType)componentType)
                {
                    case Rpr.ComponentType.UINT8:
                        // For UINT8 the component position is also the byte offset.
                        byte col = Marshal.ReadByte(imgData, pos + i);
                        col = (byte)(col * brightness > 255.0f ? 255.0f : col * brightness);
                        Marshal.WriteByte(imgData, pos + i, col);
                        break;

                    case Rpr.ComponentType.FLOAT32:
                        // For FLOAT32 the component index times 4 gives the byte offset. The
                        // float's bits are read as an Int32 and reinterpreted, and the scaled
                        // value is clamped to 1.0.
                        float col32 = BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(imgData, (pos + i) * 4)), 0);
                        col32 = col32 * brightness > 1.0f ? 1.0f : col32 * brightness;
                        Marshal.WriteInt32(imgData, (pos + i) * 4, BitConverter.ToInt32(BitConverter.GetBytes(col32), 0));
                        break;

                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Reads in image and performs all processings:
        /// 1. mirroring
        /// 3. get brightness
        /// </summary>
        /// <param name="context">RUR context</param>
        /// <param name="iblimg">Image RPR handle</param>
        public void GetInvertedImage(IntPtr context, ref IntPtr iblimg)
        {
            IntPtr ptrData = IntPtr.Zero;
            long sz;

            // Format and description are copied out through temporary unmanaged buffers sized to
            // their structs, which are freed right after marshalling.
            IntPtr ptrFormat = Marshal.AllocHGlobal(Marshal.SizeOf<Rpr.ImageFormat>());
            Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.FORMAT, Marshal.SizeOf<Rpr.ImageFormat>(), ptrFormat, out sz);
            var iblimgdstformat = Marshal.PtrToStructure<Rpr.ImageFormat>(ptrFormat);
            Marshal.FreeHGlobal(ptrFormat);

            IntPtr ptrDesc = Marshal.AllocHGlobal(Marshal.SizeOf<Rpr.ImageDesc>());
            Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.DESC, Marshal.SizeOf<Rpr.ImageDesc>(), ptrDesc, out sz);
            var iblimgdstdesc = Marshal.PtrToStructure<Rpr.ImageDesc>(ptrDesc);
            Marshal.FreeHGlobal(ptrDesc);

            // With a null buffer this call only reports the byte size of the pixel data in sz. A
            // size of 0 skips all work and leaves iblimg unchanged.
            Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.DATA, sizeof(long), ptrData, out sz);

            if (sz > 0)
            {
                try
                {
                    ptrData = Marshal.AllocHGlobal((int)sz);
                    Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.DATA, sz, ptrData, out sz);

                    // For PO_SWAP_BY_X the sizes are exchanged so that i walks rows and j walks
                    // columns. Index i*height + j is row i, column j, and its partner is row
                    // (Height - i - 1) in the same column, which flips the image top to bottom.
                    // For example, with 4 rows, row 0 swaps with row 3 and row 1 with row 2.
                    uint width = (PixelOperation == TypeOfPixelOperation.PO_SWAP_BY_X) ? iblimgdstdesc.Height : iblimgdstdesc.Width;
                    uint height = (PixelOperation == TypeOfPixelOperation.PO_SWAP_BY_X) ? iblimgdstdesc.Width : iblimgdstdesc.Height;

                    // Swaps cover only the first half of the outer dimension, since each swap
                    // moves both pixels; a middle row or column of an odd size stays put.
                    // PO_SET_BRIGHTNESS uses a divisor of 1 and visits the whole range.
                    for (int i = 0; i < width / ((PixelOperation == TypeOfPixelOperation.PO_SET_BRIGHTNESS) ? 1 : 2); i++)
                        for (int j = 0; j < height; j++)
                        {
                            switch (PixelOperation)
                            {
                                case TypeOfPixelOperation.PO_SWAP_BY_X:
                                    SwapImagePixels(ptrData, (int)((i * height + j) * iblimgdstformat.NumComponents),
                                        (int)(((height * (width - i - 1) + j)) * iblimgdstformat.NumComponents), iblimgdstformat.NumComponents, iblimgdstformat.Type);
                                    break;
                                // PO_INVERT_BY_Y keeps the original sizes: row j, column i swaps
                                // with column width - i - 1 of the same row, mirroring left to
                                // right.
                                case TypeOfPixelOperation.PO_INVERT_BY_Y:
                                    SwapImagePixels(ptrData, (int)((j * width + i) * iblimgdstformat.NumComponents),
                                        (int)((j * width + (width - i - 1)) * iblimgdstformat.NumComponents), iblimgdstformat.NumComponents, iblimgdstformat.Type);
                                    break;
                                // With i below Width and j below Height, i*height + j runs through
                                // 0 .. Width*Height - 1, so each pixel is scaled exactly once.
                                case TypeOfPixelOperation.PO_SET_BRIGHTNESS:
                                    SetPixelBrightness(ptrData, (int)((i * height + j) * iblimgdstformat.NumComponents)
                                        , iblimgdstformat.NumComponents, iblimgdstformat.Type);
                                    break;
                                default:
                                    break;
                            }
                        }

                    // The old handle is deleted and the caller's handle is replaced by a new image
                    // built from the edited buffer with the original format and description.
                    Rpr.ObjectDelete(ref iblimg);
                    iblimg = IntPtr.Zero;
                    Rpr.ContextCreateImage(context, iblimgdstformat, ref iblimgdstdesc, ptrData, out iblimg);
                }
                catch (Exception e)
                {
                    // Failures inside the block are logged and not rethrown. The caller's handle
                    // then holds whatever state was reached: the original handle, zero, or the new
                    // image.
                    Log.Error("Unable to create inverted image", e);
                }
                finally
                {
                    // The unmanaged pixel buffer is freed on every path, after ContextCreateImage
                    // has returned or the work has failed.
                    if (ptrData != IntPtr.Zero)
                        Marshal.FreeHGlobal(ptrData);
                }
            }
        }
        
        /// <summary>
        /// Creates mirror image with swap by X axis
        /// </summary>
        /// <param name="context">RUR context</param>
        /// <param name="iblimg">Image RPR handle</param>
        public void GetMirroredImage(IntPtr context, ref IntPtr iblimg)
        {
            // Same read, edit and recreate sequence as GetInvertedImage, but with a fixed
            // operation that ignores PixelOperation and ImageBrightness.
            IntPtr ptrData = IntPtr.Zero;
            long sz;

            IntPtr ptrFormat = Marshal.AllocHGlobal(Marshal.SizeOf<Rpr.ImageFormat>());
            Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.FORMAT, Marshal.SizeOf<Rpr.ImageFormat>(), ptrFormat, out sz);
            var iblimgdstformat = Marshal.PtrToStructure<Rpr.ImageFormat>(ptrFormat);
            Marshal.FreeHGlobal(ptrFormat);

            IntPtr ptrDesc = Marshal.AllocHGlobal(Marshal.SizeOf<Rpr.ImageDesc>());
            Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.DESC, Marshal.SizeOf<Rpr.ImageDesc>(), ptrDesc, out sz);
            var iblimgdstdesc = Marshal.PtrToStructure<Rpr.ImageDesc>(ptrDesc);
            Marshal.FreeHGlobal(ptrDesc);

            Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.DATA, sizeof(long), ptrData, out sz);
            if (sz > 0)
            {
                try
                {
                    ptrData = Marshal.AllocHGlobal((int)sz);
                    Rpr.ImageGetInfo(iblimg, Rpr.ImageInfo.DATA, sz, ptrData, out sz);

                    uint width = iblimgdstdesc.Width;
                    uint height = iblimgdstdesc.Height;

                    // Within each row i, column j swaps with column width - 1 - j, mirroring left
                    // to right. For example, width 5 pairs columns 0↔4 and 1↔3 and leaves column 2
                    // in place.
                    for (int i = 0; i < height; i++)
                        for (int j = 0; j < width / 2; j++)
                        {
                            SwapImagePixels(ptrData, (int)((i * width + j) * iblimgdstformat.NumComponents),
                                                   (int)(((width * i + width - 1 - j)) * iblimgdstformat.NumComponents),
                                                   iblimgdstformat.NumComponents, iblimgdstformat.Type);
                        }

                    Rpr.ObjectDelete(ref iblimg);
                    iblimg = IntPtr.Zero;
                    Rpr.ContextCreateImage(context, iblimgdstformat, ref iblimgdstdesc, ptrData, out iblimg);
                }
                catch (Exception e)
                {
                    // Errors here are logged and not rethrown, so the catch around this call in
                    // GetImage only sees exceptions raised before this try block.
                    Log.Error("Unable to create mirrored image", e);
                }
                finally
                {
                    if (ptrData != IntPtr.Zero)
                        Marshal.FreeHGlobal(ptrData);
                }
            }
        }

        /// <summary>
        /// Read in image
        /// </summary>
        /// <param name="context">RUR context</param>
        /// <param name="fileName">Image file name</param>
        /// <param name="isInverse">Applies swap pixels by Y axis</param>
        /// <param name="isMirror">Applies mirror image</param>
        /// <param name="useCache">Load image from cache if it is in there else save a newly loaded image</param>
        /// <returns>Loaded image handle</returns>
        public IntPtr GetImage(IntPtr context, string fileName, bool isInverse = false, bool isMirror = false, bool useCache = false)
        {
            // A null, empty or whitespace file name returns IntPtr.Zero without touching the
            // cache.
            IntPtr iblimg = IntPtr.Zero;
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // The key keeps both flags apart, for example "sky.hdr|True|False", so inverted
                // and plain loads of one file are cached separately. PixelOperation is not part of
                // the key.
                string cacheKey = fileName + "|" + isInverse + "|" + isMirror;
                // Without useCache the cache is neither read nor written, so each call creates a
                // new handle.
                if (useCache && imagesCache.ContainsKey(cacheKey)) 
                {
                    iblimg = imagesCache[cacheKey];
                }
                else 
                {
                    try
                    {
                        Rpr.ContextCreateImageFromFile(context, fileName, out iblimg);
                    }
                    catch (Exception e)
                    {
                        // Load errors are logged and then rethrown to the caller.
                        Log.Error(e.Message, e);
                        throw;
                    }
                    // Inversion runs before mirroring.
                    if (iblimg != IntPtr.Zero && isInverse)
                    {
                        try
                        {
                            // The inversion uses whatever PixelOperation and ImageBrightness hold
                            // at the moment of this call.
                            GetInvertedImage(context, ref iblimg);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Unable to create image from file: " + fileName, e);
                            throw;
                        }
                    }
                    if (iblimg != IntPtr.Zero && isMirror)
                    {
                        try
                        {
                            GetMirroredImage(context, ref iblimg);
                        }
                        catch (Exception e)
                        {
                            Log.Error("Unable to create image from file: " + fileName, e);
                            throw;
                        }
                    }
                    // Only non-zero handles are cached. A cache hit returns the stored handle
                    // itself, so callers using the same key share one handle.
                    if (iblimg != IntPtr.Zero && useCache) {
                        imagesCache[cacheKey] = iblimg;
                    }
                }
            }
            return iblimg;
        }
    }
}
