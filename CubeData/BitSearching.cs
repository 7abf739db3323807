/*
 * Finds the present cubelet nearest to a point by scanning the face's bit rows in order of
 * vertical distance. For each row, NearestInRow returns the set bit closest to the clamped column,
 * and SearchFace keeps the smallest squared distance seen. The row scan stops as soon as the
 * vertical gap alone can no longer beat the best result.
 */
using System;
using CubeData.Algorithms;

namespace CubeData
{
    public static class BitSearching
    {
        /// <summary>
        /// The present cubelet nearest (straight-line) to from, or null when the face is empty.
        /// Rows are visited outward from from.Y until no nearer cubelet can remain.
        /// </summary>
        public static Point? SearchFace(StandaloneFace face, Point from)
        {
            Raw raw = face.Raw;
            int dimen = raw.Dimen;
            int fx = Math.Min(Math.Max(from.X, 0), dimen - 1);
            int fy = Math.Min(Math.Max(from.Y, 0), dimen - 1);
            Point? best = null;
            long bestDist = long.MaxValue;
            int up = fy;
            int down = fy + 1;
            while (up >= 0 || down < dimen)
            {
                int y;
                // Rows alternate by distance from from.Y, and ties go up: from.Y = 5 visits rows
                // 5, 4, 6, 3, 7 and so on.
                if (down >= dimen || (up >= 0 && from.Y - up <= down - from.Y))
                {
                    y = up--;
                }
                else
                {
                    y = down++;
                }
                long dy = y - from.Y;
                // Rows arrive in non-decreasing |dy|, so once dy squared reaches the best squared
                // distance no later row can win; with a best of 10, the row at dy = 4 (16) ends
                // the search.
                if (dy * dy >= bestDist)
                {
                    break;
                }
                int x = NearestInRow(raw.Data, y * raw.Stride, dimen, fx);
                if (x < 0)
                {
                    continue;
                }
                long dx = x - from.X;
                if (dx * dx + dy * dy < bestDist)
                {
                    bestDist = dx * dx + dy * dy;
                    best = new Point(x, y);
                }
            }
            return best;
        }

        private static int NearestInRow(MMapData data, int row, int dimen, int fx)
        {
            int right = -1;
            for (int x = fx; x < dimen; x++)
            {
                // At a byte boundary an all-zero byte is skipped whole: x += 7 plus the loop's x++
                // lands on the next byte.
                if ((x & 7) == 0 && data[row + (x >> 3)] == 0)
                {
                    x += 7;
                }
                else if ((data[row + (x >> 3)] & (1 << (x & 7))) != 0)
                {
                    right = x;
                    break;
                }
            }
            // A left bit farther than right - fx cannot win, and one at equal distance loses the
            // tie to the right. With fx = 10 and right = 13 the limit is 7, so only bits 9 and 8
            // are tested.
            int limit = right < 0 ? -1 : Math.Max(-1, 2 * fx - right);
            for (int x = fx - 1; x > limit; x--)
            {
                if ((x & 7) == 7 && data[row + (x >> 3)] == 0)
                {
                    x -= 7;
                }
                else if ((data[row + (x >> 3)] & (1 << (x & 7))) != 0)
                {
                    return x;
                }
            }
            return right;
        }
    }
}
