/*
 * Builds made-up unwrapped phase maps for a 64 x 48 camera, calibrates the current lighting from
 * them, prints heights at three pixels, then saves, reloads and exports the result. Each fitting
 * layer gets a height and a full phase map from GetPhase before its averages are computed. Cycle
 * compensation must then run on those averages before calibration. The parameter set is read from
 * the tool only after CalibrateCurrentPMP3DLighiting. Any exception prints its message and returns
 * 1; success returns 0.
 */
using System;
using System.IO;
using System.Linq;
using PrineVia.Calibration3D;
using PrineVia.CommonElement;

namespace PrineVia.Calibration3D.Example
{
    /// <summary>
    /// Calibrates a small camera from phase maps made here, then saves, loads and exports it.
    /// Usage: Example &lt;output folder&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // The first argument names the output folder; without one, a folder relative to
                // the working directory is used.
                string folder = args.Length > 0 ? args[0] : "Cali3DOutput";
                Cali3DTool tool = new Cali3DTool(64, 48, -750, 750, new LightingPMP3DType[] { LightingPMP3DType.X, LightingPMP3DType.Y }, 5, 100);
                // Fitting reads its phase from the FittingSurface source, sampled on twice the
                // minimum point grid in each direction.
                tool.FittingDataSource = Cali3DTool.FittingDataSourceType.FittingSurface;
                tool.FittingPointCols = tool.FittingPointColsMin * 2;
                tool.FittingPointRows = tool.FittingPointRowsMin * 2;

                // Layer i stands at Z = (i - reference) * distance; the target's height is -Z, and
                // the phase grows with that height at a rate that varies over the image.
                for (int i = 0; i < tool.FittingLayerCount; i++)
                {
                    FittingLayer layer = tool.FittingLayerColl[i];
                    layer.SetUnwrappingSettings(tool.UnwrappingSettings);
                    // For example, with reference index 2 and distance 100, layer 0 stands at -200
                    // and its target is 200 high.
                    layer.LayerHeight = (i - tool.RefFittingLayerIndex) * tool.FittingLayerDist;
                    for (int row = 0; row < tool.FovHeight; row++)
                    {
                        // Row-major fill, so pixel (col, row) goes to row * FovWidth + col; layer
                        // 0 gets 2 pi added, which puts its average a whole cycle above the smooth
                        // model.
                        for (int col = 0; col < tool.FovWidth; col++)
                        {
                            // The highest layer is one whole cycle off.
                            layer.UnwrappedPhase[row * tool.FovWidth + col] = (float)(GetPhase(col, row, -layer.LayerHeight) + (0 == i ? 2 * Math.PI : 0));
                        }
                    }

                    // The plain average is computed before the compensated one, and both are
                    // computed before AutoCompensateCyclePhase, which adjusts layers against each
                    // other.
                    layer.CalcUnwrappedPhaseAvg();
                    layer.CalcCompensatedUnwrappedPhaseAvg();
                }

                // Per the tool tests, the verify call throws unless the compensated averages fall
                // strictly from layer 0 down, with no neighbour step over 2 pi.
                tool.AutoCompensateCyclePhase();
                tool.VerifyCompensatedUnwrappedPhaseAvg();
                // layer[0] is the cycle count of the first grid, the same value the tool tests
                // read for each layer.
                Console.WriteLine("Cycle counts by layer: {0}", string.Join(", ", tool.FittingLayerColl.Select(layer => layer[0])));
                tool.CalibrateCurrentPMP3DLighiting();
                tool.VerifyCurrentPMP3DLightingCaliParm();

                // Cali3DParmIndexHt maps a lighting to its slot in Cali3DParmArr, and its value
                // needs the int cast.
                Cali3DParm parm = tool.Cali3DParmArr[(int)tool.Cali3DParmIndexHt[tool.CurrentPMP3DLighting]];
                // The first, middle and last pixels of the 64 x 48 image.
                int[,] pixels = { { 0, 0 }, { 32, 24 }, { 63, 47 } };
                Console.WriteLine("x,y,phase,height,GetHeightFromPhase");
                for (int k = 0; k < pixels.GetLength(0); k++)
                {
                    // Phase for a 150 um target, so a good calibration prints close to 150; at
                    // (32, 24) the phase is 10 + 0 + 0.048 + 150 * 0.00625 = 10.9855.
                    double phase = GetPhase(pixels[k, 0], pixels[k, 1], 150);
                    Console.WriteLine("{0},{1},{2:F4},{3},{4:F3}", pixels[k, 0], pixels[k, 1], phase, 150, parm.GetHeightFromPhase(pixels[k, 0], pixels[k, 1], phase, 0));
                }

                parm.Serialize(folder);
                // The loaded copy has no float coefficient arrays until InitAfterDeserialize
                // rebuilds them, as the parameter tests check, so heights are read only after that
                // call.
                Cali3DParm loaded = Cali3DParm.Deserialize(folder, parm.LightingPMP3DType);
                loaded.InitAfterDeserialize();
                Console.WriteLine("Saved {0}; loaded copy at (32, 24): {1:F3}", Path.Combine(folder, loaded.CALI3D_FILE_NAME), loaded.GetHeightFromPhase(32, 24, GetPhase(32, 24, 150), 0));

                // The export appends, so running again into the same folder makes the printed line
                // count grow.
                string fileName = "PhaseHeight.csv";
                tool.ExportPhaseHeightFromSpecifiedPixels(folder, fileName);
                Console.WriteLine("Exported {0}: {1} lines", Path.Combine(folder, fileName), File.ReadAllLines(Path.Combine(folder, fileName)).Length);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        // Known phase at a pixel for a target height in um.
        private static double GetPhase(int col, int row, double height)
        {
            // Phase rises with height at 0.005 * (1 + col / 128) per um, which is 0.005 at column
            // 0 and 0.00625 at column 32. This sits on top of a bowl centred on column 32 and a
            // slope down the rows.
            return 10 + 0.0005 * (col - 32) * (col - 32) + 0.002 * row + height * 0.005 * (1 + col / 128.0);
        }
    }
}
