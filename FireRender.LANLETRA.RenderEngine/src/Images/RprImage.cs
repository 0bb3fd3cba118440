/*
 * Wraps one native RPR image, created either by loading a file or by filling a new width × height
 * four-channel UINT8 image with one color. It records the image's size and whether creation
 * succeeded. The wrap mode is set at creation and can be changed later through SetWrap.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Images
{
    public class RprImage : RprObject
    {
        public bool IsLoaded { get; }
        public uint Width { get; }
        public uint Height { get; }
        
        public unsafe RprImage(RprContext context, string path, Rpr.ImageWrapType wrap)
        {
            // On a failed load the constructor returns early: IsLoaded stays false, Width and
            // Height stay 0, and no wrap mode is set.
            if (Rpr.ContextCreateImageFromFile(context.Ptr, path, out _ptr) != Rpr.Status.SUCCESS)
                return;

            Rpr.ImageSetWrap(Ptr, wrap);

            long size;
            // The first call with a null buffer obtains the descriptor size; the second reads the
            // descriptor into the stack struct.
            Rpr.ImageGetInfo(_ptr, Rpr.ImageInfo.DESC, 0, System.IntPtr.Zero, out size);
            Rpr.ImageDesc desc;
            Rpr.ImageGetInfo(_ptr, Rpr.ImageInfo.DESC, size, (System.IntPtr)(&desc), out size);

            Width = desc.Width;
            Height = desc.Height;

            IsLoaded = true;
        }

        public unsafe RprImage(RprContext context, uint width, uint height, Color color, Rpr.ImageWrapType wrap)
        {
            var iblimgformat = new Rpr.ImageFormat
            {
                NumComponents = 4,
                Type = (uint)Rpr.ComponentType.UINT8
            };

            var imgdesc = new Rpr.ImageDesc
            {
                Width = Width = width,
                Height = Height = height,
                Depth = 0,
                RowPitch = width * 4,
                SlicePitch = 0
            };

            // Four bytes per pixel; for example, 2 × 2 gives a 16-byte buffer with the same RGBA
            // bytes repeated in every pixel.
            var bytes = width * height * 4;
            var buffer = new byte[bytes];
            var buildColor32 = color.To32BitRGBA();

            for (var i = 0; i < bytes; i += 4)
            {
                buffer[i + 0] = buildColor32[0];
                buffer[i + 1] = buildColor32[1];
                buffer[i + 2] = buildColor32[2];
                buffer[i + 3] = buildColor32[3];
            }

            // The buffer is pinned only for the duration of the ContextCreateImage call.
            fixed(byte* p = &buffer[0])
            {
                Rpr.ContextCreateImage(context.Ptr, iblimgformat, ref imgdesc, (System.IntPtr)p, out _ptr);
            }

            Rpr.ImageSetWrap(Ptr, wrap);

            IsLoaded = true;
        }

        public void SetWrap(Rpr.ImageWrapType type)
        {
            // Images whose handle was never created are skipped.
            if (Ptr == System.IntPtr.Zero)
                return;

            Rpr.ImageSetWrap(Ptr, type);
        }
    }
}
