/*
 * Exercises the fitting and matrix helpers on flat row-major arrays. It covers a plane fit z = A·x
 * + B·y + C, a quadratic surface fit over a sampled image, and CvMatTool's extreme search, range
 * mapping and byte clamping.
 */
using System;
using System.Linq;
using PrineVia.MathLib;
using PrineVia.MathLib.Geometry;
using Xunit;

namespace PrineVia.Calibration3D.Tests
{
    public class MathLibTests
    {
        [Fact]
        public void Plane3D64_RecoversKnownCoefficientsAndRefusesPointsThatFixNoPlane()
        {
            double[] x = { 1, 2, 3, 5 };
            double[] y = { 1, 4, 9, 25 };
            Plane3D64 plane = new Plane3D64();

            // The heights come exactly from z = 2x + 0.5y + 1, so the fit must return those
            // coefficients once rounded to nine decimals.
            plane.FitFrom(x, y, x.Select((v, i) => 2 * v + 0.5 * y[i] + 1).ToArray());

            Assert.Equal(new[] { 2, 0.5, 1 }, new[] { Math.Round(plane.ParmA, 9), Math.Round(plane.ParmB, 9), Math.Round(plane.ParmC, 9) });
            // Two points, or points whose y is always 2x and so lie on one line, leave the plane
            // undetermined and both throw.
            Assert.Throws<ArgumentException>(() => plane.FitFrom(new double[] { 1, 2 }, new double[] { 1, 4 }, new double[] { 0, 0 }));
            Assert.Throws<ArgumentException>(() => plane.FitFrom(x, x.Select(v => 2 * v).ToArray(), y));
        }

        [Fact]
        public void Surface3D64_RecoversAKnownSurfaceAndRefusesTooFewSamples()
        {
            Func<int, int, double> z = (x, y) => 1 + 2 * x + 3 * y + 0.5 * x * x - 0.25 * x * y + 0.1 * y * y;
            // Pixel p sits at column p % 9 and row p / 9 of a 9 × 7 image. Its height comes from a
            // quadratic with six terms, so an exact fit reproduces z at any grid point.
            float[] data = Enumerable.Range(0, 9 * 7).Select(p => (float)z(p % 9, p / 9)).ToArray();
            Surface3D64 surface = new Surface3D64();

            surface.FitFromSamplesRectArea(data, 9, 7, 4, 3);
            Assert.Equal(z(8, 6), surface.GetHeight(8, 6), 3);
            Assert.Equal(z(3, 2), surface.GetHeight(3, 2), 3);

            // Arguments far larger than the image are still accepted and still fit the surface.
            surface.FitFromSamplesRectArea(data, 9, 7, 100, 100);
            Assert.Equal(z(5, 1), surface.GetHeight(5, 1), 3);
            Assert.Throws<ArgumentException>(() => surface.FitFromSamplesRectArea(data, 9, 7, 9, 2));
            Assert.Throws<ArgumentException>(() => surface.FitFromSamplesRectArea(data, 2, 7, 9, 7));
        }

        [Fact]
        public void CvMatTool_FindsExtremesMapsToARangeAndClampsToBytes()
        {
            double minVal, maxVal;
            int minRow, minCol, maxRow, maxCol;
            CvMatTool.MinMaxLoc(new double[] { 4, -1, 7, 3, 9, -1 }, 2, 3, out minVal, out minRow, out minCol, out maxVal, out maxRow, out maxCol);
            // The 2 × 3 array is row-major. The first -1, at index 1 (row 0, column 1), is
            // reported rather than the later one, and 9 at index 4 is row 1, column 1.
            Assert.Equal(new double[] { -1, 0, 1, 9, 1, 1 }, new double[] { minVal, minRow, minCol, maxVal, maxRow, maxCol });

            // The input range 1..5 is stretched onto 0..255, so 3 maps to (3 - 1) / 4 × 255 =
            // 127.5 and 2 maps to 63.75.
            Assert.Equal(new float[] { 0, 127.5f, 255, 63.75f }, CvMatTool.LinearMappingInRange(new float[] { 1, 3, 5, 2 }, 2, 2, 0, 255));
            // When all the values are equal the input span is zero, and every value maps to the
            // lower bound.
            Assert.Equal(new float[] { 10, 10 }, CvMatTool.LinearMappingInRange(new float[] { 4, 4 }, 1, 2, 10, 20));
            // Values are clamped to 0..255 and then rounded, so 12.6 becomes 13 and 0.5001 becomes
            // 1.
            Assert.Equal(new byte[] { 0, 13, 255, 1 }, CvMatTool.ToByte(new float[] { -3, 12.6f, 300, 0.5001f }, 2, 2));
        }
    }
}
