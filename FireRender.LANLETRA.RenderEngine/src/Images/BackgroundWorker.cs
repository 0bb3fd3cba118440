using System;
using System.Runtime.InteropServices;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Images
{
    /// <summary>
    /// Background worker
    /// </summary>
    public static class BackgroundWorker
    {
        #region Constants

        /// <summary>
        ///  Image component size (Multiply by the 4 number of components) (Byte/Pixel) 
        /// </summary>
        private const int ImageComponentSize = 4;

        /// <summary>
        ///  Component number (Byte/Pixel) 
        /// </summary>
        private const int NumComponents = 4;

        /// <summary>
        ///  Depth shadows 
        /// </summary>
        private const int Depth = 0;

        /// <summary>
        ///  Slice pitch 
        /// </summary>
        private const int SlicePitch = 0;

        /// <summary>
        ///  White color 
        /// </summary>
        private const int WhiteColor = 0x00FFFFFF;

        /// <summary>
        /// Default image width
        /// </summary>
        private const uint DefImageWidth = 2;

        /// <summary>
        /// Default image height
        /// </summary>
        private const uint DefImageHeight = 2;
        #endregion

        #region Fields

        /// <summary>
        ///  The width of image 
        /// </summary>
        public static uint Width { get; set; }

        /// <summary>
        ///  The height of image 
        /// </summary>
        public static uint Height { get; set; }

        /// <summary>
        /// Background setter (can be different indifferent versions)
        /// </summary>
        public static Action<IntPtr, IntPtr> BackgroundSetter { get; set; }

        /// <summary>
        /// Image reader
        /// </summary>
        private static readonly ImageReader ImageReader = new ImageReader();

        /// <summary>
        ///  Focal distance thresholds for the autogradient scale 
        /// </summary>
        private static readonly float[] GradientScalingValues = { 10f, 30f, 60f, 120f, 160f, 200f };

        /// <summary>
        ///  Settings for image 
        /// </summary>
        public struct EnvironmentLight
        {
            public IntPtr Image;

            public IntPtr Light;

            public EnvironmentLight(IntPtr image, IntPtr light)
            {
                Image = image;
                Light = light;
            }
        }

        /// <summary>
        ///  Set default environment direction 
        /// </summary>
        public static Vector3 ENVIRONMENT_DEFAULT_Z_DIRECTION = new Vector3(-1.0, 0.0, 0.0);

        #endregion

        #region Image

        /// <summary>
        /// Set background pixel value
        /// </summary>
        /// <param name="imageDataUp">Image</param>
        /// <param name="position">Position in the image</param>
        /// <param name="color">Color</param>
        private static void SetImagePixel(IntPtr imageDataUp, int position, int color)
        {
            // Colour is packed as 0x00BBGGRR; bytes are written R, G, B, then alpha forced to 255.
            Marshal.WriteByte(imageDataUp, position, (byte)color);
            Marshal.WriteByte(imageDataUp, position + 1, (byte)(color >> 8));
            Marshal.WriteByte(imageDataUp, position + 2, (byte)(color >> 16));
            Marshal.WriteByte(imageDataUp, position + 3, 255);
        }

        /// <summary>
        ///  Calculate autogradient value from focal distance 
        /// </summary>
        /// <param name="focalDistance">Focal distance</param>
        /// <returns>Scale value</returns>
        private static int CalculateScaleFactor(float focalDistance = 0.0f)
        {
            // Returns 1, 2, 4, ... 32 by the first threshold above the distance. Example: 45 is
            // below 60 at index 2, giving 4; 250 passes every threshold and gives 32.
            int scale = 1;
            for (int i = 0; i < GradientScalingValues.Length; i++)
            {
                scale = 1 << i;
                if (focalDistance < GradientScalingValues[i])
                {
                    break;
                }
            }

            return scale;
        }

        /// <summary>
        ///  Create image data 
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="background">Data</param>
        /// <param name="isGradient">Is gradient</param>
        /// <param name="brightness">Brightness</param>
        /// <returns>Image</returns>
        private static IntPtr CreateBackgroundImage(IntPtr context, BackgroundData background, bool isGradient = false, float brightness = 1.0f)
        {
            var backimg = IntPtr.Zero;

            // Get gradient color
            byte colorFromR = (byte)background.TopGradientColor;
            byte colorFromG = (byte)(background.TopGradientColor >> 8);
            byte colorFromB = (byte)(background.TopGradientColor >> 16);

            // Calculate gradient size delta
            double deltaGradR = (double)(colorFromR - (byte)background.BottomGradientColor) / Height;
            double deltaGradG = (double)(colorFromG - (byte)(background.BottomGradientColor >> 8)) / Height;
            double deltaGradB = (double)(colorFromB - (byte)(background.BottomGradientColor >> 16)) / Height;

            try
            {
                Rpr.ImageFormat format = new Rpr.ImageFormat
                {
                    NumComponents = NumComponents,
                    Type = (uint)Rpr.ComponentType.UINT8
                };

                Rpr.ImageDesc desc = new Rpr.ImageDesc
                {
                    Width = Width,
                    Height = Height,
                    Depth = Depth,
                    RowPitch = Width * ImageComponentSize,
                    SlicePitch = SlicePitch
                };

                // Byte count is Width x Height x 4 as in the descriptor's row pitch.
                byte[] pixels = new byte[Width * Height * ImageComponentSize];

                for (var j = 0u; j < desc.Height; j++)
                {
                    // Row 0 is the top colour; the last row stops one step short of the bottom
                    // colour.
                    byte gradColorR = isGradient ? (byte)(colorFromR - deltaGradR * j) : colorFromR;
                    byte gradColorG = isGradient ? (byte)(colorFromG - deltaGradG * j) : colorFromG;
                    byte gradColorB = isGradient ? (byte)(colorFromB - deltaGradB * j) : colorFromB;

                    // Brightness scales the channel and is capped at 255; negative products wrap
                    // when cast to byte.
                    gradColorR = (byte)Math.Min(gradColorR * brightness, 255);
                    gradColorG = (byte)Math.Min(gradColorG * brightness, 255);
                    gradColorB = (byte)Math.Min(gradColorB * brightness, 255);

                    for (var i = 0u; i < desc.Width; i++)
                    {
                        var index = (j * Width + i) * ImageComponentSize;

                        pixels[index] = gradColorR;
                        pixels[index + 1] = gradColorG;
                        pixels[index + 2] = gradColorB;
                        pixels[index + 3] = 255;
                    }
                }

                unsafe
                {
                    // The array is pinned only for the call, so the image must take its own copy
                    // of the pixels.
                    fixed (byte* ptrBmp = &pixels[0])
                    {
                        Rpr.ContextCreateImage(context, format, ref desc, (IntPtr)ptrBmp, out backimg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and IntPtr.Zero is returned; callers test for it.
                Log.Error("Unable to create background image", ex, true);
            }

            return backimg;
        }


        /// <summary>
        ///  Create image description from array of float values with components 
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="data">Data values</param>
        /// <param name="numComponents">Number of components</param>
        /// <returns>Image</returns>
        private static IntPtr CreateImageFromData(IntPtr context, uint width, uint height, float[] data, uint numComponents)
        {
            var backimg = IntPtr.Zero;
            // Null data yields IntPtr.Zero; an empty array would throw at the pin and be logged.
            if (data == null)
            {
                return backimg;
            }

            try
            {
                Rpr.ImageFormat format = new Rpr.ImageFormat
                {
                    NumComponents = numComponents,
                    Type = (uint)Rpr.ComponentType.FLOAT32

                };
                Rpr.ImageDesc desc = new Rpr.ImageDesc
                {
                    Width = width,
                    Height = height,
                    Depth = Depth,
                    RowPitch = width * ImageComponentSize * numComponents,
                    SlicePitch = 0
                };
                unsafe
                {
                    fixed (float* ptrBmp = &data[0])
                    {
                        Rpr.ContextCreateImage(context, format, ref desc, (IntPtr)ptrBmp, out backimg);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to create image from data", ex, true);
            }
            return backimg;
        }
        #endregion

        public static void SetBackImageInvertByY(bool isInvertByY)
        {
            // The setting stays on the shared reader and applies to later loads too.
            ImageReader.PixelOperation = isInvertByY ?
                TypeOfPixelOperation.PO_INVERT_BY_Y:
                TypeOfPixelOperation.PO_DEFAULT;
        }
        /// <summary>
        /// Generate environment image for solor color 
        /// </summary>
        /// <param name="context">RPR context</param>
        /// <param name="color">Color data</param>
        public static IntPtr GenerateColorImage(IntPtr context, ColorData color)
        {
            BackgroundData backgroundData = new BackgroundData();
            // Sets the shared size before building the image.
            Width = DefImageWidth;
            Height = DefImageHeight;
            // Packs the colour as 0x00BBGGRR to match CreateBackgroundImage's reading order.
            backgroundData.TopGradientColor =
                ((color.B) << 16) + (color.G << 8) + (color.R);
            return CreateBackgroundImage(context, backgroundData);
        }

        /// <summary>
        /// Apply background image
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="scene">Scene</param>
        /// <param name="image">Image</param>
        /// <param name="imageList">Image list</param>
        /// <param name="background">Background data</param>
        /// <param name="fileName">File name</param>
        /// <returns>Environment light</returns>
        public static EnvironmentLight ApplyBackgroundImage(IntPtr context, IntPtr scene, IntPtr image, RPRLoadedImages imageList, BackgroundData background, string fileName, float brightness = 1.0f)
        {
            // The returned light, lit by the inverted copy, overrides refraction and transparency.
            var result = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            var pixelOperation = ImageReader.PixelOperation;

            try
            {
                var environmentImage = image;
                // Only when no image is given is the file loaded, twice: once with brightness
                // applied, once inverted.
                if (image == IntPtr.Zero)
                {
                    // The shared reader's operation is put back afterwards, so later loads keep it.
                    ImageReader.PixelOperation = TypeOfPixelOperation.PO_SET_BRIGHTNESS;
                    ImageReader.ImageBrightness = brightness;
                    image = ImageReader.GetImage(context, fileName, false);
                    // Both loaded images are tracked in imageList so they are freed with it.
                    imageList.Add(image);
                    // Envs images need to invert too, but not invert channels, only brithgness level
                    environmentImage = ImageReader.GetImage(context, fileName, isInverse: true);
                    imageList.Add(environmentImage);
                }

                // Clear previously loaded background
                IntPtr previousBackgroundImage;
                // The old background is destroyed before replacing it, so images do not pile up
                // across calls.
                Rpr.SceneGetBackgroundImage(scene, out previousBackgroundImage);
                if (previousBackgroundImage != IntPtr.Zero)
                {
                    imageList.DestroyRemove(previousBackgroundImage);
                }

                // The scene uses the brightness-adjusted image; the inverted copy lights the overrides.
                Rpr.SceneSetBackgroundImage(scene, image);
                Rpr.ContextCreateEnvironmentLight(context, out result.Light);
                Rpr.EnvironmentLightSetImage(result.Light, environmentImage);
                Rpr.SceneSetEnvironmentOverride(scene, Rpr.Scene.ENVIRONMENT_OVERRIDE_REFRACTION, result.Light);
                Rpr.SceneSetEnvironmentOverride(scene, Rpr.Scene.ENVIRONMENT_OVERRIDE_TRANSPARENCY, result.Light);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to apply background image", ex, true);
            }
            finally
            {
                ImageReader.PixelOperation = pixelOperation;
            }

            return result;
        }

        /// <summary>
        /// Clear background image
        /// </summary>
        /// <param name="scene">Scene</param>
        /// <param name="imageList">Images lost</param>
        public static void ClearBackgroundImage(IntPtr scene, RPRLoadedImages imageList)
        {
            try
            {
                IntPtr backgroundImage;
                Rpr.SceneGetBackgroundImage(scene, out backgroundImage);
                if (backgroundImage != IntPtr.Zero)
                {
                    imageList.DestroyRemove(backgroundImage);
                }

                // Background and the refraction and transparency overrides are all cleared
                // together.
                Rpr.SceneSetBackgroundImage(scene, IntPtr.Zero);

                Rpr.SceneSetEnvironmentOverride(scene, Rpr.Scene.ENVIRONMENT_OVERRIDE_REFRACTION, IntPtr.Zero);
                Rpr.SceneSetEnvironmentOverride(scene, Rpr.Scene.ENVIRONMENT_OVERRIDE_TRANSPARENCY, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to clear background image", ex, true);
            }
        }

        /// <summary>
        /// Apply environment image
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="scene">Scene</param>
        /// <param name="image">Image</param>
        /// <param name="imageList">Image list</param>
        /// <param name="background">Background data</param>
        /// <param name="fileName">File name</param>
        /// <param name="brightness">Brightness</param>
        /// <returns>Environment light</returns>
        public static EnvironmentLight ApplyEnvironmentImage(IntPtr context, IntPtr scene, IntPtr image, RPRLoadedImages imageList, BackgroundData background, string fileName, float brightness)
        {
            var result = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);

            try
            {
                // Create image and light with image
                if (image == IntPtr.Zero)
                {
                    image = ImageReader.GetImage(context, fileName, isInverse: true);
                    imageList.Add(image);
                }

                result.Image = image;
                // The light handle is written into result directly so the catch block can delete
                // it.
                Rpr.ContextCreateEnvironmentLight(context, out result.Light);
                Rpr.EnvironmentLightSetImage(result.Light, image);
                UpdateEnvironmentBrightness(result.Light, brightness, background);
                UpdateEnvironmentTransform(result.Light, background);

                // Apply as new background and reflections/refraction according to the params
                BackgroundSetter.Invoke(scene, result.Light);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to apply environment image", ex, true);

                if (result.Light != IntPtr.Zero)
                {
                    Rpr.ObjectDelete(ref result.Light);
                }

                if (result.Image != IntPtr.Zero)
                {
                    // Removed from imageList as well, so freeing the list does not delete it again.
                    imageList.DestroyRemove(result.Image);
                }

                // On failure an empty result is returned, with both handles zero.
                result = new EnvironmentLight();
            }

            return result;
        }

        /// <summary>
        /// Update brightness for the sky
        /// </summary>
        /// <param name="light">RPR environment light</param>
        /// <param name="brightness">Brightness</param>
        /// <param name="background">Environment settings</param>
        public static void UpdateEnvironmentBrightness(IntPtr light, float brightness, BackgroundData background)
        {
            if (light == IntPtr.Zero)
            {
                return;
            }

            // background is not used; only the intensity scale is set.
            Rpr.EnvironmentLightSetIntensityScale(light, brightness);
        }

        /// <summary>
        /// Update transform for the sky
        /// </summary>
        /// <param name="light">RPR environment light</param>
        /// <param name="background">Environment settings</param>
        public static void UpdateEnvironmentTransform(IntPtr light, BackgroundData background)
        {
            if (light == IntPtr.Zero)
            {
                return;
            }

            // With no ZDirection the transform is just the Y rotation.
            float[] transform = null;
            if (background.ZDirection.HasValue)
            {
                transform = Matrix.LookAt(background.ZDirection,
                                          null,
                                          background.YDirection);
            }
            float envRotation = background.EnvRotation;
            if (background.EnvType == EnvironmentType.DynamicSky)
            {
                // A dynamic sky ignores EnvRotation and turns with the sun azimuth instead.
                envRotation = -Maths.ToDegrees(RprHelper.getSunAzimuth());
            }

            var rotation = Matrix.RotationByYGenerate(envRotation);
            // The orientation is applied first, then the Y rotation.
            transform = transform == null ? rotation : Matrix.Matrix4x4Multiply(transform, rotation);

            if (transform != null)
            {
                Rpr.LightSetTransform(light, true, transform);
            }
        }

        /// <summary>
        /// Apply background color
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="scene">Scene</param>
        /// <param name="background">Background data</param>
        /// <param name="images">Images list</param>
        /// <returns>Environment light</returns>
        public static EnvironmentLight ApplyBackgroundColor(IntPtr context, IntPtr scene, BackgroundData background, RPRLoadedImages images)
        {
            // Both dimensions are reset for a solid colour; the gradient variant keeps the current
            // Height.
            Width = DefImageWidth;
            Height = DefImageHeight;
            var backgroundImage = CreateBackgroundImage(context, background);
            var result = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            if (backgroundImage != IntPtr.Zero)
            {
                // The file name is passed, but with a non-zero image it is not loaded.
                result = ApplyBackgroundImage(context, scene, backgroundImage, images, background, background.BackgroundImage);
                // The generated image is added after the apply call, so it is not in the list
                // while that call runs.
                images.Add(backgroundImage);
            }

            return result;
        }

        /// <summary>
        /// Apply background gradient
        /// </summary>
        /// <param name="context">RPR context</param>
        /// <param name="scene">RPR scene</param>
        /// <param name="background">Background data</param>
        /// <param name="images">List of images</param>
        /// <returns>Environment light</returns>
        public static EnvironmentLight ApplyBackgroundGradient(IntPtr context, IntPtr scene, BackgroundData background, RPRLoadedImages images)
        {
            // Only Width is reset; Height keeps whatever a previous call left, which sets the
            // number of gradient rows.
            Width = DefImageWidth;
            var backgroundImage = CreateBackgroundImage(context, background, true, brightness:1.0f);
            var result = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            if (backgroundImage != IntPtr.Zero)
            {
                result = ApplyBackgroundImage(context, scene, backgroundImage, images, background, background.BackgroundImage);
                images.Add(backgroundImage);
            }

            return result;
        }

        /// <summary>
        /// Apply color environment light
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="scene">Scene</param>
        /// <param name="brightness">Brightness</param>
        /// <param name="color">Color</param>
        /// <param name="background">Background data</param>
        /// <param name="images">Images</param>
        /// <returns></returns>
        public static EnvironmentLight ApplyColorEnvLight(IntPtr context, IntPtr scene, float brightness, ColorData color, BackgroundData background, RPRLoadedImages images)
        {
            // A 2x2 image of the colour serves as a uniform environment map.
            var image = GenerateColorImage(context, color);
            images.Add(image);
            return ApplyEnvironmentImage(context, scene, image, images, background, "", brightness);
        }

        /// <summary>
        /// Apply sky image data 
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="scene">Scene</param>
        /// <param name="imageList">Images list</param>
        /// <param name="background">Data</param>
        /// <param name="data">Components data</param>
        /// <param name="width">Width</param>
        /// <param name="height">Height</param>
        /// <param name="brightness">brightness</param>
        /// <returns></returns>
        public static EnvironmentLight ApplySkyImage(IntPtr context, IntPtr scene, RPRLoadedImages imageList, BackgroundData background, float[] data, uint width, uint height, float brightness)
        {
            // Get datasource from texture
            var backgroundImage = CreateImageFromData(context, width, height, data, 3);
            // No image means no light: an empty result is returned and nothing is added to the
            // list.
            if (backgroundImage == IntPtr.Zero)
            {
                return new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            }

            imageList.Add(backgroundImage);
            return ApplyEnvironmentImage(context, scene, backgroundImage, imageList, background, "", brightness);
        }
    }
}
