using System;
using System.Reflection;

namespace PrineVia.Algorithm3D
{
    /// <summary>
    /// Settings of the phase unwrapping solution, read from its description.
    /// </summary>
    public class UnwrappingSettings
    {
        /// <summary>
        /// Interpolation kernels, numbered from 1.
        /// </summary>
        public enum InterpolationKernelType
        {
            Nearest = 1,
            Bilinear,
            Bicubic
        }

        /// <summary>
        /// The whole description; the key of the solution's phase-to-height parameters.
        /// </summary>
        public string Cali3dSolutionDescription { get; private set; }

        public int IndependantGridRowCnt { get; private set; }

        public int IndependantGridColCnt { get; private set; }

        public bool IsGridIndependant { get; private set; }

        /// <summary>
        /// Rows x columns of grids when they are independent, else 1.
        /// </summary>
        public int IndependantGridCnt
        {
            get
            {
                return this.IsGridIndependant ? this.IndependantGridRowCnt * this.IndependantGridColCnt : 1;
            }
        }

        /// <summary>
        /// Reads a description such as "SPSDRNCP_K2_R1_C1_IF": the solution's name, the kernel
        /// K&lt;n&gt;, R&lt;n&gt; rows and C&lt;n&gt; columns of grids, and IT or IF for independent
        /// grids or not.
        /// </summary>
        public void SetCali3dSolution(string description)
        {
            string[] parts = (description ?? string.Empty).Split('_');
            int kernel = 0, rowCnt = 0, colCnt = 0, value;
            bool? isGridIndependant = null;
            for (int i = 1; i < parts.Length; i++)
            {
                if ("IT" == parts[i] || "IF" == parts[i])
                {
                    isGridIndependant = ("IT" == parts[i]);
                }
                else if (parts[i].Length > 1 && int.TryParse(parts[i].Substring(1), out value))
                {
                    switch (parts[i][0])
                    {
                        case 'K': kernel = value; break;
                        case 'R': rowCnt = value; break;
                        case 'C': colCnt = value; break;
                    }
                }
            }

            // A missing part leaves its value at 0 and is refused with the counts below 1.
            if (string.IsNullOrEmpty(parts[0]) || kernel < 1 || rowCnt < 1 || colCnt < 1 || null == isGridIndependant)
            {
                throw new ArgumentException(string.Format("\r\nClass: {0}\r\nMethod: {1}!\r\nDetail: {2}",
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    string.Format("Solution description[{0}] must be Name_K<n>_R<n>_C<n>_IT or _IF with n not less than 1!", description)));
            }

            this.Cali3dSolutionDescription = description;
            this.IndependantGridRowCnt = rowCnt;
            this.IndependantGridColCnt = colCnt;
            this.IsGridIndependant = isGridIndependant.Value;
        }
    }
}
