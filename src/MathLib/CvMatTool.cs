using System;

namespace PrineVia.MathLib
{
    /// <summary>
    /// Operations on row-major matrices held in flat arrays.
    /// </summary>
    public static class CvMatTool
    {
        /// <summary>
        /// Smallest and largest value of rows x cols data, and the first place of each.
        /// </summary>
        public static void MinMaxLoc(double[] data, int rows, int cols, out double minVal, out int minRow, out int minCol, out double maxVal, out int maxRow, out int maxCol)
        {
            int minIdx = 0;
            int maxIdx = 0;
            for (int i = 1; i < rows * cols; i++)
            {
                if (data[i] < data[minIdx])
                {
                    minIdx = i;
                }

                if (data[i] > data[maxIdx])
                {
                    maxIdx = i;
                }
            }

            minVal = data[minIdx];
            minRow = minIdx / cols;
            minCol = minIdx % cols;
            maxVal = data[maxIdx];
            maxRow = maxIdx / cols;
            maxCol = maxIdx % cols;
        }

        /// <summary>
        /// Maps the smallest value to lower and the largest to upper, the rest linearly between;
        /// equal values all become lower.
        /// </summary>
        public static float[] LinearMappingInRange(float[] data, int rows, int cols, float lower, float upper)
        {
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = 0; i < rows * cols; i++)
            {
                min = Math.Min(min, data[i]);
                max = Math.Max(max, data[i]);
            }

            double scale = (max > min) ? (upper - lower) / ((double)max - min) : 0;
            float[] result = new float[rows * cols];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (float)(lower + (data[i] - min) * scale);
            }

            return result;
        }

        /// <summary>
        /// Each value rounded and held to 0 to 255.
        /// </summary>
        public static byte[] ToByte(float[] data, int rows, int cols)
        {
            byte[] result = new byte[rows * cols];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(data[i])));
            }

            return result;
        }
    }
}
