using System;
using System.Reflection;

namespace PrineVia.MathLib.Geometry
{
    /// <summary>
    /// Second-order surface z = a + b*x + c*y + d*x^2 + e*x*y + f*y^2, x the column and y the row.
    /// </summary>
    public class Surface3D64
    {
        // Coefficients a to f over the scaled coordinates u = (x - _xMid) / _xMid, v likewise,
        // which keep the normal equations well conditioned.
        private double[] _parm = new double[6];
        private double _xMid = 1;
        private double _yMid = 1;

        /// <summary>
        /// Least-squares fit to xSampleCount x ySampleCount samples spread evenly over the
        /// width x height row-major data, from the first to the last column and row.
        /// </summary>
        public void FitFromSamplesRectArea(float[] data, int width, int height, int xSampleCount, int ySampleCount)
        {
            xSampleCount = Math.Min(xSampleCount, width);
            ySampleCount = Math.Min(ySampleCount, height);
            // Three columns and three rows are the least that fix every term.
            if (xSampleCount < 3 || ySampleCount < 3)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    string.Format("Sample count[{0} x {1}] must be at least 3 x 3!", xSampleCount, ySampleCount)));
            }

            this._xMid = (width - 1) / 2.0;
            this._yMid = (height - 1) / 2.0;

            // Normal equations, with the right-hand side in column 6.
            double[,] m = new double[6, 7];
            for (int i = 0; i < ySampleCount; i++)
            {
                int y = (int)Math.Round(i * (height - 1.0) / (ySampleCount - 1));
                for (int j = 0; j < xSampleCount; j++)
                {
                    int x = (int)Math.Round(j * (width - 1.0) / (xSampleCount - 1));
                    double[] terms = this.GetTerms(x, y);
                    for (int r = 0; r < 6; r++)
                    {
                        for (int c = 0; c < 6; c++)
                        {
                            m[r, c] += terms[r] * terms[c];
                        }

                        m[r, 6] += terms[r] * data[y * width + x];
                    }
                }
            }

            // Gaussian elimination with partial pivoting.
            for (int col = 0; col < 6; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 6; r++)
                {
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                    {
                        pivot = r;
                    }
                }

                for (int c = 0; c < 7; c++)
                {
                    double temp = m[col, c];
                    m[col, c] = m[pivot, c];
                    m[pivot, c] = temp;
                }

                for (int r = col + 1; r < 6; r++)
                {
                    double factor = m[r, col] / m[col, col];
                    for (int c = col; c < 7; c++)
                    {
                        m[r, c] -= factor * m[col, c];
                    }
                }
            }

            for (int r = 5; r >= 0; r--)
            {
                double sum = m[r, 6];
                for (int c = r + 1; c < 6; c++)
                {
                    sum -= m[r, c] * this._parm[c];
                }

                this._parm[r] = sum / m[r, r];
            }
        }

        /// <summary>
        /// The fitted surface at column x, row y.
        /// </summary>
        public double GetHeight(int x, int y)
        {
            double[] terms = this.GetTerms(x, y);
            double height = 0;
            for (int i = 0; i < 6; i++)
            {
                height += this._parm[i] * terms[i];
            }

            return height;
        }

        private double[] GetTerms(int x, int y)
        {
            double u = (x - this._xMid) / this._xMid;
            double v = (y - this._yMid) / this._yMid;
            return new double[] { 1, u, v, u * u, u * v, v * v };
        }
    }
}
