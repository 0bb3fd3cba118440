using System;
using System.Collections.Generic;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class DecalSequence
    {
        public string Id;
        public IntPtr Shader;
        public List<int> Indices { get; }
        public List<DecalShaders> Decals { get; } = new List<DecalShaders>();

        public DecalSequence(string id, List<int> indices)
        {
            Id = id;
            Indices = indices;
        }

        /// <summary>
        /// Gets the DecalShaders container for index. Will add empty DecalShaders as needed.
        /// </summary>
        /// <param name="index"></param>
        public DecalShaders GetDecalShaders(int index)
        {
            while (Decals.Count <= index)
            {
                Decals.Add(new DecalShaders());
            }

            return Decals[index];
        }
    }
}
