using System;

namespace FireRender.Types.Data
{
    /// <summary>
    /// Identifies a body across model changes: its own id and its component's id. Equal when
    /// both ids match.
    /// </summary>
    public class BodyTracker : IEquatable<BodyTracker>
    {
        public string Uid { get; set; }
        public string ParentUid { get; set; }

        public BodyTracker()
        {
        }

        public BodyTracker(BodyTracker other)
        {
            Uid = other?.Uid;
            ParentUid = other?.ParentUid;
        }

        public bool Equals(BodyTracker other)
        {
            return other != null && Uid == other.Uid && ParentUid == other.ParentUid;
        }

        public override bool Equals(object obj) => Equals(obj as BodyTracker);

        public override int GetHashCode()
        {
            unchecked
            {
                return (47 * 53 ^ (Uid?.GetHashCode() ?? 0)) * 53 ^ (ParentUid?.GetHashCode() ?? 0);
            }
        }
    }

    /// <summary>
    /// Implemented by the library's caller: brings a tracker's ids up to date with the current
    /// model, e.g. after bodies were renamed or rebuilt.
    /// </summary>
    public interface IBodyTrackerSource
    {
        void UpdateBodyTracker(BodyTracker tracker);
    }
}
