/*
 * Keeps the scene's background and environment lighting in step with the settings and background
 * data it receives. The two Handle methods and the camera callback only record changes under Lock
 * and call Changed(). Apply then snapshots that state and either rebuilds everything through
 * CreateBackground or only refreshes brightness, transform and sun color on the existing lights.
 * The class owns an environment light and image, an override light and image built from the
 * background type, and a directional sun light used with a sky environment. The handle properties
 * release the previous object whenever a different one is assigned, and Dispose releases all of
 * them.
 */
using System;
using System.IO;
using FireRender.LANLETRA.RenderEngine.Cameras;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Lights;
using FireRender.Types;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using FireRender.Types.Patterns;

namespace FireRender.LANLETRA.RenderEngine.Images
{
    public partial class RprBackground : RprSystem
        , IEventHandler<SceneSettingsChanged>
        , IEventHandler<BackgroundDataChanged>
    {
        IntPtr _iblLight;
        IntPtr _iblOverrideLight;
        IntPtr _iblImage;
        IntPtr _iblOverrideImage;
        BackgroundData _backgroundData;
        bool _recreateBackground;
        Matrix _inverseView;
        RprDirectionalLight _sunLight;
        float _sunLightBrightness;
        /// <summary>
        /// Size of the sky image generated for a sky environment, passed to ApplySkyImage.
        /// </summary>
        const uint PreviewWidth = 2048;
        const uint PreviewHeight = 1024;
        /// <summary>
        /// Height handed to the gradient background builder. A change to it in scene settings
        /// forces a rebuild.
        /// </summary>
        private uint _resolutionHeight = 600;
        /// <summary>
        /// Scales the environment lights and the sun. It stays 1 until scene settings supply a
        /// value.
        /// </summary>
        float _environmentMultiplier = 1.0f;
        Color _sunLightColor;

        /// <summary>
        /// Assigning a different handle first detaches and deletes the current light. Assigning the
        /// same handle does nothing, so re-setting it never destroys it, and assigning IntPtr.Zero
        /// simply releases it.
        /// </summary>
        IntPtr IblLight
        {
            get { return _iblLight; }
            set
            {
                if (_iblLight != value)
                {
                    CleanUpIblLight();
                    _iblLight = value;
                }
            }
        }

        /// <summary>
        /// The override light follows the same release-before-replace rule.
        /// </summary>
        IntPtr IblOverrideLight
        {
            get { return _iblOverrideLight; }
            set
            {
                if (_iblOverrideLight != value)
                {
                    CleanUpIblOverrideLight();
                    _iblOverrideLight = value;
                }
            }
        }

        /// <summary>
        /// Image setters release the old image through Images.DestroyRemove before storing the new
        /// one.
        /// </summary>
        IntPtr IblImage
        {
            get { return _iblImage; }
            set
            {
                if (_iblImage != value)
                {
                    CleanUpIblImage();
                    _iblImage = value;
                }
            }
        }

        IntPtr IblOverrideImage
        {
            get { return _iblOverrideImage; }
            set
            {
                if (_iblOverrideImage != value)
                {
                    CleanUpIblOverrideImage();
                    _iblOverrideImage = value;
                }
            }
        }

        /// <summary>
        /// Image registry taken from the Engine singleton; every image this class releases goes
        /// back through it.
        /// </summary>
        protected RPRLoadedImages Images { get { return Singleton<Engine>.Instance.Images; } }

        public RprBackground(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
        }

        /// <summary>
        /// Unsubscribes from camera changes before the native objects are released.
        /// </summary>
        public override void Dispose()
        {
            Renderer.Systems.Cameras.ChangedEvent -= OnCamerasChanged;
            CleanUpResources();
            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();
            // This subscription pairs with the removal in Dispose.
            Renderer.Systems.Cameras.ChangedEvent += OnCamerasChanged;
        }

        protected override RefreshFlags Apply()
        {
            // Nothing is applied until a BackgroundData message has arrived.
            if (_backgroundData == null)
                return RefreshFlags.None;

            BackgroundData backgroundData;
            bool recreateBackground;

            lock (Lock)
            {
                // Cloned under the lock so handlers can replace _backgroundData while this runs.
                // CreateBackground writes EnvColor and TopGradientColor into the clone, not the
                // stored data. The rebuild request is taken with it, so a later one stays pending.
                backgroundData = (BackgroundData)_backgroundData.Clone();
                recreateBackground = _recreateBackground;
                _recreateBackground = false;
            }

            if (recreateBackground)
            {
                CreateBackground(backgroundData);
            }
            else
            {
                // Without a rebuild request, only the environment brightness, environment
                // transform and sun power are refreshed on the existing lights. This is how an
                // environment multiplier change takes effect.
                BackgroundWorker.UpdateEnvironmentBrightness(IblLight, _environmentMultiplier, backgroundData);
                BackgroundWorker.UpdateEnvironmentTransform(IblLight, backgroundData);
                ApplySunLightColor();
            }

            // The override light takes the inverse of the last recorded camera orientation.
            if (_inverseView != null && IblOverrideLight != IntPtr.Zero)
                Rpr.LightSetTransform(IblOverrideLight, true, _inverseView);

            // Any applied change asks the renderer to restart.
            return RefreshFlags.RestartRender;
        }

        void OnCamerasChanged(RprSystem cameras)
        {
            var camera = Renderer.Systems.Cameras.ActiveCamera;

            // Updates are skipped while the camera moves or has no orientation, so the transform
            // is recorded once motion stops.
            if (camera.Moving || camera.Orientation == null)
                return;

            lock (Lock)
            {
                var inverse = camera.Orientation.Inverse();
                // Changed is raised only when the new inverse differs from the stored one.
                if (inverse != _inverseView)
                {
                    _inverseView = inverse;
                    Changed();
                }
            }
        }

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Handle(SceneSettingsChanged message)
        {
            bool changed = false;

            // A multiplier change alone needs no rebuild; Apply's refresh path applies it.
            var environmentMultiplier = (float)message.Data.Lighting.EnvironmentMultiplier;
            if (environmentMultiplier != _environmentMultiplier)
            {
                _environmentMultiplier = environmentMultiplier;
                changed = true;
            }

            var resolution = message?.Data?.Resolution;
            if (resolution != null)
            {
                // A height change requests a rebuild because CreateBackground passes
                // _resolutionHeight to the gradient builder.
                if (_resolutionHeight != resolution.Height)
                {
                    _resolutionHeight = resolution.Height;
                    lock (Lock)
                    {
                        _recreateBackground = true;
                    }
                    changed = true;
                }
            }

            if (changed)
                Changed();
        }

        /// <summary>
        ///     Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Handle(BackgroundDataChanged message)
        {
            lock (Lock)
            {
                // Equal data is ignored without raising Changed.
                if (message.BackgroundData.Equals(_backgroundData))
                    return;

                // The flag is OR-ed so that a pending rebuild from an earlier message survives a
                // later message that needs none.
                _recreateBackground |= message.BackgroundData.RecreateBackgroundRequired(_backgroundData);
                _backgroundData = message.BackgroundData;
            }

            Changed();
        }

        void CreateBackground(BackgroundData bk)
        {
            // Apply has already taken the request, so a null background still consumes it.
            if (bk == null)
                return;

            // EnvColor is forced to black on the clone, so the color environment light built at
            // the end of this method receives black.
            bk.EnvColor = ColorData.Black;

            // BackgroundWorker is configured before any builder call: images are inverted by Y and
            // lights are attached through SceneAttachLight.
            BackgroundWorker.SetBackImageInvertByY(true);
            BackgroundWorker.BackgroundSetter = Rpr.SceneAttachLight;
            switch (bk.Type)
            {
                case BackgroundTypes.Image:
                    try
                    {
                        var imageBackground = BackgroundWorker.ApplyBackgroundImage(Context.Ptr, Context.Scene.Ptr,
                            IntPtr.Zero, Images,
                            bk, bk.BackgroundImage,
                            1);
                        IblOverrideImage = imageBackground.Image;
                        IblOverrideLight = imageBackground.Light;
                    }
                    catch (Exception e)
                    {
                        // Image background failures are logged and swallowed. If the builder
                        // throws, the previous override light and image stay in place; the other
                        // cases have no such guard.
                        Log.Error("Unable to apply background image", e);
                    }
                    break;

                case BackgroundTypes.None:
                    // None releases the override light but keeps the override image handle.
                    BackgroundWorker.ClearBackgroundImage(Context.Scene.Ptr, Images);
                    CleanUpIblOverrideLight();
                    break;
                case BackgroundTypes.Color:
                    var colorBackground = BackgroundWorker.ApplyBackgroundColor(Context.Ptr, Context.Scene.Ptr, bk, Images);
                    IblOverrideImage = colorBackground.Image;
                    IblOverrideLight = colorBackground.Light;
                    break;
                case BackgroundTypes.Gradient:
                    BackgroundWorker.Height = _resolutionHeight;
                    var gradientBackground = BackgroundWorker.ApplyBackgroundGradient(Context.Ptr, Context.Scene.Ptr, bk, Images);
                    IblOverrideImage = gradientBackground.Image;
                    IblOverrideLight = gradientBackground.Light;
                    break;
                case BackgroundTypes.WhiteFurnace:
                    // White furnace reuses the color builder with the top gradient color set to
                    // white (0xffffff).
                    bk.TopGradientColor = 0xffffff;
                    var whiteFurnaceBackground = BackgroundWorker.ApplyBackgroundColor(Context.Ptr, Context.Scene.Ptr, bk, Images);
                    IblOverrideImage = whiteFurnaceBackground.Image;
                    IblOverrideLight = whiteFurnaceBackground.Light;
                    break;
            }

            // For a sky environment, the existing environment light and image are released before
            // the sky image is generated.
            if (bk.EnvType == EnvironmentType.Sky)
            {
                IblLight = IntPtr.Zero;
                IblImage = IntPtr.Zero;

                var sky = GenerateSkyImage(bk);

                // If no sky image can be generated, the method returns with no environment light
                // and the sun light left as it was.
                if (sky == null)
                {
                    return;
                }

                var envLight = BackgroundWorker.ApplySkyImage(Context.Ptr, Context.Scene.Ptr, Images, bk, sky, PreviewWidth,
                    PreviewHeight, _environmentMultiplier);

                // The sun light is placed before the new environment light handles are stored.
                ApplySunLight(bk.Sky);

                IblLight = envLight.Light;
                IblImage = envLight.Image;
            }
            else
            {
                // Non-sky environments have no sun light.
                CleanUpSunLight();

                // An image environment is used only when the path names an existing file;
                // otherwise the color environment light is built.
                if (!string.IsNullOrEmpty(bk.EnvImage) && File.Exists(bk.EnvImage))
                {
                    IblLight = IntPtr.Zero;
                    IblImage = IntPtr.Zero;
                    var envLight = BackgroundWorker.ApplyEnvironmentImage(Context.Ptr, Context.Scene.Ptr, IntPtr.Zero, Images,
                        bk, bk.EnvImage, _environmentMultiplier);

                    IblLight = envLight.Light;
                    IblImage = envLight.Image;
                }
                else
                {
                    IblLight = IntPtr.Zero;
                    IblImage = IntPtr.Zero;
                    var envLight = BackgroundWorker.ApplyColorEnvLight(Context.Ptr, Context.Scene.Ptr, _environmentMultiplier, bk.EnvColor, bk, Images);
                    IblLight = envLight.Light;
                    IblImage = envLight.Image;
                }
            }
        }

        void ApplySunLight(SkyData skyData)
        {
            // The sun light is created on the first sky build and reused until CleanUpSunLight
            // disposes it.
            if (_sunLight == null)
                _sunLight = new RprDirectionalLight(Context);

            var sunAltitude = Maths.ToDegrees(RprHelper.getSunAltitude());

            // should rotate around "Z" - but due to lookAt transform - it rotates around "-Y"
            var sunAzimuth = Maths.ToDegrees(RprHelper.getSunAzimuth()) + 180;

            var sunColorRgb = new float[3];
            RprHelper.getSunLightColor(sunColorRgb);

            // SunDisc 0..100 maps to a fade range of 1..10 degrees; for example, 50 gives 5.5.
            var fadeRange = Maths.Lerp(1, 10, skyData.SunDisc / 100f); // interp: 1..10
            // The sun keeps full brightness while it is at or above the horizon and fades linearly
            // below it. For example, altitude -3 with range 10 gives 1 - 0.3 = 0.7, and it reaches
            // 0 at -10 or lower.
            _sunLightBrightness = Maths.Lerp(1, 0, Maths.Clamp(-sunAltitude / fadeRange, 0.0f, 1.0f));
            _sunLightColor = new Color(sunColorRgb);

            // Turbidity 1 gives a softness of 0.001 and turbidity 10 gives 0.125. The factor is
            // not clamped, so values outside 1..10 extrapolate.
            float shadowSoftness = Maths.Lerp(0.001f, 0.125f, (skyData.Turbidity - 1) / 9); // interp. from 0.1% to 12.5%

            // Altitude is clamped at 0 so the light is never placed below the horizon; the fade is
            // carried by brightness instead.
            _sunLight.SetCoordinates(Math.Max(0, sunAltitude), sunAzimuth);
            _sunLight.SetShadowSoftness(shadowSoftness);

            ApplySunLightColor();
        }

        void ApplySunLightColor()
        {
            // This is also called from Apply's refresh path, where no sun light may exist.
            if (_sunLight == null)
                return;

            // Power is color × brightness × environment multiplier ÷ 10. For example, color
            // (1,1,1), brightness 0.7 and multiplier 2 give 0.14 per channel.
            var multiplier = _sunLightBrightness * _environmentMultiplier;
            var radiantPower = (_sunLightColor * multiplier) / 10.0f;

            // A zero or negative multiplier detaches the sun instead of leaving it attached; its
            // power is updated either way.
            if (multiplier > 0.0f)
                Context.Scene.AttachLight(_sunLight);
            else
                Context.Scene.DetachLight(_sunLight);

            _sunLight.SetRadiantPower(radiantPower);
        }

        void CleanUpResources()
        {
            // Lights are released before images.
            CleanUpIblLight();
            CleanUpIblOverrideLight();
            CleanUpIblImage();
            CleanUpIblOverrideImage();
            CleanUpSunLight();
        }

        void CleanUpIblLight()
        {
            // The light's image reference is cleared and the light is detached from the scene
            // before deletion. The image itself is released separately, through Images.
            if (_iblLight != IntPtr.Zero)
            {
                Rpr.EnvironmentLightSetImage(_iblLight, IntPtr.Zero);
                Rpr.SceneDetachLight(Renderer.Context.Scene.Ptr, _iblLight);
                Rpr.ObjectDelete(ref _iblLight);
            }
        }

        void CleanUpIblOverrideLight()
        {
            if (_iblOverrideLight != IntPtr.Zero)
            {
                Rpr.EnvironmentLightSetImage(_iblOverrideLight, IntPtr.Zero);
                Rpr.SceneDetachLight(Renderer.Context.Scene.Ptr, _iblOverrideLight);
                Rpr.ObjectDelete(ref _iblOverrideLight);
            }
        }

        void CleanUpIblImage()
        {
            if (_iblImage != IntPtr.Zero)
            {
                // Images.DestroyRemove releases the handle, and the field is zeroed here so that a
                // later release does nothing.
                Images.DestroyRemove(_iblImage);
                _iblImage = IntPtr.Zero;
            }
        }

        void CleanUpIblOverrideImage()
        {
            if (_iblOverrideImage != IntPtr.Zero)
            {
                Images.DestroyRemove(_iblOverrideImage);
                _iblOverrideImage = IntPtr.Zero;
            }
        }

        void CleanUpSunLight()
        {
            if (_sunLight == null)
                return;

            // After disposal the field is nulled, so the next ApplySunLight builds a new light.
            Context.Scene.DetachLight(_sunLight);
            _sunLight.Dispose();
            _sunLight = null;
        }
    }
}
