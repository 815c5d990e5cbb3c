/*
 * Holds per-pixel phase-to-height calibration for one lighting type over a FovWidth × FovHeight
 * field of view, with one PhaseToHeightParm per entry in PhaseToHeightParmList and a Hashtable
 * keyed by each entry's Description. Pixels are addressed row-major as y * FovWidth + x. SetABC
 * and SetPhaseCaliRange fill an entry's arrays, and GetHeightFromPhase turns a measured phase into
 * a height with the stored quadratic. Serialize and Deserialize keep the object in a folder, in a
 * file named after the lighting type, and InitAfterDeserialize refreshes each entry's float
 * coefficients from its doubles. VerifyCali3DParm checks the list against the table and records
 * the outcome in CaliParmStateInfo and ErrorInfo.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using PrineVia.CommonTool;
using PrineVia.CommonElement;
using PrineVia.MathLib;
using PrineVia.Algorithm3D;

namespace PrineVia.Calibration3D
{
    /// <summary>
    /// The whole object, including both collections and the two output fields, is what Serialize
    /// writes and Deserialize returns.
    /// </summary>
    [Serializable]
    public class Cali3DParm
    {
        public string CALI3D_FILE_NAME
        {
            get
            {
                // Gives the same text as LightingPMP3DType.ToString(), which is the file name
                // Serialize and Deserialize build for themselves.
                return string.Format("{0}", this.LightingPMP3DType);
            }
        }

        public int FovWidth
        {
            set
            {
                // Zero and negative widths are rejected, so once set the width is at least 1; the
                // field starts at 1 so the invariant holds before any assignment.
                if (value < 1)
                {
                    throw new Exception(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                        MethodBase.GetCurrentMethod().DeclaringType.Name,
                        MethodBase.GetCurrentMethod().Name,
                         string.Format("Width: {0} must be more than 0", value)));
                }
                this._fovWidth = value;
            }
            get
            {
                return this._fovWidth;
            }
        }
        private int _fovWidth = 1;

        public int FovHeight
        {
            set
            {
                // Same rule as FovWidth: the height stays at least 1.
                if (value < 1)
                {
                    throw new Exception(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                        MethodBase.GetCurrentMethod().DeclaringType.Name,
                        MethodBase.GetCurrentMethod().Name,
                         string.Format("Height: {0} must be more than 0", value)));
                }
                this._fovHeight = value;
            }
            get
            {
                return this._fovHeight;
            }
        }
        private int _fovHeight = 1;
              
        /// <summary>
        /// Also picks the file name inside the folder, so one folder can hold one file per lighting
        /// type.
        /// </summary>
        public LightingPMP3DType LightingPMP3DType;

        /// <summary>
        /// Selected by the phaseToHeightParmIndex argument of SetABC, SetPhaseCaliRange and
        /// GetHeightFromPhase; it starts empty, so those calls fail until entries are added.
        /// </summary>
        public List<PhaseToHeightParm> PhaseToHeightParmList = new List<PhaseToHeightParm>();
        /// <summary>
        /// VerifyCali3DParm expects exactly one key here per list entry, equal to that entry's
        /// Description; only the keys are checked, not the stored values.
        /// </summary>
        public Hashtable PhaseToHeightParmIndexHt = new Hashtable();

        // Output Item
        public StateInfo CaliParmStateInfo = StateInfo.Error;
        /// <summary>
        /// Stays "Unfinished", with CaliParmStateInfo at Error, until VerifyCali3DParm overwrites
        /// both.
        /// </summary>
        public string ErrorInfo = "Unfinished";

        /// <summary>
        /// Width and height go through the property setters, so a size below 1 throws before the
        /// lighting type is stored.
        /// </summary>
        public Cali3DParm(int width, int height, LightingPMP3DType lightingPMP3DType = LightingPMP3DType.RED)
        {
            this.FovWidth = width;
            this.FovHeight = height;

            this.LightingPMP3DType = lightingPMP3DType;
           
        }

        public void InitAfterDeserialize()
        {
            try
            {
                for (int i = 0; i < this.PhaseToHeightParmList.Count; i++)
                {
                    // Entries are refreshed in list order; if one throws, the rest are left
                    // untouched and the failure is rethrown with this class and method name.
                    this.PhaseToHeightParmList[i].SetFloatABCBasedOnDouble();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                                    MethodBase.GetCurrentMethod().Name,
                                    ex.Message));
            }
        }

        public void SetABC(int x, int y, double a, double b, double c, int phaseToHeightParmIndex)
        {
            int idx;

            // Points from x == FovWidth or y == FovHeight on lie outside the field of view; an
            // index past the arrays surfaces from them as an ArgumentException.
            if (this.FovWidth < 0 || this.FovHeight < 0 || x >= this.FovWidth || y >= this.FovHeight)
            {
                throw new ArgumentException(
                    string.Format("Class:{0}\r\nMethod:{1}\r\nDetail: Argument Exception!\nX is {2},Y is {3}, FovWidth is {4}, FovHeight is {5}"
                     , MethodBase.GetCurrentMethod().DeclaringType
                    , MethodBase.GetCurrentMethod().Name, x, y, this.FovWidth, this.FovHeight));
            }

            try
            {
                // Row-major index: with FovWidth 640, x = 10 and y = 2 give 2 * 640 + 10 = 1290.
                idx = y * this.FovWidth + x;
                this.PhaseToHeightParmList[phaseToHeightParmIndex].A[idx] = a;
                this.PhaseToHeightParmList[phaseToHeightParmIndex].B[idx] = b;
                this.PhaseToHeightParmList[phaseToHeightParmIndex].C[idx] = c;

                // The float arrays get the same values narrowed to float, so AF/BF/CF stay in step
                // with A/B/C for this pixel.
                this.PhaseToHeightParmList[phaseToHeightParmIndex].AF[idx] =(float) a;
                this.PhaseToHeightParmList[phaseToHeightParmIndex].BF[idx] = (float)b;
                this.PhaseToHeightParmList[phaseToHeightParmIndex].CF[idx] = (float)c;

            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class:{0}.\r\nMethod:{1}.\r\nDetail:{2}"
                    , MethodBase.GetCurrentMethod().DeclaringType
                    , MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public void SetPhaseCaliRange(int x, int y, double[] phaseArr, int phaseToHeightParmIndex)
        {
            int idx;
            int minLoc, maxLoc,placeHolder1,placeHolder2;
            try
            {
                // Unlike SetABC there is no bounds check here; an out-of-range pixel or index, or
                // a null phaseArr, fails inside the try and comes back as ArgumentException.
                idx = y * this.FovWidth + x;
                // The two value outputs of MinMaxLoc are written straight into MinPhase[idx] and
                // MaxPhase[idx] of the chosen entry; the location and placeholder outputs are
                // discarded.
                CvMatTool.MinMaxLoc(phaseArr, phaseArr.Length, 1, 
                    out this.PhaseToHeightParmList[phaseToHeightParmIndex].MinPhase[idx], out minLoc,out placeHolder1, 
                    out this.PhaseToHeightParmList[phaseToHeightParmIndex].MaxPhase[idx], out maxLoc,out placeHolder2);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class:{0}.\r\nMethod:{1}.\r\nDetail:{2}"
                    , MethodBase.GetCurrentMethod().DeclaringType
                    , MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public double GetHeightFromPhase(int x, int y, double phase, int phaseToHeightParmIndex)
        {
            int idx;
            bool check;
            double a, b, c,height;

            // Same bounds as SetABC; an index beyond the arrays is caught below and rethrown as
            // ArgumentException.
            check = (x < this.FovWidth && y < this.FovHeight && this.FovWidth > 0 && this.FovHeight > 0);
            if (!check)
            {
                throw new ArgumentException(string.Format("Class:{0}.\r\nMethod:{1}.\r\nDetail: Argument Error!\nX is {2}, Y is {3}, FovWidth is {4}, FovHeight is {5}", 
                    MethodBase.GetCurrentMethod().DeclaringType,
                    MethodBase.GetCurrentMethod().Name, x, y, this.FovWidth, this.FovHeight));
            }

            try
            {
                idx = y * this.FovWidth + x;
                // The coefficients are read before the zero-phase test, so a bad pixel or entry
                // index still throws even when phase is 0.
                a = this.PhaseToHeightParmList[phaseToHeightParmIndex].A[idx];
                b = this.PhaseToHeightParmList[phaseToHeightParmIndex].B[idx];
                c = this.PhaseToHeightParmList[phaseToHeightParmIndex].C[idx];

                // An exact 0.0 (or -0.0) phase returns height 0 without applying c; any other
                // value, however small, goes through the formula.
                check = (0.0d == phase);
                if (check)
                {
                    return 0.0d;
                }

                // Quadratic in phase, then negated: a = 2, b = 0.5, c = 1 and phase = 3 give 6 +
                // 4.5 + 1 = 11.5, returned as -11.5.
                height = a * phase + b * phase * phase + c;
                return -1 * height;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(string.Format("Class:{0}.\r\nMethod:{1}.\r\nDetail:{2}"
                    , MethodBase.GetCurrentMethod().DeclaringType
                    , MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public void Serialize(string folderPath)
        {
            bool check;
            string filePath;

            check = (null != folderPath);
            if (!check)
            {
                throw new ArgumentNullException("folderPath is null!");
            }

            // A missing folder is created, including any missing parent folders, so a fresh path
            // can be used directly.
            check = Directory.Exists(folderPath);
            if (!check)
            {
                Directory.CreateDirectory(folderPath);
            }

            // The file name is the lighting type's name alone, with no extension, matching what
            // Deserialize looks for.
            filePath =  Path.Combine(folderPath, this.LightingPMP3DType.ToString());

            // Serialize to File. throw exception.
            try
            {
                StreamOp.Serialize<Cali3DParm>(filePath, this);
            }
            catch (Exception ex)
            {
                // Any serialization failure is wrapped as an IOException that carries the inner
                // message.
                throw new IOException(string.Format("Class: {0}."+
                                                    "\r\nMethod: {1}."+
                                                    "\r\nDetail: {2}." + "\n"
                                                    ,MethodBase.GetCurrentMethod().DeclaringType
                                            , MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public static Cali3DParm Deserialize(string folderPath, LightingPMP3DType lightingPMP3DType = LightingPMP3DType.RED)
        {
            bool check;

            string filePath;

            // Both the folder and the file are checked up front, so a missing path gives a
            // specific IOException before StreamOp is called.
            check = Directory.Exists(folderPath);
            if (!check)
            {
                throw new IOException(string.Format("Class: {0}."+
                                                    "\r\nMethod: {1}."+
                                                    "\r\nDetail: {2}." + "\n"
                                                    , 
                                                    MethodBase.GetCurrentMethod().DeclaringType
                                                    , MethodBase.GetCurrentMethod().Name, 
                                                    string.Format("Directory:{0} is not existing!",folderPath)));
            }
            filePath = Path.Combine(folderPath,lightingPMP3DType.ToString());

            check = File.Exists(filePath);
            if (!check)
            {
                throw new IOException(string.Format("Class: {0}." +
                                                    "\r\nMethod: {1}." +
                                                    "\r\nDetail: {2}." + "\n"
                                                    ,
                                                    MethodBase.GetCurrentMethod().DeclaringType
                                                    , MethodBase.GetCurrentMethod().Name,
                                                    string.Format("File:{0} is not existing!", filePath)));
            }
            // Deserialize File. throw exception.
            try
            {
                // InitAfterDeserialize is not called here, so the returned entries are exactly as
                // StreamOp produced them.
                return StreamOp.Deserialize<Cali3DParm>(filePath);
            }
            catch (Exception ex)
            {
                throw new IOException(string.Format("Class: {0}." +
                                                    "\r\nMethod: {1}." +
                                                    "\r\nDetail: {2}." + "\n"
                                                    , MethodBase.GetCurrentMethod().DeclaringType
                                                    , MethodBase.GetCurrentMethod().Name, ex.Message));
            }
        }

        public void DeepCloneForm(Cali3DParm cali3DParm)
        {
            bool check;

            check = (null != cali3DParm);
            if (!check)
            {
                throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                 MethodBase.GetCurrentMethod().DeclaringType.Name,
                 MethodBase.GetCurrentMethod().Name,
                  "cali3DParm is null!"));
            }

            this.LightingPMP3DType = cali3DParm.LightingPMP3DType;
            // Width and height are copied before the list is rebuilt because the new entries below
            // are sized from this.FovWidth and this.FovHeight; the setters also re-apply the
            // at-least-1 rule.
            this.FovWidth = cali3DParm.FovWidth;
            this.FovHeight = cali3DParm.FovHeight;

            // A new table is built so later changes to the source's table don't show here; keys
            // and values are added as they are.
            this.PhaseToHeightParmIndexHt = new Hashtable();
            foreach (var tempKey in cali3DParm.PhaseToHeightParmIndexHt.Keys)
            {
                this.PhaseToHeightParmIndexHt.Add(tempKey, cali3DParm.PhaseToHeightParmIndexHt[tempKey]);
            }

            this.PhaseToHeightParmList = new List<PhaseToHeightParm>();
            // Each source entry is copied into a new entry of this list.
            for (int i = 0; i < cali3DParm.PhaseToHeightParmList.Count; i++)
            {
                this.PhaseToHeightParmList.Add(new PhaseToHeightParm(this.FovWidth, this.FovHeight, cali3DParm.PhaseToHeightParmList[i].Description));
                // Each entry is created at the copied size under the source's Description, then
                // filled from the source entry.
                this.PhaseToHeightParmList[i].DeepCloneFrom(cali3DParm.PhaseToHeightParmList[i]);
            }

            // The verification result is copied too, so a clone of a verified object reads as
            // verified without calling VerifyCali3DParm again.
            this.CaliParmStateInfo = cali3DParm.CaliParmStateInfo;
            this.ErrorInfo = cali3DParm.ErrorInfo;
        }

        public static void VerifyCali3DParm(Cali3DParm cali3DParm)
        {
            int phaseToHeightParmIndexHtCount;
            bool check;
            string htKey;

            check = (null != cali3DParm);
            if (!check)
            {
                throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                 MethodBase.GetCurrentMethod().DeclaringType.Name,
                 MethodBase.GetCurrentMethod().Name,
                 "cali3DParm is null!"));
            }
            // Marked Error before any check, so every exit by exception leaves Error; Success is
            // only set on the last line.
            cali3DParm.CaliParmStateInfo = StateInfo.Error;

            check = (null != cali3DParm.PhaseToHeightParmList && cali3DParm.PhaseToHeightParmList.Count > 0);
            if (!check)
            {
                cali3DParm.ErrorInfo = "cali3DParm.PhaseToHeightParmList is null or its count is 0!";
                throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                 MethodBase.GetCurrentMethod().DeclaringType.Name,
                 MethodBase.GetCurrentMethod().Name,
                 cali3DParm.ErrorInfo));
            }

            check = (null != cali3DParm.PhaseToHeightParmIndexHt);
            if (!check)
            {
                cali3DParm.ErrorInfo = "cali3DParm.PhaseToHeightParmIndexHt is null!";
                throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                 MethodBase.GetCurrentMethod().DeclaringType.Name,
                 MethodBase.GetCurrentMethod().Name,
                 cali3DParm.ErrorInfo));
            }

            phaseToHeightParmIndexHtCount = cali3DParm.PhaseToHeightParmIndexHt.Count;
            // Equal counts plus the key check below mean each list entry's Description must appear
            // as a table key.
            check = (cali3DParm.PhaseToHeightParmList.Count == phaseToHeightParmIndexHtCount);
            if (!check)
            {
                cali3DParm.ErrorInfo = string.Format("cali3DParm.PhaseToHeightParmList.Count:{0}" +
                                                     "is not equal to PhaseToHeightParmIndexHt.Count:{1}",
    cali3DParm.PhaseToHeightParmList.Count, phaseToHeightParmIndexHtCount);
                throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                 MethodBase.GetCurrentMethod().DeclaringType.Name,
                 MethodBase.GetCurrentMethod().Name,
                 cali3DParm.ErrorInfo));
            }

            for (int i = 0; i < cali3DParm.PhaseToHeightParmList.Count; i++)
            {
                htKey = cali3DParm.PhaseToHeightParmList[i].Description;
                // A null Description makes Hashtable.ContainsKey throw its own
                // ArgumentNullException, which leaves unwrapped with ErrorInfo unchanged.
                check = cali3DParm.PhaseToHeightParmIndexHt.ContainsKey(htKey);
                if (!check)
                {
                    cali3DParm.ErrorInfo = string.Format("Description[{0}] of ParmList[{1}] is not matched to" +
                                            "its corresponding hash table key[{2}]",
                                            cali3DParm.PhaseToHeightParmList[i].Description, i, htKey);
                    throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                     MethodBase.GetCurrentMethod().DeclaringType.Name,
                     MethodBase.GetCurrentMethod().Name,
                     cali3DParm.ErrorInfo));
                }
            }

            try
            {
                // The loop bound is the table count, which equals the list count at this point.
                for (int i = 0; i < phaseToHeightParmIndexHtCount; i++)
                {
                    cali3DParm.PhaseToHeightParmList[i].Verify();
                }
            }
            catch (Exception ex)
            {
                // The first failing entry's message becomes ErrorInfo; later entries are not
                // verified.
                cali3DParm.ErrorInfo = ex.Message;
                throw new ArgumentNullException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                 MethodBase.GetCurrentMethod().DeclaringType.Name,
                 MethodBase.GetCurrentMethod().Name,
                 cali3DParm.ErrorInfo));
            }

            cali3DParm.CaliParmStateInfo = StateInfo.Success;
        }

        public void VerifyImageSize(int cameraMaxWidth, int cameraMaxHeight)
        {
            bool check;

            // Width is tested first, so when both sides differ only the width mismatch is
            // reported.
            check = (this.FovWidth == cameraMaxWidth);
            if (!check)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                                                         MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                         MethodBase.GetCurrentMethod().Name,
                                                         string.Format("CameraWidth[{0}] is not equal to image width[{1}] of calibraion3d",
                                                            cameraMaxWidth, this.FovWidth)));
            }

            check = (this.FovHeight == cameraMaxHeight);
            if (!check)
            {
                throw new ArgumentException(string.Format("Class: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                                                         MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                         MethodBase.GetCurrentMethod().Name,
                                                         string.Format("CameraHeight[{0}] is not equal to image height[{1}] of calibraion3d",
                                                            cameraMaxHeight, this.FovHeight)));
            }
        }

        /// <summary>
        /// The CaliParmStateInfo field starts at Error, not at this enum's default, Success.
        /// </summary>
        public enum StateInfo
        {
            Success,
            Error
        }
    }
}
