/*
 * Builds per-pixel phase-to-height calibration for fringe-projection (PMP) 3D measurement from a
 * stack of fitting layers captured at known heights, keeping one Cali3DParm per supported lighting
 * direction. UpdateHardwareParm creates Cali3DParmArr and Cali3DParmIndexHt together, and the
 * hashtable maps each lighting type to its array slot. Every per-lighting member looks up
 * CurrentPMP3DLighting through that table. CalibrateCurrentPMP3DLighiting runs the pipeline in
 * order: pick or create the PhaseToHeightParm entry for the current unwrapping solution, prepare
 * every layer, then fit and store A, B and C for each pixel. Most methods rethrow failures as
 * ArgumentException carrying only the inner message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using PrineVia.Algorithm3D;
using PrineVia.CommonElement;
using PrineVia.CommonTool;
using PrineVia.MathLib;
using PrineVia.MathLib.Geometry;

namespace PrineVia.Calibration3D
{
    /// <summary>
    /// 3D量测工具
    /// </summary>
    public class Cali3DTool
    {
        public const int SUPPORTED_IMGFORMAT_FLAG = 36;

        #region 物理量
        /// <summary>
        /// 当前的PMP3D光路（也用于默认光路切换备份）
        /// </summary>
        private LightingPMP3DType _currentPMP3DLighting = LightingPMP3DType.X;

        /// <summary>
        /// Z軸最小位置(UM)
        /// </summary>
        public int ZAxisPosMin = -750;

        /// <summary>
        /// Z軸最大位置(UM)
        /// </summary>
        public int ZAxisPosMax = 750;

        /// <summary>
        /// 拟合的图对应的行数点数
        /// </summary>
        public int FittingPointCols = 400;

        /// <summary>
        /// 拟合的图对应的列数点数
        /// </summary>
        public int FittingPointRows = 400;

        /// <summary>
        /// 拟合层数,默认11层
        /// </summary>
        private int _fittingLayerCount = 11;

        /// <summary>
        /// 拟合层间距(UM)，默认100UM
        /// </summary>
        private int _fittingLayerDist = 100;

        /// <summary>
        /// Interval to check phase(s)
        /// </summary>
        public int SamplingStepToGetPhaseAvg = 10;

        /// <summary>
        /// Divisor for SamplingStepToGetPhaseAvgMAX: with a 1280x1024 FOV the maximum step is 1024
        /// / 30 = 34.
        /// </summary>
        private const int SAMPLING_STEP_MAX = 30;
        #endregion 物理量

        #region 对象量
        /// <summary>
        /// Layer data cluster
        /// </summary>
        public ObservableCollection<FittingLayer> FittingLayerColl = new ObservableCollection<FittingLayer>();

        /// <summary>
        /// supported  3D PMP lighting form
        /// </summary>
        public LightingPMP3DType[] SupportedPMP3DLighting = null;

        /// <summary>
        /// 3D标定参数数组
        /// </summary>
        public Cali3DParm[] Cali3DParmArr = null;

        /// <summary>
        /// 3D标定参数storage index dict
        /// </summary>
        public Hashtable Cali3DParmIndexHt = null;

        /// <summary>
        /// -1:invalid value
        /// index0:XLight
        /// index1:YLight
        /// </summary>
        public List<PhaseToHeightParm> PhaseToHeightParmList
        {
            get
            {
                try
                {
                    // A lighting type missing from the table makes the hashtable return null, and
                    // unboxing null to int throws NullReferenceException, which the catch below
                    // turns into an ArgumentException.
                    int _cali3dParmArrIndex = (int)Cali3DParmIndexHt[CurrentPMP3DLighting];

                    return Cali3DParmArr[_cali3dParmArrIndex].PhaseToHeightParmList;
                }
                catch (Exception ex)
                {
                    // Only ex.Message survives the rewrap; the original exception type and stack
                    // trace are dropped, and inside a getter GetCurrentMethod().Name reports the
                    // accessor name (get_PhaseToHeightParmList).
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
                }
            }
        }

        /// <summary>
        /// Unwrapped Phase settings
        /// </summary>
        public UnwrappingSettings UnwrappingSettings = null;
        #endregion 对象量

        #region 枚举类型
        /// <summary>
        /// 拟合时的数据来源
        /// </summary>
        public enum FittingDataSourceType
        {
            /// <summary>
            /// 拟合曲面
            /// </summary>
            FittingSurface,

            /// <summary>
            /// 真实数据
            /// </summary>
            RawData
        }

        /// <summary>
        /// 拟合时的数据来源
        /// </summary>
        public FittingDataSourceType FittingDataSource;
        #endregion 枚举类型

        #region 属性
        /// <summary>
        /// Pixel width of FOV
        /// </summary>
        public int FovWidth
        {
            get
            {
                // FovWidth has no backing field; its value comes from the per-lighting parameter
                // array, so UpdateHardwareParm must have run first.
                if (null == Cali3DParmArr)
                {
                    throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Cali3DParm can not be null!"));
                }

                // An empty array, from an empty supported-lighting list, throws
                // IndexOutOfRangeException here, outside any try.
                int _fovWidthTemp = Cali3DParmArr[0].FovWidth;
                // All entries must share one width, so a mismatch throws instead of picking one.
                // Each read scans the whole array, and the pixel loops later in this class read
                // FovWidth on every iteration.
                foreach (Cali3DParm item in Cali3DParmArr)
                {
                    if (item.FovWidth != _fovWidthTemp)
                    {
                        throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("It is forbidden to have different FOV width in same Cali3DParm array!\nCurrent: {0}\nOthers:  {1}\n", item.FovWidth, _fovWidthTemp)));
                    }
                }

                return _fovWidthTemp;
            }
            set
            {
                if (null == Cali3DParmArr)
                {
                    throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Cali3DParm can not be null!"));
                }

                // Writes the same width into every entry, which keeps the invariant the getter
                // checks.
                foreach (Cali3DParm item in Cali3DParmArr)
                {
                    item.FovWidth = value;
                }
            }
        }

        /// <summary>
        /// Pixel height of FOV
        /// </summary>
        public int FovHeight
        {
            get
            {
                if (null == Cali3DParmArr)
                {
                    throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Cali3DParm can not be null!"));
                }

                // Same rule as FovWidth: all entries must agree on height, and an empty array
                // throws IndexOutOfRangeException.
                int _fovHeightTemp = Cali3DParmArr[0].FovHeight;
                foreach (Cali3DParm item in Cali3DParmArr)
                {
                    if (item.FovHeight != _fovHeightTemp)
                    {
                        throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("It is forbidden to have different FOV height in same Cali3DParm array!\nCurrent: {0}\nOthers:  {1}\n", item.FovHeight, _fovHeightTemp)));
                    }
                }

                return _fovHeightTemp;
            }
            set
            {
                if (null == Cali3DParmArr)
                {
                    throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Cali3DParm can not be null!"));
                }

                foreach (Cali3DParm item in Cali3DParmArr)
                {
                    item.FovHeight = value;
                }
            }
        }

        /// <summary>
        /// 当前的PMP3D光路（也用于默认光路切换备份）
        /// </summary>
        public LightingPMP3DType CurrentPMP3DLighting
        {
            get
            {
                return this._currentPMP3DLighting;
            }
            set
            {
                // Only X and Y are accepted. Any other value throws and leaves the current
                // lighting unchanged.
                switch (value)
                {
                    case LightingPMP3DType.X: this._currentPMP3DLighting = value; break;
                    case LightingPMP3DType.Y: this._currentPMP3DLighting = value; break;
                    default:
                        throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("{0} is not support now!", value)));
                }
            }
        }

        /// <summary>
        /// 拟合时的最小点数,为图像宽度的1/5
        /// </summary>
        public int FittingPointColsMin
        {
            // Integer division truncates: a width of 1282 gives 256.
            get { return this.FovWidth / 5; }
        }

        /// <summary>
        /// 拟合时的最小点数,为图像高度的1/5
        /// </summary>
        public int FittingPointRowsMin
        {
            // For example, a height of 1024 gives 204.
            get { return this.FovHeight / 5; }
        }

        /// <summary>
        /// 拟合时的最大点数,与高度画面一致
        /// </summary>
        public int FittingPointColsMax
        {
            get { return this.FovWidth; }
        }

        /// <summary>
        /// 拟合时的最大点数,与高度画面一致
        /// </summary>
        public int FittingPointRowsMax
        {
            get { return this.FovHeight; }
        }

        /// <summary>
        /// Layer data cluster count
        /// </summary>
        public int FittingLayerCount
        {
            set
            {
                // An odd count gives a single middle layer for RefFittingLayerIndex: with 11
                // layers the reference is index 5, with 5 layers above and 5 below.
                if (value % 2 == 0)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Fitting layer count[{0}] must be odd!", value)));
                }

                // Three layers is also the minimum that CurrentFittingLayer accepts.
                if (value < 3)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Fitting layer count[{0}] must be not less than 3!", value)));
                }

                // The product count x distance is checked against the Z span, not (count - 1) x
                // distance. With the default span of -750..750 = 1500 UM, 11 x 100 = 1100 passes
                // and 17 x 100 = 1700 throws.
                if (value * this._fittingLayerDist > ZAxisPosMax - ZAxisPosMin)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Fitting layer count[{0}] * dist[{1}UM] cannot be above Z axis range[{2}UM]!", value, this._fittingLayerDist, ZAxisPosMax - ZAxisPosMin)));
                }

                this._fittingLayerCount = value;
                // The layer collection is rebuilt even when the count is unchanged, so earlier
                // layer data is lost. New layers are sized from FovWidth and FovHeight, so
                // Cali3DParmArr must already exist.
                FittingLayerColl.Clear();
                for (int i = 0; i < FittingLayerCount; i++)
                {
                    FittingLayerColl.Add(new FittingLayer(FovWidth, FovHeight));
                }

                // A current index past the new layers goes back to the first layer.
                if (this._currentFittingLayerIndex > LowestFittingLayerIndex)
                {
                    // For example, index 8 after a change from 11 to 5 layers (lowest index 4)
                    // becomes 0.
                    this._currentFittingLayerIndex = 0;
                }

                // A fresh zeroed offset array with one slot per layer replaces the previous one.
                this.FittingLayerOffsetArr = new int[this._fittingLayerCount];
            }
            get
            {
                return this._fittingLayerCount;
            }
        }

        /// <summary>
        /// Layer distance (UM)
        /// </summary>
        public int FittingLayerDist
        {
            set
            {
                // Distances are whole micrometres and at least 1.
                if (value < 1)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Fitting layer distance[{0}] cannot less than 1!", value)));
                }

                // This is the same Z-range rule as the count setter, checked against the count
                // currently stored. Changing both values in one step therefore needs the ordering
                // used in UpdateFittingLayerParm.
                if (value * this._fittingLayerCount > ZAxisPosMax - ZAxisPosMin)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Fitting layer count[{0}] * dist[{1}UM] cannot be above Z axis range[{2}UM]!", this._fittingLayerCount, value, ZAxisPosMax - ZAxisPosMin)));
                }

                this._fittingLayerDist = value;
            }
            get
            {
                return this._fittingLayerDist;
            }
        }

        /// <summary>
        /// Maximum layer distance (UM)
        /// </summary>
        public int FittingLayerDistMax
        {
            get
            {
                // Integer division keeps the result within range: 1500 / 11 = 136, and 136 x 11 =
                // 1496 ≤ 1500, which the distance setter accepts.
                return (ZAxisPosMax - ZAxisPosMin) / FittingLayerCount;
            }
        }

        /// <summary>
        /// Current layer data
        /// </summary>
        public FittingLayer CurrentFittingLayer
        {
            get
            {
                // The count setter never allows fewer than 3 layers, so fewer than 3 means the
                // layers have not been built.
                if (this.FittingLayerColl.Count < 3)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Count[{0}] of FittingLayerDataColl cannot less than 3!", this.FittingLayerColl.Count)));
                }

                return this.FittingLayerColl[CurrentFittingLayerIndex];
            }
        }

        /// <summary>
        /// Layer data index for the lowest layer data
        /// </summary>
        public int LowestFittingLayerIndex
        {
            get
            {
                // Index 0 is the highest layer and the last index is the lowest.
                // VerifyCompensatedUnwrappedPhaseAvg expects phase to decrease as the index rises.
                return FittingLayerCount - 1;
            }
        }

        /// <summary>
        /// Layer data index for the highest layer data
        /// </summary>
        public int HighestFittingLayerIndex
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Kept within 0..LowestFittingLayerIndex by the setter below, and reset to 0 by the count
        /// setter when it falls out of range.
        /// </summary>
        private int _currentFittingLayerIndex = 0;

        /// <summary>
        /// Current layer data index
        /// </summary>
        public int CurrentFittingLayerIndex
        {
            set
            {
                // For example, with 11 layers the accepted indices are 0 to 10.
                if (value > LowestFittingLayerIndex || value < 0)
                {
                    throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("Available index[{0}] must between 0~{1}!", value, LowestFittingLayerIndex)));
                }

                this._currentFittingLayerIndex = value;
            }
            get
            {
                return this._currentFittingLayerIndex;
            }
        }

        /// <summary>
        /// Reference layer data index
        /// </summary>
        public int RefFittingLayerIndex
        {
            get
            {
                // The middle layer is the reference: (11 - 1) / 2 = 5. Its phase is copied into
                // UnwrappedPhaseRef, and AutoCompensateCyclePhase uses it as the anchor.
                return (FittingLayerCount - 1) / 2;
            }
        }

        /// <summary>
        /// One entry per fitting layer, reallocated whenever FittingLayerCount is set.
        /// </summary>
        public int[] FittingLayerOffsetArr = null;

        public int SamplingStepToGetPhaseAvgMAX
        {
            get
            {
                // The smaller FOV side limits the step, so for 1280x1024 the limit is 1024 / 30 =
                // 34.
                return Math.Min(FovWidth, FovHeight) / SAMPLING_STEP_MAX;
            }
        }
        #endregion 属性

        #region 构造函数
        /// <summary>
        /// Construction order matters: hardware parameters first, so FOV size is known, then the
        /// layer stack, which needs that size.
        /// </summary>
        public Cali3DTool(int fovWidth, int fovHeight, int zAxisPosMin, int zAxisPosMax, LightingPMP3DType[] supportedPMP3DLighting, int fittingLayerCount = 11, int fittingLayerDist = 100)
        {
            // Checked here because UpdateHardwareParm reads supportedPMP3DLighting.Length before
            // any check of its own.
            if (null == supportedPMP3DLighting)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Supported PMP3D Lighting can not be null!"));
            }

            // This replaces Cali3DParmArr and sets the Z limits, and the layer setters called next
            // validate against those limits.
            UpdateHardwareParm(fovWidth, fovHeight, zAxisPosMin, zAxisPosMax, supportedPMP3DLighting);
            // When this runs, _fittingLayerCount and _fittingLayerDist still hold their field
            // defaults (11 and 100), and the ordered setters check against those.
            UpdateFittingLayerParm(fittingLayerCount, fittingLayerDist);

            this.FittingLayerOffsetArr = new int[fittingLayerCount];
            this.UnwrappingSettings = new UnwrappingSettings();
            // Sets the default unwrapping solution. Its Cali3dSolutionDescription later keys the
            // PhaseToHeightParm entries.
            this.UnwrappingSettings.SetCali3dSolution("SPSDRNCP_K2_R1_C1_IF");
        }
        #endregion 构造函数

        /// <summary>
        /// Get-or-create: returns the index of the PhaseToHeightParm entry, for the current
        /// lighting, keyed by the current unwrapping solution description, and appends a new entry
        /// if none exists.
        /// </summary>
        public void PrepareCorrespondingPhaseToHeightParm(out int phaseToHeightParmIndex)
        {
            try
            {
                // Sets the out parameter before anything can throw; -1 matches the invalid marker
                // documented on PhaseToHeightParmList.
                phaseToHeightParmIndex = -1;

                int _cali3dParmArrIndex = (int)Cali3DParmIndexHt[CurrentPMP3DLighting];
                // Each lighting has its own description-to-index table, so the same solution gets
                // separate entries for X and Y.
                if (Cali3DParmArr[_cali3dParmArrIndex].PhaseToHeightParmIndexHt.Contains(UnwrappingSettings.Cali3dSolutionDescription))
                {
                    phaseToHeightParmIndex = (int)Cali3DParmArr[_cali3dParmArrIndex].PhaseToHeightParmIndexHt[UnwrappingSettings.Cali3dSolutionDescription];
                }
                else
                {
                    //表示切换了Unwrapping algorithm，那么需要建立新的参数数据
                    PhaseToHeightParm _phaseToHeightParmTemp = new PhaseToHeightParm(FovWidth, FovHeight, UnwrappingSettings.Cali3dSolutionDescription);
                    // The new entry is appended, so its index is Count - 1: a list already holding
                    // 2 entries gives index 2.
                    Cali3DParmArr[_cali3dParmArrIndex].PhaseToHeightParmList.Add(_phaseToHeightParmTemp);
                    phaseToHeightParmIndex = Cali3DParmArr[_cali3dParmArrIndex].PhaseToHeightParmList.Count - 1;
                    // Hashtable.Add throws on a duplicate key. This branch runs only when the key
                    // is absent, and the next call takes the lookup branch.
                    Cali3DParmArr[_cali3dParmArrIndex].PhaseToHeightParmIndexHt.Add(UnwrappingSettings.Cali3dSolutionDescription, phaseToHeightParmIndex);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// 获取每一层的最终实际或者拟合平面并计算对应相位和高度数据
        /// </summary>
        /// <param name="layerIndex"></param>
        /// <param name="phaseToHeightParmIndex"></param>
        public void PrepareCorrespondingFittingLayerToGenerate(int layerIndex, int phaseToHeightParmIndex)
        {
            try
            {
                // Compensation runs first because both data-source branches then read compensated
                // phase arrays.
                FittingLayerColl[layerIndex].CompensateUnwrappedPhases();
                if (FittingDataSourceType.FittingSurface == FittingDataSource)
                {
                    // The surface is fitted on a FittingPointCols x FittingPointRows grid, 400 x
                    // 400 by default.
                    FittingLayerColl[layerIndex].GetSurfaceParmFromFitting(FittingPointCols, FittingPointRows);
                    // Only the reference layer copies its phase into UnwrappedPhaseRef, through
                    // the current lighting's list. phaseToHeightParmIndex must therefore come from
                    // PrepareCorrespondingPhaseToHeightParm under the same lighting.
                    if (layerIndex == RefFittingLayerIndex)
                    {
                        // The copy length is taken from the destination, so the source array must
                        // be at least as long.
                        Array.Copy(FittingLayerColl[layerIndex].CompensatedUnwrappedPhaseFromFitting, PhaseToHeightParmList[phaseToHeightParmIndex].UnwrappedPhaseRef, PhaseToHeightParmList[phaseToHeightParmIndex].UnwrappedPhaseRef.Length);
                    }
                }
                else if (FittingDataSourceType.RawData == FittingDataSource)
                {
                    if (layerIndex == RefFittingLayerIndex)
                    {
                        Array.Copy(FittingLayerColl[layerIndex].CompensatedUnwrappedPhase, PhaseToHeightParmList[phaseToHeightParmIndex].UnwrappedPhaseRef, PhaseToHeightParmList[phaseToHeightParmIndex].UnwrappedPhaseRef.Length);
                    }
                }
                else
                {
                    // Reached only for an enum value outside the two defined members.
                    throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("{0} is not support", FittingDataSource)));
                }
            }
            catch (Exception ex)
            {
                // The inner ArgumentException is wrapped again, so its message appears nested
                // inside this one.
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// Create calibration algorithm paramters using |Sum((Zi-ABC)^2)->min
        /// </summary>
        public void GenerateCorrespondingCaliParm(int phaseToHeightParmIndex)
        {
            try
            {
                int _cali3dParmArrIndex = (int)Cali3DParmIndexHt[CurrentPMP3DLighting];
                // These buffers hold one slot per layer and are reused for every pixel; each pass
                // of the layer loop overwrites all slots.
                double[] _phaseArr = new double[FittingLayerCount];
                double[] _phasePowerArr = new double[FittingLayerCount];
                double[] _heightArr = new double[FittingLayerCount];
                double _phaseTemp = 0;
                // Pixels are stored row-major: with FovWidth 1280, row 2 and column 3 map to 2 x
                // 1280 + 3 = 2563.
                for (int row = 0; row < FovHeight; row++)
                {
                    for (int col = 0; col < FovWidth; col++)
                    {
                        for (int layer = 0; layer < FittingLayerCount; layer++)
                        {
                            // Reads the array prepared for the same FittingDataSource in
                            // PrepareCorrespondingFittingLayerToGenerate, so the source must not
                            // change between the two calls.
                            switch (this.FittingDataSource)
                            {
                                case FittingDataSourceType.RawData:
                                    {
                                        _phaseTemp = FittingLayerColl[layer].CompensatedUnwrappedPhase[row * FovWidth + col];
                                        break;
                                    }
                                case FittingDataSourceType.FittingSurface:
                                    {
                                        _phaseTemp = FittingLayerColl[layer].CompensatedUnwrappedPhaseFromFitting[row * FovWidth + col];
                                        break;
                                    }
                                default:
                                    {
                                        throw new NotSupportedException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("FitingDataType:{0} is not supported now", this.FittingDataSource)));
                                    }
                            }

                            _phaseArr[layer] = _phaseTemp;
                            // Phase squared is passed as a second input, so the fit uses both
                            // phase and phase squared for each layer.
                            _phasePowerArr[layer] = _phaseTemp * _phaseTemp;
                            // A layer's height is the same for every pixel; only the phase varies
                            // from pixel to pixel.
                            _heightArr[layer] = FittingLayerColl[layer].LayerHeight;
                        }

                        // A separate fit is done for each pixel, and its A, B and C are stored at
                        // (col, row) in the selected phase-to-height entry.
                        Plane3D64 _planeTemp = new Plane3D64();
                        _planeTemp.FitFrom(_phaseArr, _phasePowerArr, _heightArr);
                        this.Cali3DParmArr[_cali3dParmArrIndex].SetABC(col, row, _planeTemp.ParmA, _planeTemp.ParmB, _planeTemp.ParmC, phaseToHeightParmIndex);
                        // The phases of all layers at this pixel are passed as well, to record the
                        // phase range the calibration covers.
                        this.Cali3DParmArr[_cali3dParmArrIndex].SetPhaseCaliRange(col, row, _phaseArr, phaseToHeightParmIndex);
                    }
                }

                // Checks the whole parameter set for this lighting after all pixels are written.
                Cali3DParm.VerifyCali3DParm(this.Cali3DParmArr[_cali3dParmArrIndex]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// 准备当前的PMP3D光路的标定参数数据
        /// </summary>
        public void CalibrateCurrentPMP3DLighiting()
        {
            try
            {
                // Only a null slot is rejected here; a lighting missing from the table fails
                // earlier, when null is unboxed.
                int _caliParmArrIndex = (int)this.Cali3DParmIndexHt[this.CurrentPMP3DLighting];
                if (null == Cali3DParmArr[_caliParmArrIndex])
                {
                    throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "Cali3DParm array can not be null!"));
                }

                int _phaseToHeightParmIndex;
                // Must run before the layer loop, because the index it returns selects both the
                // UnwrappedPhaseRef target and the entry that receives A, B and C.
                PrepareCorrespondingPhaseToHeightParm(out _phaseToHeightParmIndex);

                // Every layer must be prepared before generation, because the fit for each pixel
                // reads all layers at once.
                for (int layerIndex = 0; layerIndex < FittingLayerCount; layerIndex++)
                {
                    PrepareCorrespondingFittingLayerToGenerate(layerIndex, _phaseToHeightParmIndex);
                }

                GenerateCorrespondingCaliParm(_phaseToHeightParmIndex);

                // Runs the same check again, after the one at the end of
                // GenerateCorrespondingCaliParm.
                Cali3DParm.VerifyCali3DParm(Cali3DParmArr[_caliParmArrIndex]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// 根据硬件参数构建或者调整标定参数
        /// </summary>
        /// <param name="fovWidth"></param>
        /// <param name="fovHeight"></param>
        /// <param name="zAxisPosMin"></param>
        /// <param name="zAxisPosMax"></param>
        /// <param name="supportedPMP3DLighting"></param>
        public void UpdateHardwareParm(int fovWidth, int fovHeight, int zAxisPosMin, int zAxisPosMax, LightingPMP3DType[] supportedPMP3DLighting)
        {
            try
            {
                // 准备标定参数数组
                this.SupportedPMP3DLighting = supportedPMP3DLighting;
                // The array and table are replaced outright, so calibration data held for the
                // previous lightings is discarded.
                this.Cali3DParmArr = new Cali3DParm[this.SupportedPMP3DLighting.Length];
                this.Cali3DParmIndexHt = new Hashtable();
                for (int i = 0; i < this.SupportedPMP3DLighting.Length; i++)
                {
                    this.Cali3DParmArr[i] = new Cali3DParm(fovWidth, fovHeight, this.SupportedPMP3DLighting[i]);
                    // A lighting listed twice makes Hashtable.Add throw. The error is rethrown as
                    // ArgumentException, after the array and table have already been replaced and
                    // only partly filled.
                    Cali3DParmIndexHt.Add(this.SupportedPMP3DLighting[i], i);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }

            // The Z limits are assigned only if the block above succeeded. They are not checked
            // here against the current layer count and distance; the next layer setter uses them.
            this.ZAxisPosMin = zAxisPosMin;
            this.ZAxisPosMax = zAxisPosMax;
        }

        /// <summary>
        /// 创建拟合相关的层数据对象
        /// </summary>
        /// <param name="layerCount"></param>
        /// <param name="layerDist"></param>
        public void UpdateFittingLayerParm(int layerCount, int layerDist)
        {
            try
            {
                //创建拟合层数据
                // A shorter distance goes in before the count and a longer one after it, so each
                // setter checks the Z range with a partner that still fits.
                if (layerDist < this._fittingLayerDist)
                {
                    FittingLayerDist = layerDist;
                }

                // Example with Z span 1500, current 11 x 100: a request of 17 x 80 sets the
                // distance first (80 x 11 = 880), then the count (17 x 80 = 1360). A request of 5
                // x 200 sets the count first (5 x 100 = 500), then the distance (5 x 200 = 1000).
                FittingLayerCount = layerCount;
                // Sets the final distance and checks it against the new count; when the distance
                // was already set above, this sets the same value again.
                FittingLayerDist = layerDist;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// Verify if upper layer phase is above or below lower one
        /// </summary>
        public void VerifyCompensatedUnwrappedPhaseAvg()
        {
            // Each independent grid or kernel is checked on its own across the whole layer stack.
            for (int kernel = 0; kernel < UnwrappingSettings.IndependantGridCnt; kernel++)
            {
                // Starts at the highest layer. Each lower layer must have a strictly smaller
                // average, by at most 2π: 10.0 followed by 8.5 passes, while 10.0 followed by 3.5
                // (gap 6.5 > 6.283) throws.
                float _tempPhase = FittingLayerColl[0].CompensatedUnwrappedPhaseAvg[kernel];
                for (int layerTemp = 1; layerTemp < FittingLayerCount; layerTemp++)
                {
                    if (_tempPhase <= FittingLayerColl[layerTemp].CompensatedUnwrappedPhaseAvg[kernel])
                    {
                        // The message names the kernel as InterpolationKernelType at kernel + 1,
                        // so grid index 0 is reported as enum value 1.
                        throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("PMP Kernel: {0}\naverage phase[{1}] of the fitting layer[index: {2}]\nmust be above\naverage phase[{3}] of the fitting layer[index: {4}]!", (UnwrappingSettings.InterpolationKernelType)(kernel + 1), FittingLayerColl[layerTemp - 1].CompensatedUnwrappedPhaseAvg[kernel], layerTemp - 1, FittingLayerColl[layerTemp].CompensatedUnwrappedPhaseAvg[kernel], layerTemp)));
                    }

                    if (_tempPhase - FittingLayerColl[layerTemp].CompensatedUnwrappedPhaseAvg[kernel] > Math.PI * 2)
                    {
                        throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("PMP Kernel: {0}\naverage phase[{1}] of the fitting layer[index: {2}]\ncan not be 2PI more than\naverage phase[{3}] of the fitting layer[index: {4}]!", (UnwrappingSettings.InterpolationKernelType)(kernel + 1), FittingLayerColl[layerTemp - 1].CompensatedUnwrappedPhaseAvg[kernel], layerTemp - 1, FittingLayerColl[layerTemp].CompensatedUnwrappedPhaseAvg[kernel], layerTemp)));
                    }

                    // Moves on so each comparison is between neighbouring layers, not against the
                    // top layer.
                    _tempPhase = FittingLayerColl[layerTemp].CompensatedUnwrappedPhaseAvg[kernel];
                }
            }
        }

        /// <summary>
        /// Same kernel of each layer has big difference on unwrapped phase, so we need to adjust this difference
        /// </summary>
        public void AutoCompensateCyclePhase()
        {
            try
            {
                // Each grid is adjusted on its own, in two passes that both start from the
                // reference layer.
                for (int kernel = 0; kernel < UnwrappingSettings.IndependantGridCnt; kernel++)
                {
                    // Downward pass: each layer below the reference is set from the layer directly
                    // above it, so corrections build up from the reference outward. The reference
                    // layer itself is never changed.
                    for (int layer = RefFittingLayerIndex + 1; layer < FittingLayerCount; layer++)
                    {
                        FittingLayer _upperLayer = FittingLayerColl[layer - 1];
                        FittingLayer _lowerLayer = FittingLayerColl[layer];
                        // The gap is measured on UnwrappedPhaseAvg, and the result goes into the
                        // layer's indexer value for this grid.
                        float _upperTemp = _upperLayer.UnwrappedPhaseAvg[kernel];
                        float _lowerTemp = _lowerLayer.UnwrappedPhaseAvg[kernel];
                        // Too large a gap: 2π steps are added to the lower average until the gap
                        // is at most 2π. With upper 20 and lower 5, _cnt = 2 (20 - 17.57 = 2.43),
                        // so lower = upper + 2.
                        if (_upperTemp - _lowerTemp > Math.PI * 2)
                        {
                            int _cnt = 0;
                            while (_upperTemp - (_lowerTemp + _cnt * Math.PI * 2) > Math.PI * 2)
                            {
                                _cnt = _cnt + 1;
                            }

                            _lowerLayer[kernel] = _upperLayer[kernel] + _cnt;
                        }
                        else if (_upperTemp - _lowerTemp <= 0)
                        {
                            int _cnt = 0;
                            while (_upperTemp - (_lowerTemp - _cnt * Math.PI * 2) < 0)
                            {
                                _cnt = _cnt + 1;
                            }

                            _lowerLayer[kernel] = _upperLayer[kernel] - _cnt;
                        }
                        else
                        {
                            // A gap in (0, 2π] is accepted as is, so the lower layer takes the
                            // upper layer's value unchanged.
                            _lowerLayer[kernel] = _upperLayer[kernel];
                        }
                    }

                    // Upward pass from the reference toward index 0. Here the upper layer is set
                    // from the lower one, so the signs flip: upper 20 and lower 5 give _cnt = 2
                    // and upper = lower - 2.
                    for (int layer = RefFittingLayerIndex - 1; layer >= 0; layer--)
                    {
                        FittingLayer _upperLayer = FittingLayerColl[layer];
                        FittingLayer _lowerLayer = FittingLayerColl[layer + 1];
                        float _upperTemp = _upperLayer.UnwrappedPhaseAvg[kernel];
                        float _lowerTemp = _lowerLayer.UnwrappedPhaseAvg[kernel];
                        if (_upperTemp - _lowerTemp > Math.PI * 2)
                        {
                            int _cnt = 0;
                            while (_upperTemp - (_lowerTemp + _cnt * Math.PI * 2) > Math.PI * 2)
                            {
                                _cnt = _cnt + 1;
                            }

                            _upperLayer[kernel] = _lowerLayer[kernel] - _cnt;
                        }
                        else if (_upperTemp - _lowerTemp <= 0)
                        {
                            int _cnt = 0;
                            while (_upperTemp - (_lowerTemp - _cnt * Math.PI * 2) < 0)
                            {
                                _cnt = _cnt + 1;
                            }

                            _upperLayer[kernel] = _lowerLayer[kernel] + _cnt;
                        }
                        else
                        {
                            _upperLayer[kernel] = _lowerLayer[kernel];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// export specified partial phase & height to detect algorithm performance
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="fileName"></param>
        public void ExportPhaseHeightFromSpecifiedPixels(string folderPath, string fileName)
        {
            FileStream _fs = null;
            StreamWriter _fileWriter = null;

            try
            {
                // Creates the folder if it is missing, so a new output path works on the first
                // call.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // Folder and file name are joined with a literal backslash.
                string _fileEntireName = string.Format("{0}\\{1}", folderPath, fileName);
                FileInfo _fi = new FileInfo(_fileEntireName);
                // An existing file is appended to, so each call adds a new timestamp and header
                // block after the earlier ones.
                if (!_fi.Exists)
                {
                    _fs = _fi.Create();
                }
                else
                {
                    _fs = _fi.Open(FileMode.Append, FileAccess.Write);
                }

                _fileWriter = new StreamWriter(_fs);
                _fileWriter.WriteLine(DateTime.Now.ToString());
                _fileWriter.WriteLine("x,y,Phase,Height");

                // These buffers only hold the current value before it is written; nothing is
                // fitted here.
                double[] _phaseArr = new double[FittingLayerCount];
                double[] _heightArr = new double[FittingLayerCount];
                double _phase = 0;
                for (int row = 0; row < FovHeight; row++)
                {
                    for (int col = 0; col < FovWidth; col++)
                    {
                        // Picks the first three, middle three and last three indices on each axis,
                        // 9 x 9 = 81 pixels. For width 1280 the columns are 0, 1, 2, 639, 640,
                        // 641, 1277, 1278 and 1279. On very small FOVs the sets overlap, giving
                        // fewer distinct pixels.
                        if ((col == 0 || 1 == col || 2 == col || col == FovWidth / 2 - 1 || col == FovWidth / 2 || col == FovWidth / 2 + 1 || col == FovWidth - 3 || col == FovWidth - 2 || col == FovWidth - 1) && (row == 0 || 1 == row || 2 == row || row == FovHeight / 2 - 1 || row == FovHeight / 2 || row == FovHeight / 2 + 1 || row == FovHeight - 3 || row == FovHeight - 2 || row == FovHeight - 1))
                        {
                            // One CSV line per layer for the pixel, then a blank line below each
                            // pixel's block.
                            for (int layer = 0; layer < FittingLayerCount; layer++)
                            {
                                switch (this.FittingDataSource)
                                {
                                    case FittingDataSourceType.RawData:
                                        {
                                            _phase = FittingLayerColl[layer].CompensatedUnwrappedPhase[row * FovWidth + col];
                                            break;
                                        }
                                    case FittingDataSourceType.FittingSurface:
                                        {
                                            _phase = FittingLayerColl[layer].CompensatedUnwrappedPhaseFromFitting[row * FovWidth + col];
                                            break;
                                        }
                                    default:
                                        {
                                            throw new NotSupportedException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, string.Format("FitingDataType:{0} is not supported now", this.FittingDataSource)));
                                        }
                                }

                                _phaseArr[layer] = _phase;
                                _heightArr[layer] = FittingLayerColl[layer].LayerHeight;
                                _fileWriter.WriteLine(string.Format("{0},{1},{2},{3}", col, row, _phaseArr[layer], _heightArr[layer]));
                            }

                            _fileWriter.WriteLine();
                        }
                    }
                }

                // Closing the StreamWriter also closes the FileStream under it.
                _fileWriter.Flush();
                _fileWriter.Close();
            }
            catch (Exception ex)
            {
                // The writer is closed if it exists, which also closes the stream; otherwise only
                // the stream, if one was opened, is closed.
                if (null != _fileWriter)
                {
                    _fileWriter.Flush();
                    _fileWriter.Close();
                }
                else if (null != _fs)
                {
                    _fs.Close();
                }

                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        /// <summary>
        /// Verify calibration parameters of current PMP3D lighting
        /// </summary>
        public void VerifyCurrentPMP3DLightingCaliParm()
        {
            try
            {
                // A lighting missing from the index table fails on the null unbox and comes back
                // as ArgumentException.
                Cali3DParm.VerifyCali3DParm(Cali3DParmArr[(int)Cali3DParmIndexHt[CurrentPMP3DLighting]]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }
    }
}
