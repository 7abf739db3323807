using System;

namespace CubeData
{
    /// <summary>
    /// A region of a face, with System.Drawing.Rectangle's meaning.
    /// </summary>
    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The whole face of the given dimension.
        /// </summary>
        public Rectangle(int dimen) : this(0, 0, dimen, dimen)
        {
        }

        /// <summary>
        /// Becomes the overlap with other, or all zeros when there is none.
        /// </summary>
        public void Intersect(Rectangle other)
        {
            int x1 = Math.Max(X, other.X);
            int y1 = Math.Max(Y, other.Y);
            int x2 = Math.Min(X + Width, other.X + other.Width);
            int y2 = Math.Min(Y + Height, other.Y + other.Height);
            if (x2 >= x1 && y2 >= y1)
            {
                this = new Rectangle(x1, y1, x2 - x1, y2 - y1);
            }
            else
            {
                this = new Rectangle(0, 0, 0, 0);
            }
        }
    }
}
