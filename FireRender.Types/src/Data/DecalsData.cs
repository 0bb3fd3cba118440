/*
 * An ordered list of decals with a deep copy constructor. Tracker, asset-location and target-id
 * updates are passed on to each decal in turn. GetChanged, Equals and RenderEquals compare the
 * list index by index, so two lists holding the same decals in a different order are treated as
 * different.
 */
using System;
using System.Collections.Generic;

using FireRender.Types.Common;
using FireRender.Types.Maths;

using NLog;

namespace FireRender.Types.Data
{
    public class DecalsData : IEquatable<DecalsData>
    {
        public List<DecalData> Decals = new List<DecalData>();

        public DecalsData() { }

        public DecalsData(DecalsData other)
        {
            foreach (var decal in other.Decals)
            {
                Decals.Add(new DecalData(decal));
            }
        }

        /// <summary>
        /// Returns each decal of this list that differs, by Equals, from the decal at the same
        /// index in other. Other must hold at least as many decals, otherwise indexing it throws.
        /// Extra decals in other are ignored.
        /// </summary>
        public List<DecalData> GetChanged(DecalsData other)
        {
            var changed = new List<DecalData>();

            for (int i = 0; i < Decals.Count; i++)
            {
                if (!Decals[i].Equals(other.Decals[i]))
                {
                    changed.Add(Decals[i]);
                }
            }

            return changed;
        }

        public void UpdateBodyTrackers(IBodyTrackerSource trackerSource)
        {
            foreach (DecalData decal in Decals)
            {
                decal.UpdateBodyTrackers(trackerSource);
            }
        }

        public void UpdateAssetLocations()
        {
            foreach (DecalData decal in Decals)
            {
                decal.UpdateAssetLocations();
            }
        }

        public void UpdateTargetIds(string parentId)
        {
            Decals.ForEach(d => d.UpdateTargetIds(parentId));
        }

        /// <summary>
        /// The counts must match first, then each pair must match at the same index using
        /// DecalData.Equals, which includes Name and LockRatio.
        /// </summary>
        public bool Equals(DecalsData other)
        {
            if (other == null)
            {
                return false;
            }

            if (Decals.Count != other.Decals.Count)
            {
                return false;
            }

            for (int i = 0; i < Decals.Count; i++)
            {
                if (!Decals[i].Equals(other.Decals[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same walk as Equals but using DecalData.RenderEquals, so differences only in Name or
        /// LockRatio still count as equal here.
        /// </summary>
        public bool RenderEquals(DecalsData other)
        {
            if (other == null)
            {
                return false;
            }

            if (Decals.Count != other.Decals.Count)
            {
                return false;
            }

            for (int i = 0; i < Decals.Count; i++)
            {
                if (!Decals[i].RenderEquals(other.Decals[i]))
                {
                    return false;
                }
            } 

            return true;
        }
    }
}
