using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// RprImages.GetImage from a file and from a colour, and ImageReader's invert, mirror
    /// and brightness on the images it loads. Small PNG files are written to a temp folder.
    /// </summary>
    public class ImageTests : IDisposable
    {
        /// <summary>
        /// Three by two RGB pixels, row by row.
        /// </summary>
        private static readonly byte[][] Pixels =
        {
            new byte[] { 10, 20, 30 }, new byte[] { 40, 50, 60 }, new byte[] { 70, 80, 90 },
            new byte[] { 100, 110, 120 }, new byte[] { 130, 140, 150 }, new byte[] { 160, 170, 200 },
        };

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "images-" + Guid.NewGuid());
        private readonly string _png;

        public ImageTests()
        {
            Directory.CreateDirectory(_folder);
            _png = Path.Combine(_folder, "pixels.png");
            using (var bitmap = new Bitmap(3, 2))
            {
                for (var i = 0; i < Pixels.Length; i++)
                {
                    bitmap.SetPixel(i % 3, i / 3, System.Drawing.Color.FromArgb(Pixels[i][0], Pixels[i][1], Pixels[i][2]));
                }
                bitmap.Save(_png, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// A file image is cached per path and wrap; a missing file is cached as not loaded, so
        /// the file appearing later does not change it. A colour image is filled with the colour.
        /// </summary>
        [Fact]
        public void GetImageCachesPerWrapAndMissingFilesAsNotLoaded()
        {
            using (var harness = new RendererHarness())
            {
                var images = harness.Systems.Images;
                var image = images.GetImage(_png);
                Assert.True(image.IsLoaded);
                Assert.Equal(new[] { 3u, 2u }, new[] { image.Width, image.Height });
                Assert.Equal(Rgba(0, 1, 2, 3, 4, 5), Data(image.Ptr));
                Assert.Same(image, images.GetImage(_png));
                var clamped = images.GetImage(_png, Rpr.ImageWrapType.CLAMP_ZERO);
                Assert.NotSame(image, clamped);
                Assert.True(clamped.IsLoaded);

                var missing = Path.Combine(_folder, "missing.png");
                var notLoaded = images.GetImage(missing);
                Assert.False(notLoaded.IsLoaded);
                Assert.Equal(IntPtr.Zero, notLoaded.Ptr);
                File.Copy(_png, missing);
                Assert.Same(notLoaded, images.GetImage(missing));

                var orange = new FireRender.Types.Maths.Color(1, 0.2f, 0, 1);
                var solid = images.GetImage(2, 2, orange);
                Assert.Same(solid, images.GetImage(2, 2, orange));
                Assert.NotSame(solid, images.GetImage(2, 2, orange, Rpr.ImageWrapType.CLAMP_ONE));
                Assert.Equal(Enumerable.Repeat(new byte[] { 255, 51, 0, 255 }, 4).SelectMany(p => p), Data(solid.Ptr));
            }
        }

        /// <summary>
        /// Inverting swaps the rows by default and mirrors the columns with PO_INVERT_BY_Y, as
        /// mirroring does; brightness scales every component by its square root, capped at 255.
        /// The cache hands back the same image for the same file and flags; a missing file gives no
        /// image.
        /// </summary>
        [Fact]
        public void ImageReaderInvertsMirrorsAndBrightens()
        {
            using (var harness = new RendererHarness())
            {
                var context = harness.Renderer.Context.Ptr;
                var reader = new ImageReader();
                Assert.Equal(Rgba(3, 4, 5, 0, 1, 2), Data(reader.GetImage(context, _png, isInverse: true)));
                Assert.Equal(Rgba(2, 1, 0, 5, 4, 3), Data(reader.GetImage(context, _png, isMirror: true)));

                reader.PixelOperation = TypeOfPixelOperation.PO_INVERT_BY_Y;
                Assert.Equal(Rgba(2, 1, 0, 5, 4, 3), Data(reader.GetImage(context, _png, isInverse: true)));

                reader.PixelOperation = TypeOfPixelOperation.PO_SET_BRIGHTNESS;
                reader.ImageBrightness = 4;
                var brighter = Rgba(0, 1, 2, 3, 4, 5).Select(b => (byte)Math.Min(255, b * 2));
                Assert.Equal(brighter, Data(reader.GetImage(context, _png, isInverse: true)));

                var cached = reader.GetImage(context, _png, useCache: true);
                Assert.Equal(cached, reader.GetImage(context, _png, useCache: true));
                Assert.NotEqual(cached, reader.GetImage(context, _png, isInverse: true, useCache: true));
                Assert.Equal(IntPtr.Zero, reader.GetImage(context, Path.Combine(_folder, "none.png")));
            }
        }

        /// <summary>
        /// The bytes of the given pixels in that order, RGBA with opaque alpha.
        /// </summary>
        private static byte[] Rgba(params int[] order)
        {
            return order.SelectMany(i => Pixels[i].Concat(new byte[] { 255 })).ToArray();
        }

        /// <summary>
        /// The pixel bytes the renderer holds for an image.
        /// </summary>
        internal static byte[] Data(IntPtr image)
        {
            Rpr.ImageGetInfo(image, Rpr.ImageInfo.DATA, 0, IntPtr.Zero, out var size);
            var data = Marshal.AllocHGlobal((int)size);
            try
            {
                Rpr.ImageGetInfo(image, Rpr.ImageInfo.DATA, size, data, out size);
                var bytes = new byte[size];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }
}
