/*
 * A flat, float-based description of a decal for export: image names, mask and bump flags, scale
 * and offset, an origin with Z and X axis vectors, and material values. DecalDescriptions collects
 * these in a list and serializes the whole collection to JSON with Newtonsoft.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FireRender.Types.Data
{
    public class DecalDescription
    {
        public string Name;
        public string ColorImage;
        public string MaskImage;
        public string BumpImage;
        public bool UseMaskAlpha;
        public bool InvertMask;
        public bool BumpIsNormal;
        public bool Repeat;
        public float ScaleX;
        public float ScaleY;
        public float OffsetX;
        public float OffsetY;
        public float OriginX;
        public float OriginY;
        public float OriginZ;
        public float ZAxisX;
        public float ZAxisY;
        public float ZAxisZ;
        public float XAxisX;
        public float XAxisY;
        public float XAxisZ;
        public float Threshold;
        public float Opacity;
        public float Reflectivity;
        public float Roughness;
        public float Emissive;
        public float BumpScale;
    }

    public class DecalDescriptions
    {
        public List<DecalDescription> Decals = new List<DecalDescription>();

        public void AddDescription(DecalDescription description)
        {
            Decals.Add(description);
        }

        /// <summary>
        /// Serializes the wrapper object, so the JSON is an object holding a Decals array rather
        /// than a bare array.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
