/*
 * Holds one calibration layer's per-pixel unwrapped phase and derives compensated and
 * surface-fitted versions of it, plus grayscale previews of each. The constructor calls Init,
 * which sizes the pixel buffers and gives the per-grid arrays a single slot. SetUnwrappingSettings
 * then resizes the per-grid arrays and must run before the indexer or any Calc/Compensate/Fit
 * method, because those methods read the settings. A typical order is: fill UnwrappedPhase, run
 * CalcUnwrappedPhaseAvg, set cycle counts through the indexer, then run CompensateUnwrappedPhases
 * and GetSurfaceParmFromFitting. The grid-wise methods split the image the same way, using integer
 * division and giving the remainder to the last grid row and column, so a grid index always means
 * the same rectangle.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using PrineVia.MathLib;
using PrineVia.MathLib.Geometry;
using PrineVia.CommonElement;
using PrineVia.CommonTool;
using PrineVia.Algorithm3D;

namespace PrineVia.Calibration3D
{
    public class FittingLayer
    {
        public string Description;
        #region Phase Unwrapping
        /// <summary>
        /// Null until SetUnwrappingSettings runs. Until then the indexer throws, and the computing
        /// methods fail on the null and rethrow as ArgumentException.
        /// </summary>
        private UnwrappingSettings _unwrappingSetting = null;
        /// <summary>
        /// Init allocates five entries, which the PhaseShift1st to PhaseShift5th getters read in
        /// order.
        /// </summary>
        public float[] PhaseShifts;
        /// <summary>
        /// Row-major pixel buffer, where pixel (w, h) is at h * Width + w. Init allocates it at
        /// Width * Height, and the caller fills it before any computing method runs.
        /// </summary>
        public float[] UnwrappedPhase;
        /// <summary>
        /// One average per grid, in row-major grid order. Only slot 0 is used when grids are not
        /// independent.
        /// </summary>
        public float[] UnwrappedPhaseAvg;
        /// <summary>
        /// Integer cycle count per grid. It is written only through the indexer setter, which also
        /// updates the two dependent arrays below.
        /// </summary>
        private int[] _compensatedCyclePhaseNum;  // 补偿后的周期数
        /// <summary>
        /// Always 2π times the matching cycle count, kept in step by the indexer setter.
        /// </summary>
        public float[] CompensatedCyclePhaseVal; // 补偿后的周期数对应的相位值
        public float[] CompensatedUnwrappedPhaseAvg;
        public float[] CompensatedUnwrappedPhase;
        /// <summary>
        /// Filled by GetSurfaceParmFromFitting with the fitted surface evaluated at every pixel.
        /// </summary>
        public float[] CompensatedUnwrappedPhaseFromFitting;
        public double[] A;     // 多项式拟合的比例系数
        public double[] Dt;    // 多项式拟合的位移
        public double XAvg;    // 当前未包裹相位的均值
        public double YAvg;    // 当前目标距离
        /// <summary>
        /// Converts the first phase shift from radians to degrees, rounded to three decimals. A
        /// negative value is first moved up by one turn. For example, -π/2 becomes 3π/2, which
        /// gives 270. A value at or above 2π is not folded back.
        /// </summary>
        public double PhaseShift1st 
        {
            get
            {
                double phaseShift = PhaseShifts[0];
                if (phaseShift < 0) phaseShift += 2 * Math.PI;
                return Math.Round(phaseShift / (2 * Math.PI) * 360, 3); 
            }
        }
        /// <summary>
        /// Same conversion as PhaseShift1st, applied to the second stored shift.
        /// </summary>
        public double PhaseShift2nd
        {
            get
            {
                double phaseShift = PhaseShifts[1];
                if (phaseShift < 0) phaseShift += 2 * Math.PI;
                return Math.Round(phaseShift / (2 * Math.PI) * 360, 3);
            }
        }
        /// <summary>
        /// Same conversion, applied to the third stored shift.
        /// </summary>
        public double PhaseShift3rd
        {
            get
            {
                double phaseShift = PhaseShifts[2];
                if (phaseShift < 0) phaseShift += 2 * Math.PI;
                return Math.Round(phaseShift / (2 * Math.PI) * 360, 3);
            }
        }
        /// <summary>
        /// Same conversion, applied to the fourth stored shift.
        /// </summary>
        public double PhaseShift4th
        {
            get
            {
                double phaseShift = PhaseShifts[3];
                if (phaseShift < 0) phaseShift += 2 * Math.PI;
                return Math.Round(phaseShift / (2 * Math.PI) * 360, 3);
            }
        }
        /// <summary>
        /// Same conversion, applied to the fifth stored shift.
        /// </summary>
        public double PhaseShift5th
        {
            get
            {
                double phaseShift = PhaseShifts[4];
                if (phaseShift < 0) phaseShift += 2 * Math.PI;
                return Math.Round(phaseShift / (2 * Math.PI) * 360, 3);
            }
        }
        /// <summary>
        /// 带条纹级次偏移的索引器，用来访问指定的偏移后的条纹级次编码值
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public int this[int index]
        {
            // Returns the cycle count of grid index. The valid range is 0 to IndependantGridCnt -
            // 1, and anything else throws before the array is touched.
            get
            {
                // some test to ensure we can use this indexer
                if (null == this._unwrappingSetting)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                        MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "UnwrappingSettings is null!"));
                }
                if (index < 0 || index >= this._unwrappingSetting.IndependantGridCnt)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                        MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, 
                        string.Format("index[{0}] must be in [0, unwrapping rows:{1} * columns:{2}]", 
                        index, this._unwrappingSetting.IndependantGridRowCnt, this._unwrappingSetting.IndependantGridColCnt)));
                }
                return this._compensatedCyclePhaseNum[index];
            }
            // Stores a grid's cycle count and immediately recomputes that grid's cycle phase value
            // and compensated average, so the three arrays stay consistent. If
            // CalcUnwrappedPhaseAvg has not run yet, the average used is the zero left by
            // SetUnwrappingSettings.
            set
            {
                // some test to ensure we can use this setter
                if (null == this._unwrappingSetting)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                        MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "UnwrappingSettings is null!"));
                }
                if (index < 0 || index >= this._unwrappingSetting.IndependantGridCnt)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                        MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name,
                        string.Format("index[{0}] must be in [0, unwrapping rows:{1} * columns:{2}]",
                        index, this._unwrappingSetting.IndependantGridRowCnt, this._unwrappingSetting.IndependantGridColCnt)));
                }
                this._compensatedCyclePhaseNum[index] = value;
                this.CompensatedCyclePhaseVal[index] = (float)(2 * Math.PI * _compensatedCyclePhaseNum[index]);
                this.CompensatedUnwrappedPhaseAvg[index] = UnwrappedPhaseAvg[index] + this.CompensatedCyclePhaseVal[index];
            }
        }   //end of indexer this[]
        #endregion

        #region properties
        private int _layerHeight;
        public int LayerHeight
        {
            get
            {
                return _layerHeight;
            }
            set
            {
                _layerHeight = value;
            }
        }
        private int _width;
        /// <summary>
        /// Width and Height are set only by Init, so they always match the length of the pixel
        /// buffers allocated there.
        /// </summary>
        public int Width 
        {
            get { return _width; }
            private set { _width = value; } 
        }
        private int _height;
        public int Height
        {
            get { return _height; }
            private set { _height = value; }
        } 
        #endregion
        #region ctor
        /// <summary>
        /// Delegates to Init, so invalid sizes throw from the constructor as well.
        /// </summary>
        public FittingLayer(int width, int height)
        {
            Init(width, height);
        }
        #endregion

        #region public methods
        /// <summary>
        /// 分配内存用于保存相位分层的结果
        /// </summary>
        public void Init(int width, int height)
        {
            // Both dimensions must be positive. Otherwise the buffers would be empty, and the
            // grid-size divisions in the other methods could be zero.
            if (width <= 0)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "Width must be > 0!"));
            }
            if (height <= 0)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, "Height must be > 0!"));
            }
            this.Width = width;
            this.Height = height;
            // Calling Init again replaces every buffer, which discards earlier phase data and
            // fitting results.
            PhaseShifts = new float[5];
            UnwrappedPhase = new float[width * height];
            CompensatedUnwrappedPhase = new float[width * height];
            CompensatedUnwrappedPhaseFromFitting= new float[width * height];
            // The one-slot grid arrays fit the non-independent case. Calling Init after
            // SetUnwrappingSettings shrinks them again, so the settings must be reapplied.
            UnwrappedPhaseAvg = new float[1];
            _compensatedCyclePhaseNum = new int[1];
            CompensatedCyclePhaseVal = new float[1];
            CompensatedUnwrappedPhaseAvg = new float[1];
        }
        /// <summary>
        /// 设置解包裹参数信息
        /// 该方法必须在解包裹之前被调用
        /// </summary>
        /// <param name="settings"></param>
        public void SetUnwrappingSettings(UnwrappingSettings settings)
        {
            // A null setting is rejected here rather than left to fail later inside the computing
            // methods.
            if (null == settings)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name,
                    "Argument of settings is null!"));
            }
            // Every per-grid array is reallocated with zeros to the grid count. Cycle counts and
            // averages set before this call are therefore lost.
            UnwrappedPhaseAvg = new float[settings.IndependantGridCnt];
            _compensatedCyclePhaseNum = new int[settings.IndependantGridCnt];
            this.CompensatedCyclePhaseVal = new float[settings.IndependantGridCnt];
            this.CompensatedUnwrappedPhaseAvg = new float[settings.IndependantGridCnt];
            // The settings are stored last, so an exception above leaves the previous settings in
            // place.
            _unwrappingSetting = settings;
        }
        /// <summary>
        /// CalcUnwrappedPhaseAvg
        /// </summary>
        public void CalcUnwrappedPhaseAvg()
        {
            try
            {
                // Without independent grids, a single mean over the whole image goes into slot 0.
                if (!this._unwrappingSetting.IsGridIndependant)
                {
                    UnwrappedPhaseAvg[0] = UnwrappedPhase.Sum() / UnwrappedPhase.Length;
                }
                else
                {
                    var indpRowCnt = this._unwrappingSetting.IndependantGridRowCnt;
                    var indpColCnt = this._unwrappingSetting.IndependantGridColCnt;
                    // Grid size comes from integer division. For example, Height 1000 with 3 rows
                    // gives 333, so the row bands are 0–333, 333–666 and 666–1000, and the last
                    // band holds the remainder. A row or column count of zero raises a division
                    // error, which the catch below rethrows as ArgumentException.
                    var indpGridHeight = this.Height / indpRowCnt;
                    var indpGridWidth = this.Width / indpColCnt;
                    var indpGridIndex = 0;
                    for (int i = 0; i < indpRowCnt; i++)
                    {
                        int startHeight = indpGridHeight * i;
                        int endHeight;
                        // The last grid row extends to the image edge, so no remainder pixels are
                        // left out.
                        if (indpRowCnt - 1 == i)
                        {
                            endHeight = this.Height;
                        }
                        else
                        {
                            endHeight = indpGridHeight * (i + 1);
                        }
                        for (int j = 0; j < indpColCnt; j++)
                        {
                            int startWidth = indpGridWidth * j;
                            int endWidth;
                            // The last grid column extends to the image edge, for the same reason
                            // as the rows.
                            if (indpColCnt - 1 == j)
                            {
                                endWidth = this.Width;
                            }
                            else
                            {
                                endWidth = indpGridWidth * (j + 1);
                            }
                            float phaseVal = 0;
                            int phaseCount = 0;
                            for (int h = startHeight; h < endHeight; h++)
                            {
                                for (int w = startWidth; w < endWidth; w++)
                                {
                                    phaseVal += this.UnwrappedPhase[h * Width + w];
                                    phaseCount++;
                                }
                            }
                            // If a grid has no pixels, which happens when there are more grid rows
                            // or columns than pixels, this is 0/0 in float and stores NaN.
                            UnwrappedPhaseAvg[indpGridIndex] = phaseVal / phaseCount;
                            // Grids are numbered row by row, i * columns + j. This is the
                            // numbering the indexer and CompensateUnwrappedPhases use.
                            indpGridIndex++;
                        }
                    }   // end for i
                }
            }
            catch (Exception e)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name,
                    e.Message));
            }
        }
        /// <summary>
        /// Rebuilds every grid's compensated average from the stored cycle phase values, as the
        /// indexer setter does for one grid. Run it after CalcUnwrappedPhaseAvg changes the
        /// averages while the cycle counts stay the same.
        /// </summary>
        public void CalcCompensatedUnwrappedPhaseAvg()
        {
            try
            {
                for (int i = 0; i < _unwrappingSetting.IndependantGridCnt; i++)
                {
                    CompensatedUnwrappedPhaseAvg[i] = UnwrappedPhaseAvg[i] + CompensatedCyclePhaseVal[i];
                }
            }
            catch (Exception e)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name,
                    e.Message));
            }
        }
        /// <summary>
        /// 补偿后的解包裹相位
        /// </summary>
        public void CompensateUnwrappedPhases()
        {
            try
            {
                // One grid, slot 0, when the grids are not independent.
                int indpRowCnt = _unwrappingSetting.IsGridIndependant ? _unwrappingSetting.IndependantGridRowCnt : 1;
                int indpColCnt = _unwrappingSetting.IsGridIndependant ? _unwrappingSetting.IndependantGridColCnt : 1;
                int indpGridHeight = Height / indpRowCnt;
                int indpGridWidth = Width / indpColCnt;
                // Example with Width 10, Height 10 and 3×3 grids, so each grid is 3×3. Pixel 95 is
                // at row 9, column 5. Row 9 / 3 = 3, clamped to 2, and column 5 / 3 = 1, so the
                // grid index is 2 * 3 + 1 = 7.
                for (int pixelIdx = 0; pixelIdx < UnwrappedPhase.Length; pixelIdx++)
                {
                    // Adds the cycle phase value of the pixel's own grid, with the grid bounds of
                    // CalcUnwrappedPhaseAvg: the remainder goes to the last grid row and column.
                    int independentGridIdx = Math.Min(pixelIdx / Width / indpGridHeight, indpRowCnt - 1) * indpColCnt + Math.Min(pixelIdx % Width / indpGridWidth, indpColCnt - 1);
                    // Every pixel gains the same 2π multiple as its grid. Within a grid, the phase
                    // shape is kept and only its level moves.
                    CompensatedUnwrappedPhase[pixelIdx] = UnwrappedPhase[pixelIdx] + CompensatedCyclePhaseVal[independentGridIdx];
                }   // end for pixelIdx
            }
            catch (Exception e)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name,
                    e.Message));
            }
        }
        /// <summary>
        /// 计算拟合后的补偿未包裹相位
        /// </summary>
        /// <param name="xSampleCount"></param>
        /// <param name="ySampleCount"></param>
        public void GetSurfaceParmFromFitting(int xSampleCount, int ySampleCount)
        {
            try
            {
                // Without independent grids, a single surface is fitted to the whole compensated
                // phase, using the sample counts as given.
                if (!this._unwrappingSetting.IsGridIndependant)
                {
                    Surface3D64 surfaceFit = new Surface3D64();
                    surfaceFit.FitFromSamplesRectArea(CompensatedUnwrappedPhase, Width, Height, xSampleCount, ySampleCount);
                    for (int i = 0; i < Height; i++)
                    {
                        for (int j = 0; j < Width; j++)
                        {
                            // GetHeight takes the column first and the row second, which matches
                            // how the fit was built from a row-major buffer of width Width.
                            CompensatedUnwrappedPhaseFromFitting[i * Width + j] = (float)(surfaceFit.GetHeight(j, i));
                        }
                    }

                }
                else
                {
                    // some settings needed for calc
                    var indpRowCnt = this._unwrappingSetting.IndependantGridRowCnt;
                    var indpColCnt = this._unwrappingSetting.IndependantGridColCnt;
                    var indpGridHeight = this.Height / indpRowCnt;
                    var indpGridWidth = this.Width / indpColCnt;
                    // The sample counts are shared among the grids by integer division. For
                    // example, 20 x-samples over 3 columns gives 6 per grid. This can reach zero
                    // when there are fewer samples than grids.
                    xSampleCount = xSampleCount / indpColCnt;
                    ySampleCount = ySampleCount / indpRowCnt;

                    // used for sub-grid surface fitting
                    for (int i = 0; i < indpRowCnt; i++)
                    {
                        int startHeight = indpGridHeight * i;
                        int endHeight;
                        if (indpRowCnt - 1 == i)
                        {
                            endHeight = this.Height;
                        }
                        else
                        {
                            endHeight = indpGridHeight * (i + 1);
                        }
                        for (int j = 0; j < indpColCnt; j++)
                        {
                            int startWidth = indpGridWidth * j;
                            int endWidth;
                            if (indpColCnt - 1 == j)
                            {
                                endWidth = this.Width;
                            }
                            else
                            {
                                endWidth = indpGridWidth * (j + 1);
                            }
                            // get sub-grid of CompensatedUnwrappedPhase
                            int subIndex = 0;
                            int subWidth = endWidth - startWidth;
                            int subHeight = endHeight - startHeight;
                            // Copies the grid into a compact row-major buffer whose row length is
                            // subWidth, because the fit expects a rectangle that starts at (0, 0).
                            float[] subCompensatedUnwrappedPhase = new float[subHeight * subWidth];
                            for (int h = startHeight; h < endHeight; h++)
                            {
                                for (int w = startWidth; w < endWidth; w++)
                                {
                                    subCompensatedUnwrappedPhase[subIndex++] = this.CompensatedUnwrappedPhase[h * Width + w];
                                }
                            }
                            // fitting, settings for subCompensatedUnwrappedPhase are sub-grid settings
                            Surface3D64 surfaceFit = new Surface3D64();
                            // Each grid gets its own fit, so the surfaces of neighbouring grids
                            // are not tied together at their shared edges.
                            surfaceFit.FitFromSamplesRectArea(subCompensatedUnwrappedPhase, subWidth, subHeight, xSampleCount, ySampleCount);
                            // write fitted values back into the full image
                            int relativeWidth;
                            for (int h = startHeight; h < endHeight; h++)
                            {
                                // The local column restarts at every row. Together with h -
                                // startHeight, this maps image pixels back to the grid's own
                                // coordinates used in the fit.
                                relativeWidth = 0;
                                for (int w = startWidth; w < endWidth; w++)
                                {
                                    this.CompensatedUnwrappedPhaseFromFitting[h * Width + w] = (float)(surfaceFit.GetHeight(relativeWidth++, h - startHeight));
                                }
                            }
                        }   // end for j
                    }    // end for i
                }
            }
            catch (Exception e)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name,
                    e.Message));
            }

        } 
        /// <summary>
        /// Returns a grayscale preview of UnwrappedPhase scaled linearly into 0–255. If the buffer
        /// is null, it returns a blank bitmap with a red "NA" near the centre instead.
        /// </summary>
        public BitmapSource GetUnwrappedPhaseBitmapSource()
        {
            if (null == this.UnwrappedPhase)
            {
                // The font size is a fifth of the shorter side. For example, 640×480 gives 96, and
                // the text is shifted up and left by that amount from the centre.
                var fontSize = (int)(0.2 * Math.Min(Width, Height));
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Width, Height))
                using (System.Drawing.Font font = new System.Drawing.Font("Arial", fontSize))
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.Red))
                {
                    CsImageTool.DrawStringToBitmap("NA", Width / 2 - fontSize,
                            Height / 2 - fontSize, bmp, font, brush);
                    return CsImageTool.GetBitmapSourceFromBitmap(bmp);
                }
            }
            var linearedUnwrappedPhase = CvMatTool.LinearMappingInRange(this.UnwrappedPhase, Height, Width, 0, 255);
            var bArr = CvMatTool.ToByte(linearedUnwrappedPhase, Height, Width);
            return CsImageTool.GetBitmapSourceFromData(bArr, Width, Height, PxFormat.PXFMT_GRAY8);
        }
        /// <summary>
        /// Same preview as GetUnwrappedPhaseBitmapSource, drawn from CompensatedUnwrappedPhase. The
        /// compensation adds a constant per grid, so after rescaling, grid boundaries can show as
        /// steps.
        /// </summary>
        public BitmapSource GetCompensatedUnwrappedPhaseBitmapSource()
        {
            if (null == this.CompensatedUnwrappedPhase)
            {
                var fontSize = (int)(0.2 * Math.Min(Width, Height));
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Width, Height))
                using (System.Drawing.Font font = new System.Drawing.Font("Arial", fontSize))
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.Red))
                {
                    CsImageTool.DrawStringToBitmap("NA", Width / 2 - fontSize,
                            Height / 2 - fontSize, bmp, font, brush);
                    return CsImageTool.GetBitmapSourceFromBitmap(bmp);
                }
            }
            var linearedUnwrappedPhase = CvMatTool.LinearMappingInRange(this.CompensatedUnwrappedPhase, Height, Width, 0, 255);
            var bArr = CvMatTool.ToByte(linearedUnwrappedPhase, Height, Width);
            return CsImageTool.GetBitmapSourceFromData(bArr, Width, Height, PxFormat.PXFMT_GRAY8);
        }
        /// <summary>
        /// Same preview, drawn from the fitted surface buffer. It holds zeros until
        /// GetSurfaceParmFromFitting has run after the last Init.
        /// </summary>
        public BitmapSource GetCompensatedUnwrappedPhaseFromFittingBitmapSource()
        {
            if (null == this.CompensatedUnwrappedPhaseFromFitting)
            {
                var fontSize = (int)(0.2 * Math.Min(Width, Height));
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Width, Height))
                using (System.Drawing.Font font = new System.Drawing.Font("Arial", fontSize))
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.Red))
                {
                    CsImageTool.DrawStringToBitmap("NA", Width / 2 - fontSize,
                            Height / 2 - fontSize, bmp, font, brush);
                    return CsImageTool.GetBitmapSourceFromBitmap(bmp);
                }
            }
            var linearedUnwrappedPhase = CvMatTool.LinearMappingInRange(this.CompensatedUnwrappedPhaseFromFitting, Height, Width, 0, 255);
            var bArr = CvMatTool.ToByte(linearedUnwrappedPhase, Height, Width);
            return CsImageTool.GetBitmapSourceFromData(bArr, Width, Height, PxFormat.PXFMT_GRAY8);
        } 
        #endregion
    }
}
