/*
 * Value type for a cubelet position, compared field by field.
 */
namespace CubeData
{
    /// <summary>
    /// A cubelet position on a face.
    /// </summary>
    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override bool Equals(object obj)
        {
            return obj is Point && ((Point)obj).X == X && ((Point)obj).Y == Y;
        }

        public override int GetHashCode()
        {
            // Y goes in the high bits; for coordinates 0 to 65535 this equals the (y << 16) | x
            // key used by Lod0DelayedDiffs.
            return (Y << 16) ^ X;
        }

        public override string ToString()
        {
            return "(" + X + "," + Y + ")";
        }
    }
}
