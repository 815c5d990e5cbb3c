/*
 * Fits the plane z = A*x + B*y + C to points by least squares and keeps A, B and C in public
 * fields. FitFrom checks the input, takes the means of x, y and z, sums products of the centred
 * values, solves the two-by-two normal equations for the slopes, then gets the offset from the
 * means. Both checks throw before any field is written, so a failed fit leaves the previous plane
 * in place.
 */
using System;
using System.Reflection;

namespace PrineVia.MathLib.Geometry
{
    /// <summary>
    /// Plane z = ParmA * x + ParmB * y + ParmC.
    /// </summary>
    public class Plane3D64
    {
        public double ParmA;
        public double ParmB;
        public double ParmC;

        /// <summary>
        /// Least-squares fit to the points (x[i], y[i], z[i]).
        /// </summary>
        public void FitFrom(double[] x, double[] y, double[] z)
        {
            if (null == x || null == y || null == z || x.Length < 3 || x.Length != y.Length || x.Length != z.Length)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    "At least 3 points with x, y and z of the same count are needed!"));
            }

            // Centred sums keep the normal equations well conditioned.
            double xAvg = 0, yAvg = 0, zAvg = 0;
            // Each value is divided by the count as it is added, so the sums are already averages.
            for (int i = 0; i < x.Length; i++)
            {
                xAvg += x[i] / x.Length;
                yAvg += y[i] / x.Length;
                zAvg += z[i] / x.Length;
            }

            double sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double dx = x[i] - xAvg, dy = y[i] - yAvg, dz = z[i] - zAvg;
                sxx += dx * dx;
                sxy += dx * dy;
                syy += dy * dy;
                sxz += dx * dz;
                syz += dy * dz;
            }

            // The determinant is 0 when the points lie on one line in x and y.
            double det = sxx * syy - sxy * sxy;
            // The bound is relative to sxx * syy. For example, (0,0), (1,1) and (2,2) give sxx =
            // syy = sxy = 2 and det = 0, so the fit throws.
            if (det <= 1e-12 * sxx * syy)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    "The points fix no single plane!"));
            }

            // Cramer's rule on [sxx sxy; sxy syy][A; B] = [sxz; syz]. For (0,0,1), (1,0,3) and
            // (0,1,2): sxx = syy = 2/3, sxy = -1/3, sxz = 1, syz = 0 and det = 1/3, giving A = 2,
            // B = 1 and C = 1.
            this.ParmA = (sxz * syy - syz * sxy) / det;
            this.ParmB = (syz * sxx - sxz * sxy) / det;
            // The fitted plane passes through the centroid of the points.
            this.ParmC = zAvg - this.ParmA * xAvg - this.ParmB * yAvg;
        }
    }
}
