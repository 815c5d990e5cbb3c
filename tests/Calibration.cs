/*
 * Builds Cali3DTool objects whose layers hold synthetic unwrapped phases from a known formula, for
 * tests to check against. MakeTool fills every layer pixel by pixel and can shift part of layer 0
 * by a whole cycle. MakeCalibratedTool then runs cycle compensation and calibration in that order.
 * MakeFlatTool gives each layer one constant phase, and CurrentParm reads the parameters of the
 * current lighting.
 */
using System;
using PrineVia.Calibration3D;
using PrineVia.CommonElement;

namespace PrineVia.Calibration3D.Tests
{
    /// <summary>
    /// Layers as a calling program fills them: 8 x 6 pixels, 5 layers 100 um apart, layer i at
    /// Z = (i - 2) * 100, the target's height -Z, and a phase that grows with that height.
    /// </summary>
    internal static class Calibration
    {
        internal static double Phase(int col, int row, double height)
        {
            // The terms are a base of 10, a parabola in the column centred on column 4, a slope in
            // the row, and a height gain that rises with the column. For example, column 0, row 1
            // and height 100 give 10 + 0.16 + 0.02 + 0.5 = 10.68.
            return 10 + 0.01 * (col - 4) * (col - 4) + 0.02 * row + height * 0.005 * (1 + col / 16.0);
        }

        /// <summary>
        /// Pixels of layer 0 from column offCol and row offRow on are one cycle off.
        /// </summary>
        internal static Cali3DTool MakeTool(Cali3DTool.FittingDataSourceType source, string description = null, int offCol = 0, int offRow = 0)
        {
            // The width 8 must match the p % 8 and p / 8 used below to split a pixel index into
            // column and row.
            Cali3DTool tool = new Cali3DTool(8, 6, -750, 750, new LightingPMP3DType[] { LightingPMP3DType.X, LightingPMP3DType.Y }, 5, 100);
            tool.FittingDataSource = source;
            tool.FittingPointCols = tool.FittingPointColsMax;
            tool.FittingPointRows = tool.FittingPointRowsMax;
            if (null != description)
            {
                // Without a description, the tool's own settings stay unchanged.
                tool.UnwrappingSettings.SetCali3dSolution(description);
            }

            for (int i = 0; i < tool.FittingLayerCount; i++)
            {
                FittingLayer layer = tool.FittingLayerColl[i];
                layer.SetUnwrappingSettings(tool.UnwrappingSettings);
                layer.LayerHeight = (i - tool.RefFittingLayerIndex) * tool.FittingLayerDist;
                for (int p = 0; p < layer.UnwrappedPhase.Length; p++)
                {
                    // With the default offCol = 0 and offRow = 0, every pixel of layer 0 is
                    // shifted.
                    bool off = (0 == i && p % 8 >= offCol && p / 8 >= offRow);
                    // The target height is the negative of the layer's Z.
                    layer.UnwrappedPhase[p] = (float)(Phase(p % 8, p / 8, -layer.LayerHeight) + (off ? 2 * Math.PI : 0));
                }

                // The averages are taken only after every pixel of the layer is written.
                layer.CalcUnwrappedPhaseAvg();
                layer.CalcCompensatedUnwrappedPhaseAvg();
            }

            return tool;
        }

        internal static Cali3DTool MakeCalibratedTool()
        {
            Cali3DTool tool = MakeTool(Cali3DTool.FittingDataSourceType.FittingSurface);
            // Cycle compensation runs before calibration.
            tool.AutoCompensateCyclePhase();
            tool.CalibrateCurrentPMP3DLighiting();
            return tool;
        }

        /// <summary>
        /// A tool of 2 x 2 pixels whose layers have the given flat phases.
        /// </summary>
        internal static Cali3DTool MakeFlatTool(params float[] phases)
        {
            Cali3DTool tool = new Cali3DTool(2, 2, -750, 750, new LightingPMP3DType[] { LightingPMP3DType.X }, phases.Length, 100);
            for (int i = 0; i < phases.Length; i++)
            {
                tool.FittingLayerColl[i].SetUnwrappingSettings(tool.UnwrappingSettings);
                for (int p = 0; p < 4; p++)
                {
                    // All four pixels get the same value.
                    tool.FittingLayerColl[i].UnwrappedPhase[p] = phases[i];
                }

                tool.FittingLayerColl[i].CalcUnwrappedPhaseAvg();
                tool.FittingLayerColl[i].CalcCompensatedUnwrappedPhaseAvg();
            }

            return tool;
        }

        internal static Cali3DParm CurrentParm(Cali3DTool tool)
        {
            // The table maps the current lighting to an index into Cali3DParmArr, which is cast to
            // int.
            return tool.Cali3DParmArr[(int)tool.Cali3DParmIndexHt[tool.CurrentPMP3DLighting]];
        }
    }
}
