/*
 * A value pairing a face with the point where it was hit, compared by both members.
 */
using System;

namespace CubeData
{
    public struct FaceHit
    {
        public IFace Face;
        public Point Point;

        public FaceHit(IFace face, Point point)
        {
            Face = face;
            Point = point;
        }

        /// <summary>
        /// Equal only to another FaceHit whose face and point both compare equal; the hash XORs the
        /// same two parts.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FaceHit)
            {
                FaceHit other = (FaceHit)obj;
                return Face.Equals(other.Face) && Point.Equals(other.Point);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return Face.GetHashCode() ^ Point.GetHashCode();
        }

        public override string ToString()
        {
            // Prints the face's FaceIndex rather than the face itself.
            return string.Format("[FaceHit Face={0}, Point={1}]", Face.FaceIndex, Point);
        }
    }
}
