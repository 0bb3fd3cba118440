/*
 * Holds one decal's settings (image paths with their asset locations, placement, size and surface
 * values) together with the list of bodies it is applied to. The constructors either set defaults
 * or deep-copy another decal, including its targets. The target methods find targets by Id. A
 * target with no face ids covers its whole body, while the face overloads keep per-face lists and
 * drop a target once its last face is removed. Equals adds Name and LockRatio on top of
 * RenderEquals, which compares every remaining field and the targets in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FireRender.Types.Common;
using FireRender.Types.Maths;

using Newtonsoft.Json;

using NLog;

namespace FireRender.Types.Data
{
    public class DecalData : IEquatable<DecalData>
    {
        public string Name;
        public AssetLocation ColorImageLocation;
        public string ColorImagePath;
        public AssetLocation MaskImageLocation;
        public string MaskImagePath;
        public AssetLocation BumpImageLocation;
        public string BumpImagePath;
        public bool Repeat;
        public bool MirrorX;
        public bool MirrorY;
        public bool UseMaskAlpha;
        public bool InvertMask;
        public bool BumpIsNormal;
        public double PositionX;
        public double PositionY;
        public double PositionZ;
        public double NormalX;
        public double NormalY;
        public double NormalZ;
        public bool AxisAlign;
        public double Width;
        public double Height;
        public bool LockRatio;
        public double BaseSize;
        public double Scale;
        public double OffsetX;
        public double OffsetY;
        public double Angle;
        public double Depth;
        public double Opacity;
        public double Reflectivity;
        public double Roughness;
        public double Emissive;
        public double BumpScale;

        /// <summary>
        /// Get-only and created with the object, so it is never null. It is filled by the AddTarget
        /// overloads, and the copy constructor deep-copies it.
        /// </summary>
        public List<DecalTarget> Targets { get; } = new List<DecalTarget>();

        #region Computed

        /// <summary>
        /// Excluded from JSON because it is derived on each read from the stored relative path and
        /// its location through SceneSettingsData.GetFullAssetPath.
        /// </summary>
        [JsonIgnore]
        public string FullColorImagePath => SceneSettingsData.GetFullAssetPath(ColorImagePath, ColorImageLocation);

        [JsonIgnore]
        public string FullMaskImagePath => SceneSettingsData.GetFullAssetPath(MaskImagePath, MaskImageLocation);

        [JsonIgnore]
        public string FullBumpImagePath => SceneSettingsData.GetFullAssetPath(BumpImagePath, BumpImageLocation);

        /// <summary>
        /// A decal is valid when it has a positive size and at least one nonzero normal component.
        /// For example, Width 2, Height 1 and normal (0, 0, 0) give false, and the same size with
        /// normal (0, 0, 1) gives true.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => HasSize && (NormalX != 0 || NormalY != 0 || NormalZ != 0);

        [JsonIgnore]
        public bool HasSize => Width > 0 && Height > 0;

        #endregion

        #region Constructors

        /// <summary>
        /// Strings start empty rather than null. Every multiplier (BaseSize, Scale, Depth, Opacity,
        /// BumpScale) starts at 1, so a new decal renders at its image's own size and full
        /// strength.
        /// </summary>
        public DecalData()
        {
            Name = "";
            ColorImagePath = "";
            MaskImagePath = "";
            BumpImagePath = "";

            BumpIsNormal = true;

            LockRatio = true;
            BaseSize = 1;
            Scale = 1;

            Depth = 1;
            Opacity = 1;

            BumpScale = 1;
        }

        /// <summary>
        /// Chains to the default constructor so every other field keeps its default, then sets only
        /// the colour image.
        /// </summary>
        public DecalData(string colorImagePath, AssetLocation colorImageLocation) : this()
        {
            ColorImagePath = colorImagePath;
            ColorImageLocation = colorImageLocation;
        }

        /// <summary>
        /// Does not chain to this(), so every field is copied explicitly; a field added to the
        /// class must also be added here. Each target is copied with the DecalTarget copy
        /// constructor, so changing the copy's targets leaves the source untouched. Passing null
        /// throws.
        /// </summary>
        public DecalData(DecalData other)
        {
            Name = other.Name;

            ColorImageLocation = other.ColorImageLocation;
            ColorImagePath = other.ColorImagePath;
            MaskImageLocation = other.MaskImageLocation;
            MaskImagePath = other.MaskImagePath;
            BumpImageLocation = other.BumpImageLocation;
            BumpImagePath = other.BumpImagePath;
            Repeat = other.Repeat;
            MirrorX = other.MirrorX;
            MirrorY = other.MirrorY;

            UseMaskAlpha = other.UseMaskAlpha;
            InvertMask = other.InvertMask;
            BumpIsNormal = other.BumpIsNormal;

            PositionX = other.PositionX;
            PositionY = other.PositionY;
            PositionZ = other.PositionZ;

            NormalX = other.NormalX;
            NormalY = other.NormalY;
            NormalZ = other.NormalZ;

            AxisAlign = other.AxisAlign;

            Width = other.Width;
            Height = other.Height;

            LockRatio = other.LockRatio;
            BaseSize = other.BaseSize;
            Scale = other.Scale;

            OffsetX = other.OffsetX;
            OffsetY = other.OffsetY;
            Angle = other.Angle;

            Depth = other.Depth;
            Opacity = other.Opacity;
            Reflectivity = other.Reflectivity;
            Roughness = other.Roughness;
            Emissive = other.Emissive;
            BumpScale = other.BumpScale;

            foreach (DecalTarget target in other.Targets)
            {
                Targets.Add(new DecalTarget(target));
            }
        }

        #endregion

        public void UpdateBodyTrackers(IBodyTrackerSource trackerSource)
        {
            Targets.ForEach(t => t.UpdateBodyTracker(trackerSource));
        }

        /// <summary>
        /// Only a location still marked Unknown is resolved. It is looked up from its path, and
        /// both the location and the path are replaced with the values in the returned AssetData,
        /// so already-resolved images are never looked up again.
        /// </summary>
        public void UpdateAssetLocations()
        {
            if (ColorImageLocation == AssetLocation.Unknown)
            {
                AssetData colorImageAsset = SceneSettingsData.GetAssetData(ColorImagePath);
                ColorImageLocation = colorImageAsset.Location;
                ColorImagePath = colorImageAsset.Path;
            }

            if (MaskImageLocation == AssetLocation.Unknown)
            {
                AssetData maskImageAsset = SceneSettingsData.GetAssetData(MaskImagePath);
                MaskImageLocation = maskImageAsset.Location;
                MaskImagePath = maskImageAsset.Path;
            }

            if (BumpImageLocation == AssetLocation.Unknown)
            {
                AssetData bumpImageAsset = SceneSettingsData.GetAssetData(BumpImagePath);
                BumpImageLocation = bumpImageAsset.Location;
                BumpImagePath = bumpImageAsset.Path;
            }
        }

        /// <summary>
        /// Each target's ComponentId becomes parentId and its Id gets the parentId prefix. Calling
        /// this twice prefixes twice.
        /// </summary>
        public void UpdateTargetIds(string parentId)
        {
            Targets.ForEach(t => t.UpdateId(parentId));
        }

        public bool HasTarget(string bodyId)
        {
            return Targets.Any(t => t.Id == bodyId);
        }

        /// <summary>
        /// True only when a target with that body id exists and lists the face. A whole-body target
        /// with no face ids gives false here, unlike IsAppliedToFace.
        /// </summary>
        public bool HasTarget(string bodyId, int faceId)
        {
            DecalTarget target = GetTarget(bodyId);
            return target != null && target.HasFace(faceId);
        }

        /// <summary>
        /// Whole-body add. It returns false for a null tracker, a tracker with a null Uid, or a
        /// body that is already targeted. The new target takes the transform of an existing target
        /// of the same component when there is one, so all bodies of a component share one
        /// placement frame.
        /// </summary>
        public bool AddTarget(string componentId, BodyTracker tracker, string bodyName, Matrix transform)
        {
            if (tracker == null || tracker.Uid == null || Targets.Any(t => t.Id == tracker.Uid))
            {
                return false;
            }

            var target = new DecalTarget(componentId, tracker.Uid, tracker, bodyName, GetTargetTransform(componentId, transform));
            Targets.Add(target);
            return true;
        }

        /// <summary>
        /// Face-level add. It creates the target on first use with the same transform reuse as the
        /// whole-body overload, then adds the face. It returns false only for a bad tracker or a
        /// face already listed. A new target plus a new face gives true.
        /// </summary>
        public bool AddTarget(string componentId, BodyTracker tracker, string bodyName, int faceId, Matrix transform)
        {
            if (tracker == null || tracker.Uid == null)
            {
                return false;
            }

            DecalTarget target = GetTarget(tracker.Uid);
            if (target == null)
            {
                target = new DecalTarget(componentId, tracker.Uid, tracker, bodyName, GetTargetTransform(componentId, transform));
                Targets.Add(target);
            }
            else if (target.HasFace(faceId))
            {
                return false;
            }

            return target.AddFace(faceId);
        }

        /// <summary>
        /// An empty face list means the decal covers the whole body, so any faceId matches.
        /// Otherwise the face must be listed.
        /// </summary>
        public bool IsAppliedToFace(string bodyId, int faceId)
        {
            DecalTarget target = GetTarget(bodyId);

            if (target == null)
            {
                return false;
            }

            return !target.HasFaces || target.HasFace(faceId);
        }

        public void RemoveTarget(string bodyId)
        {
            Targets.RemoveAll(t => t.Id == bodyId);
        }

        /// <summary>
        /// When the removal leaves the target with no faces, the target itself is dropped. This
        /// also removes a whole-body target, because its face list is already empty. An unknown
        /// body id is ignored.
        /// </summary>
        public void RemoveTarget(string bodyId, int faceId)
        {
            DecalTarget target = Targets.FirstOrDefault(t => t.Id == bodyId);
            if (target == null)
            {
                return;
            }

            target.RemoveFace(faceId);
            if (!target.HasFaces)
            {
                Targets.Remove(target);
            }
        }

        public void RemoveAllTargets()
        {
            Targets.Clear();
        }

        /// <summary>
        /// Returns the first target whose Id matches, or null when none does.
        /// </summary>
        public DecalTarget GetTarget(string id)
        {
            return Targets.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// Name and LockRatio change no rendered output, so they are checked here but not in
        /// RenderEquals.
        /// </summary>
        public bool Equals(DecalData other)
        {
            return other != null &&
                Name == other.Name &&
                LockRatio == other.LockRatio &&
                RenderEquals(other);
        }

        /// <summary>
        /// Doubles are compared exactly; BaseSize uses Equals, which unlike == treats two NaN
        /// values as equal. Targets are compared in list order using DecalTarget.Equals.
        /// </summary>
        public bool RenderEquals(DecalData other)
        {
            return other != null &&
                ColorImageLocation == other.ColorImageLocation &&
                ColorImagePath == other.ColorImagePath &&
                MaskImageLocation == other.MaskImageLocation &&
                MaskImagePath == other.MaskImagePath &&
                BumpImageLocation == other.BumpImageLocation &&
                BumpImagePath == other.BumpImagePath &&
                Repeat == other.Repeat &&
                MirrorX == other.MirrorX &&
                MirrorY == other.MirrorY &&

                UseMaskAlpha == other.UseMaskAlpha &&
                InvertMask == other.InvertMask &&
                BumpIsNormal == other.BumpIsNormal &&

                PositionX == other.PositionX &&
                PositionY == other.PositionY &&
                PositionZ == other.PositionZ &&

                NormalX == other.NormalX &&
                NormalY == other.NormalY &&
                NormalZ == other.NormalZ &&

                AxisAlign == other.AxisAlign &&

                Width == other.Width &&
                Height == other.Height &&
                BaseSize.Equals(other.BaseSize) &&
                Scale == other.Scale &&

                OffsetX == other.OffsetX &&
                OffsetY == other.OffsetY &&
                Angle == other.Angle &&

                Depth == other.Depth &&
                Opacity == other.Opacity &&
                Reflectivity == other.Reflectivity &&
                Roughness == other.Roughness &&
                Emissive == other.Emissive &&
                BumpScale == other.BumpScale &&

                Targets.SequenceEqual(other.Targets);
        }

        /// <summary>
        /// Uses the stored matrix of the first target already on this component, and falls back to
        /// the supplied transform only when the component has no target yet.
        /// </summary>
        private Matrix GetTargetTransform(string componentId, Matrix transform)
        {
            DecalTarget target = Targets.FirstOrDefault(t => t.ComponentId == componentId);
            return target != null ? target.Transform.Matrix : transform;
        }
    }
}
