/*
 * Checks how a fitting layer averages unwrapped phase per grid, shifts each grid by a whole number
 * of 2π steps set through its indexer, validates that indexer and reports phase shifts in degrees.
 * Settings must be attached with SetUnwrappingSettings before the indexer can be used.
 */
using System;
using System.Linq;
using PrineVia.Algorithm3D;
using PrineVia.Calibration3D;
using Xunit;

namespace PrineVia.Calibration3D.Tests
{
    public class FittingLayerTests
    {
        [Fact]
        public void AveragesTheUnwrappedPhaseOverTheWholeImage()
        {
            Cali3DTool tool = Calibration.MakeFlatTool(3, 2, 1);
            FittingLayer layer = tool.FittingLayerColl[0];
            // The four values sum to 12, so the layer stores a single average of 3 for the whole
            // image.
            layer.UnwrappedPhase = new float[] { 1, 2, 3, 6 };

            layer.CalcUnwrappedPhaseAvg();

            Assert.Equal(new float[] { 3 }, layer.UnwrappedPhaseAvg);
        }

        [Fact]
        public void IndependentGridsShareBoundsWithTheRemainderInTheLastRowAndColumn()
        {
            // 10 x 7 pixels in 2 x 3 grids: rows 0-2 and 3-6, columns 0-2, 3-5 and 6-9.
            UnwrappingSettings settings = new UnwrappingSettings();
            settings.SetCali3dSolution("SPSDRNCP_K2_R2_C3_IT");
            FittingLayer layer = new FittingLayer(10, 7);
            layer.SetUnwrappingSettings(settings);
            // Pixel p holds the value p, so the pixel at row r and column c holds 10r + c. Each
            // grid mean is then 10 times its mean row plus its mean column.
            layer.UnwrappedPhase = Enumerable.Range(0, 70).Select(p => (float)p).ToArray();

            layer.CalcUnwrappedPhaseAvg();
            for (int grid = 0; grid < 6; grid++)
            {
                // Grid k gets the integer k, and compensation adds 2π times that value to every
                // pixel of grid k and to its average.
                layer[grid] = grid;
            }

            layer.CompensateUnwrappedPhases();

            // For example, the last grid covers rows 3-6 and columns 6-9, which gives 10 × 4.5 +
            // 7.5 = 52.5.
            Assert.Equal(new float[] { 11, 14, 17.5f, 46, 49, 52.5f }, layer.UnwrappedPhaseAvg);
            Assert.Equal(52.5 + 10 * Math.PI, layer.CompensatedUnwrappedPhaseAvg[5], 4);
            // Pixels 22 and 23 lie on either side of the first column boundary, and 29 and 30 on
            // either side of the row boundary. Pixel 69 is the last pixel and lies in grid 5.
            int[] pixels = { 22, 23, 29, 30, 69 };
            double[] expected = { 22, 23 + 2 * Math.PI, 29 + 4 * Math.PI, 30 + 6 * Math.PI, 69 + 10 * Math.PI };
            for (int i = 0; i < pixels.Length; i++)
            {
                Assert.Equal(expected[i], layer.CompensatedUnwrappedPhase[pixels[i]], 3);
            }
        }

        [Fact]
        public void Indexer_RefusesALayerWithoutSettingsAndAnIndexOutOfRange()
        {
            FittingLayer layer = new FittingLayer(2, 2);
            Assert.Contains("UnwrappingSettings is null", Assert.Throws<ArgumentException>(() => layer[0]).Message);
            Assert.Throws<ArgumentException>(() => layer[0] = 1);

            // A tool built with one lighting type gives settings with a single 1 × 1 grid, so only
            // index 0 is accepted.
            layer.SetUnwrappingSettings(new Cali3DTool(2, 2, -750, 750, new[] { PrineVia.CommonElement.LightingPMP3DType.X }).UnwrappingSettings);
            Assert.Contains("index[5] must be in [0, unwrapping rows:1 * columns:1]", Assert.Throws<ArgumentException>(() => layer[5]).Message);
            Assert.Contains("index[-1] must be in [0, unwrapping rows:1 * columns:1]", Assert.Throws<ArgumentException>(() => layer[-1] = 1).Message);
        }

        [Fact]
        public void ReadsThePhaseShiftsInDegrees()
        {
            FittingLayer layer = new FittingLayer(2, 2);
            // Shifts are given in radians and read back as degrees in the range 0 to 360, so -π/2
            // reads as 270.
            layer.PhaseShifts = new float[] { 1, (float)(-Math.PI / 2), 0, (float)Math.PI, (float)(Math.PI / 2) };

            // The comparison is exact, so one radian must come back as 57.296, already rounded to
            // three decimals.
            Assert.Equal(new[] { 57.296, 270, 0, 180, 90 }, new[] { layer.PhaseShift1st, layer.PhaseShift2nd, layer.PhaseShift3rd, layer.PhaseShift4th, layer.PhaseShift5th });
        }
    }
}
