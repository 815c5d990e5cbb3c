/*
 * Holds, for one unwrapping solution, per-pixel coefficients, phase range and reference phase,
 * each width x height long and indexed row * width + col. The double arrays are what gets saved.
 * The float copies AF, BF and CF are rebuilt from them by SetFloatABCBasedOnDouble, which the
 * constructor and DeepCloneFrom call. It must be called again after a load or any change to A, B
 * or C. Verify checks the description and the lengths of the six saved arrays.
 */
using System;
using System.Reflection;

namespace PrineVia.Algorithm3D
{
    /// <summary>
    /// Per-pixel phase-to-height coefficients of one unwrapping solution, row-major over the
    /// field of view.
    /// </summary>
    [Serializable]
    public class PhaseToHeightParm
    {
        /// <summary>
        /// The key that ties this set to an unwrapping solution; the parameter tests expect the
        /// index table's key to match it.
        /// </summary>
        public string Description;
        public double[] A;
        public double[] B;
        public double[] C;
        /// <summary>
        /// Per pixel, the phase at the lowest and highest target; the tool tests expect index 47,
        /// pixel (7, 5) of an 8-wide image, to hold the phases at heights -200 and 200.
        /// </summary>
        public double[] MinPhase;
        public double[] MaxPhase;
        /// <summary>
        /// Phase at height 0 per pixel; for example, index 10 is (2, 1) in an 8-wide image.
        /// </summary>
        public float[] UnwrappedPhaseRef;

        // Float copies of A, B and C; not saved, rebuilt by SetFloatABCBasedOnDouble.
        [NonSerialized]
        public float[] AF;
        [NonSerialized]
        public float[] BF;
        [NonSerialized]
        public float[] CF;

        /// <summary>
        /// Used only to check and copy array lengths; these private fields are saved with the
        /// object.
        /// </summary>
        private int _width;
        private int _height;

        public PhaseToHeightParm(int width, int height, string description)
        {
            this._width = width;
            this._height = height;
            this.Description = description;
            this.A = new double[width * height];
            this.B = new double[width * height];
            this.C = new double[width * height];
            this.MinPhase = new double[width * height];
            this.MaxPhase = new double[width * height];
            this.UnwrappedPhaseRef = new float[width * height];
            this.SetFloatABCBasedOnDouble();
        }

        /// <summary>
        /// Builds new arrays on each call, so the float copies never follow later writes to A, B or
        /// C by themselves; each value also loses precision to float.
        /// </summary>
        public void SetFloatABCBasedOnDouble()
        {
            this.AF = Array.ConvertAll(this.A, v => (float)v);
            this.BF = Array.ConvertAll(this.B, v => (float)v);
            this.CF = Array.ConvertAll(this.C, v => (float)v);
        }

        /// <summary>
        /// Arrays are cloned, not shared, so later writes to other leave this copy unchanged.
        /// </summary>
        public void DeepCloneFrom(PhaseToHeightParm other)
        {
            this._width = other._width;
            this._height = other._height;
            this.Description = other.Description;
            this.A = (double[])other.A.Clone();
            this.B = (double[])other.B.Clone();
            this.C = (double[])other.C.Clone();
            this.MinPhase = (double[])other.MinPhase.Clone();
            this.MaxPhase = (double[])other.MaxPhase.Clone();
            this.UnwrappedPhaseRef = (float[])other.UnwrappedPhaseRef.Clone();
            this.SetFloatABCBasedOnDouble();
        }

        /// <summary>
        /// Throws ArgumentException when the description is empty or an array is missing or not
        /// width x height long.
        /// </summary>
        public void Verify()
        {
            string error = string.IsNullOrEmpty(this.Description) ? "Description is empty!" : null;
            Array[] arrays = { this.A, this.B, this.C, this.MinPhase, this.MaxPhase, this.UnwrappedPhaseRef };
            string[] names = { "A", "B", "C", "MinPhase", "MaxPhase", "UnwrappedPhaseRef" };
            // The loop stops at the first failure, so only one fault is reported, and an empty
            // description is reported before any array.
            for (int i = 0; i < arrays.Length && null == error; i++)
            {
                // For example, at 2 x 2 a MaxPhase of length 3 gives "MaxPhase of [d] is null or
                // not 2 x 2 long!".
                if (null == arrays[i] || arrays[i].Length != this._width * this._height)
                {
                    error = string.Format("{0} of [{1}] is null or not {2} x {3} long!", names[i], this.Description, this._width, this._height);
                }
            }

            if (null != error)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    error));
            }
        }
    }
}
