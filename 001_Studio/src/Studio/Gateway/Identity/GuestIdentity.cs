/*
 * Base type for the identity of a connected guest, with equality decided only by UniqueID. A null
 * UniqueID never equals anything, so an Unidentified guest never matches any identity, including
 * another Unidentified.
 */
using System;

namespace Studio.Gateway.Identity
{
    public abstract class GuestIdentity: IEquatable<GuestIdentity>
    {
        public abstract string UniqueID { get; }
        public abstract override string ToString();
        public bool Equals(GuestIdentity other)
        {
            if (other == null||UniqueID == null)
            {
                return false;
            }
            return (UniqueID == other.UniqueID);
        }
    }

    public class Unidentified:GuestIdentity
    {
        public override string UniqueID { get { return null; } }
        public override string ToString()
        {
            return "Unidentified";
        }
    }
}
