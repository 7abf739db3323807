using CubeData.Algorithms;

namespace CubeData
{
    public static class SubSampledLOD_GeneralOptimised
    {
        public static int CalculateScaled(int count, int subSampleMax)
        {
            if (count == 0)
            {
                return 0;
            }
            if (subSampleMax == 1)
            {
                return 1;
            }
            else
            {
                return ((count - 1) * 14) / (subSampleMax - 1) + 1;
            }
        }
    }
}
