/*
 * Checks the calibration tool: setting image size, Z range and lighting, and refusing bad layer
 * settings. It covers compensating whole-cycle phase jumps layer by layer outward from the
 * reference, and calibrating with either fitting source and per independent grid. It also covers
 * keeping one parameter set per unwrapping solution, verifying, and exporting per-pixel phase and
 * height. In the flat fixtures, the five arguments are the averages of layers 0 to 4, as the
 * expected messages show.
 */
using System;
using System.IO;
using System.Linq;
using PrineVia.Calibration3D;
using PrineVia.CommonElement;
using Xunit;

namespace PrineVia.Calibration3D.Tests
{
    public class Cali3DToolTests
    {
        [Fact]
        public void SetsUpHardwareLayersLightingAndCurrentLayer()
        {
            // Z from -750 to 750 gives 11 layers by default.
            Cali3DTool tool = new Cali3DTool(64, 48, -750, 750, new LightingPMP3DType[] { LightingPMP3DType.X, LightingPMP3DType.Y });
            Assert.Equal(11, tool.FittingLayerCount);

            tool.CurrentFittingLayerIndex = 10;

            // Fewer layers further apart: 5 x 200 fits the new range, 11 x 200 would not.
            tool.UpdateHardwareParm(100, 60, -500, 500, new LightingPMP3DType[] { LightingPMP3DType.X, LightingPMP3DType.Y });
            // A layer update resets the current layer to layer 0.
            tool.UpdateFittingLayerParm(5, 200);
            Assert.Same(tool.FittingLayerColl[0], tool.CurrentFittingLayer);
            tool.UpdateFittingLayerParm(5, 90);
            tool.CurrentPMP3DLighting = LightingPMP3DType.Y;
            tool.CurrentFittingLayerIndex = 4;

            // With 5 layers the reference is the middle one, index 2, and the image size follows
            // the last hardware update.
            Assert.Equal(new[] { 5, 90, 100, 60, 2 }, new[] { tool.FittingLayerCount, tool.FittingLayerDist, tool.FovWidth, tool.FovHeight, tool.RefFittingLayerIndex });
            // The point maximums equal the new 100 x 60 image size.
            Assert.Equal(new[] { 200, 20, 12, 100, 60, 2 }, new[] { tool.FittingLayerDistMax, tool.FittingPointColsMin, tool.FittingPointRowsMin, tool.FittingPointColsMax, tool.FittingPointRowsMax, tool.SamplingStepToGetPhaseAvgMAX });
            Assert.Same(tool.FittingLayerColl[4], tool.CurrentFittingLayer);
            // Layer maps are resized to the new 100 x 60 image.
            Assert.Equal(100 * 60, tool.CurrentFittingLayer.UnwrappedPhase.Length);
            // Lighting Y is the second in the array, so its set is Cali3DParmArr[1].
            Assert.Same(tool.Cali3DParmArr[1].PhaseToHeightParmList, tool.PhaseToHeightParmList);
            Assert.Equal("SPSDRNCP_K2_R1_C1_IF", tool.UnwrappingSettings.Cali3dSolutionDescription);
        }

        [Fact]
        public void LayerSettingsLightingAndIndexOutOfRangeAreRefused()
        {
            Cali3DTool tool = new Cali3DTool(8, 6, -750, 750, new LightingPMP3DType[] { LightingPMP3DType.X });
            // Each of these is refused: an even count, a count under 3, a span past the Z range,
            // and a distance below 1. Seventeen layers 100 apart span 1600 um of a 1500 um range.
            // A lighting not given to the tool and an index outside the layers are refused too.
            Assert.Contains("must be odd", Assert.Throws<ArgumentException>(() => tool.UpdateFittingLayerParm(4, 100)).Message);
            Assert.Contains("not less than 3", Assert.Throws<ArgumentException>(() => tool.UpdateFittingLayerParm(1, 100)).Message);
            Assert.Contains("Z axis range", Assert.Throws<ArgumentException>(() => tool.UpdateFittingLayerParm(17, 100)).Message);
            Assert.Contains("cannot less than 1", Assert.Throws<ArgumentException>(() => tool.UpdateFittingLayerParm(5, 0)).Message);
            Assert.Throws<ArgumentException>(() => tool.CurrentPMP3DLighting = LightingPMP3DType.RED);
            Assert.Throws<ArgumentException>(() => tool.CurrentFittingLayerIndex = tool.FittingLayerCount);
            Assert.Throws<ArgumentException>(() => tool.CurrentFittingLayerIndex = -1);
            // The refused calls leave the earlier settings in place.
            Assert.Equal(new[] { 11, 100, 0 }, new[] { tool.FittingLayerCount, tool.FittingLayerDist, tool.CurrentFittingLayerIndex });
        }

        [Fact]
        public void CompensatesCycleJumpsAboveTheReferenceFromTheAdjustedNeighbour()
        {
            // Reference layer 2 holds 10. Layer 1 at 9 is below it, so 2 pi is added (count 1,
            // giving 15.28). Layer 0 at 30 is then 14.7 above that, so two cycles come off (count
            // -2, giving 17.43). Layers 3 and 4 already fall, so they stay at 0.
            Cali3DTool tool = Calibration.MakeFlatTool(30, 9, 10, 5, 1);

            tool.AutoCompensateCyclePhase();
            tool.VerifyCompensatedUnwrappedPhaseAvg();

            Assert.Equal(new[] { -2, 1, 0, 0, 0 }, tool.FittingLayerColl.Select(layer => layer[0]));
            Assert.Equal(30 - 4 * Math.PI, tool.FittingLayerColl[0].CompensatedUnwrappedPhaseAvg[0], 4);
            Assert.Equal(9 + 2 * Math.PI, tool.FittingLayerColl[1].CompensatedUnwrappedPhaseAvg[0], 4);
        }

        [Fact]
        public void AutoCompensateCyclePhase_WalksBelowTheReferenceThroughEachBranch()
        {
            // Layer 3 is more than 2 pi below the reference, layer 4 above layer 3, layer 1 within.
            Cali3DTool tool = Calibration.MakeFlatTool(12, 11, 10, 1, 8);

            tool.AutoCompensateCyclePhase();
            tool.VerifyCompensatedUnwrappedPhaseAvg();

            Assert.Equal(new[] { 0, 0, 0, 1, -1 }, tool.FittingLayerColl.Select(layer => layer[0]));
            Assert.Equal(8 - 2 * Math.PI, tool.FittingLayerColl[4].CompensatedUnwrappedPhaseAvg[0], 4);
        }

        [Fact]
        public void VerifyCompensatedUnwrappedPhaseAvg_RefusesAnEqualPairAndADropAbove2Pi()
        {
            // No compensation runs here: layers 2 and 3 both at 10 fail the strict fall, and 20
            // over 11 is more than 2 pi.
            Exception equal = Assert.Throws<ArgumentException>(() => Calibration.MakeFlatTool(12, 11, 10, 10, 9).VerifyCompensatedUnwrappedPhaseAvg());
            Assert.Contains("average phase[10] of the fitting layer[index: 2]\nmust be above\naverage phase[10] of the fitting layer[index: 3]", equal.Message);

            Exception drop = Assert.Throws<ArgumentException>(() => Calibration.MakeFlatTool(20, 11, 10, 9, 8).VerifyCompensatedUnwrappedPhaseAvg());
            Assert.Contains("average phase[20] of the fitting layer[index: 0]\ncan not be 2PI more than\naverage phase[11]", drop.Message);
        }

        [Theory]
        [InlineData(Cali3DTool.FittingDataSourceType.FittingSurface)]
        [InlineData(Cali3DTool.FittingDataSourceType.RawData)]
        public void CalibratesTheCurrentLightingFromAllLayers(Cali3DTool.FittingDataSourceType source)
        {
            // Both sources must recover heights to two decimals at heights between the layers.
            Cali3DTool tool = Calibration.MakeTool(source);
            tool.AutoCompensateCyclePhase();

            tool.CalibrateCurrentPMP3DLighiting();

            Cali3DParm parm = Calibration.CurrentParm(tool);
            Assert.Equal(Cali3DParm.StateInfo.Success, parm.CaliParmStateInfo);
            Assert.Equal(150, parm.GetHeightFromPhase(7, 5, Calibration.Phase(7, 5, 150), 0), 2);
            Assert.Equal(-50, parm.GetHeightFromPhase(0, 3, Calibration.Phase(0, 3, -50), 0), 2);
            // Index 47 is (7, 5) in the 8-wide image, and the phase range runs from the -200
            // target to the 200 target. The reference phase at index 10, pixel (2, 1), is the
            // height-0 phase.
            Assert.Equal(Calibration.Phase(7, 5, -200), parm.PhaseToHeightParmList[0].MinPhase[47], 4);
            Assert.Equal(Calibration.Phase(7, 5, 200), parm.PhaseToHeightParmList[0].MaxPhase[47], 4);
            Assert.Equal(Calibration.Phase(2, 1, 0), parm.PhaseToHeightParmList[0].UnwrappedPhaseRef[10], 4);
        }

        [Fact]
        public void CalibrateCurrentPMP3DLighiting_FitsEachIndependentGridWithItsOwnCycles()
        {
            // Only the bottom right grid of layer 0 is a cycle off.
            Cali3DTool tool = Calibration.MakeTool(Cali3DTool.FittingDataSourceType.FittingSurface, "SPSDRNCP_K2_R2_C2_IT", 4, 3);
            tool.AutoCompensateCyclePhase();

            tool.CalibrateCurrentPMP3DLighiting();

            Assert.Equal(new[] { 0, 0, 0, -1 }, Enumerable.Range(0, 4).Select(grid => tool.FittingLayerColl[0][grid]));
            Cali3DParm parm = Calibration.CurrentParm(tool);
            // (1, 1) in the top left grid and (6, 4) in the bottom right grid both give 120.
            Assert.Equal(120, parm.GetHeightFromPhase(1, 1, Calibration.Phase(1, 1, 120), 0), 2);
            Assert.Equal(120, parm.GetHeightFromPhase(6, 4, Calibration.Phase(6, 4, 120), 0), 2);
        }

        [Fact]
        public void KeepsOneParameterSetPerUnwrappingSolution()
        {
            Cali3DTool tool = Calibration.MakeCalibratedTool();
            int index;

            // A new description adds entry 1 and returns its index. The old description then
            // returns 0 without adding a third entry, and the index table keeps both keys.
            tool.UnwrappingSettings.SetCali3dSolution("OTHER_K1_R2_C2_IT");
            tool.PrepareCorrespondingPhaseToHeightParm(out index);
            Assert.Equal(1, index);
            Assert.Equal("OTHER_K1_R2_C2_IT", tool.PhaseToHeightParmList[1].Description);

            tool.UnwrappingSettings.SetCali3dSolution("SPSDRNCP_K2_R1_C1_IF");
            tool.PrepareCorrespondingPhaseToHeightParm(out index);
            Assert.Equal(0, index);
            Assert.Equal(2, tool.PhaseToHeightParmList.Count);
            Assert.Equal(2, Calibration.CurrentParm(tool).PhaseToHeightParmIndexHt.Count);
        }

        [Fact]
        public void VerifiesTheCurrentLightingsCalibrationAndTheImageSize()
        {
            Cali3DTool tool = Calibration.MakeCalibratedTool();

            // Sizes off by one in either direction are named in the message; Y was never
            // calibrated, so verifying it throws.
            tool.VerifyCurrentPMP3DLightingCaliParm();
            Calibration.CurrentParm(tool).VerifyImageSize(8, 6);

            Assert.Contains("Width[9]", Assert.Throws<ArgumentException>(() => Calibration.CurrentParm(tool).VerifyImageSize(9, 6)).Message);
            Assert.Contains("Height[5]", Assert.Throws<ArgumentException>(() => Calibration.CurrentParm(tool).VerifyImageSize(8, 5)).Message);
            tool.CurrentPMP3DLighting = LightingPMP3DType.Y;
            Assert.Throws<ArgumentException>(() => tool.VerifyCurrentPMP3DLightingCaliParm());
        }

        [Fact]
        public void ExportsPhaseAndHeightOfSamplePixelsAndAppends()
        {
            Cali3DTool tool = Calibration.MakeCalibratedTool();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            tool.ExportPhaseHeightFromSpecifiedPixels(folder, "export.csv");
            string[] lines = File.ReadAllLines(Path.Combine(folder, "export.csv"));

            // All 8 x 6 pixels are sample pixels here: one line a layer and a blank line each.
            Assert.Equal(2 + 48 * 6, lines.Length);
            Assert.Equal("x,y,Phase,Height", lines[1]);
            Assert.Equal(string.Format("7,5,{0},200", (double)tool.FittingLayerColl[4].CompensatedUnwrappedPhaseFromFitting[47]), lines[lines.Length - 2]);

            // A second export appends rather than replaces, doubling the line count.
            tool.ExportPhaseHeightFromSpecifiedPixels(folder, "export.csv");
            Assert.Equal(2 * lines.Length, File.ReadAllLines(Path.Combine(folder, "export.csv")).Length);
            Directory.Delete(folder, true);
        }
    }
}
