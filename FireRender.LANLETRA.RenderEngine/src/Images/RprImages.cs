/*
 * Creates RprImage objects on demand and caches them by key. Repeated requests for the same file
 * and wrap mode, or for the same size, color and wrap mode, return the same instance. Every
 * created image is kept in a list for disposal. The texture compression setting from scene
 * settings is forwarded to the context when Apply runs.
 */
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Common;
using FireRender.Types.Events;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Images
{
    public class RprImages : RprSystem
        , IEventHandler<SceneSettingsChanged>
    {
        /// <summary>
        /// Ownership list: every image in the cache is also here, and all of them are disposed in
        /// Dispose.
        /// </summary>
        private readonly List<RprImage> _images;
        private readonly Dictionary<string, RprImage> _imageCache;

        // Texture compression setting
        bool _textureCompressionEnabled = false;

        public RprImages(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
            _images = new List<RprImage>();
            _imageCache = new Dictionary<string, RprImage>();
        }

        public override void Dispose()
        {
            base.Dispose();

            _images.ForEach(i => i.Dispose());
            _images.Clear();
            _imageCache.Clear();
        }

        public RprImage GetImage(string path, Rpr.ImageWrapType wrap = Rpr.ImageWrapType.REPEAT)
        {
            // A key looks like "wood.png_REPEAT"; the same file with another wrap mode becomes a
            // separate image.
            var imageKey = path + "_" + wrap.ToString();
            _imageCache.TryGetValue(imageKey, out var image);
            // A failed load is cached too, so later calls with this key return the unloaded image
            // without retrying.
            if (image == null)
            {
                image = new RprImage(Context, path, wrap);
                _imageCache.Add(imageKey, image);
                _images.Add(image);

                if (image.IsLoaded)
                {
                    Log.Info("Loaded image " + path);
                }
            }
            
            return image;    
        }

        public RprImage GetImage(uint width, uint height, Color color, Rpr.ImageWrapType wrap = Rpr.ImageWrapType.REPEAT)
        {
            // The color key combines size, 32-bit RGBA text and wrap mode, so each distinct
            // combination creates one image.
            var imageKey = $"{width}_{height}_{color.ToString32BitRgba()}_{wrap.ToString()}";
            _imageCache.TryGetValue(imageKey, out var image);
            if (image == null)
            {
                image = new RprImage(Context, width, height, color, wrap);
                _imageCache.Add(imageKey, image);
                _images.Add(image);
                Log.Info("Created image " + imageKey);
            }

            return image;
        }

        protected override RefreshFlags Apply()
        {
            // Each apply passes 1 or 0 for texturecompression, based on the last received setting.
            Rpr.ContextSetParameter1u(Context.Ptr, "texturecompression", (uint)(_textureCompressionEnabled ? 1 : 0));
            return RefreshFlags.None;
        }

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Handle(SceneSettingsChanged message)
        {
            var textureCompressionEnabled = message.Data.Render.TextureCompressionEnabled;
            // Changed is raised only when the setting actually flips.
            if (textureCompressionEnabled == _textureCompressionEnabled)
                return;

            _textureCompressionEnabled = textureCompressionEnabled;
            Changed();
        }
    }
}
