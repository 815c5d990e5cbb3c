/*
 * Checks that a calibration parameter set turns phase into height per pixel, refuses out-of-range
 * pixels, survives a save and load, and deep-copies independently. It also checks that
 * verification reports the first fault it finds, with a reason and an error state.
 */
using System;
using System.IO;
using PrineVia.Algorithm3D;
using PrineVia.Calibration3D;
using PrineVia.CommonElement;
using Xunit;

namespace PrineVia.Calibration3D.Tests
{
    public class Cali3DParmTests
    {
        [Fact]
        public void TurnsAPhaseIntoAHeightAtAPixel()
        {
            // A 4 x 3 grid, so pixel (3, 2) is index 2 * 4 + 3 = 11.
            Cali3DParm parm = new Cali3DParm(4, 3);
            parm.PhaseToHeightParmList.Add(new PhaseToHeightParm(4, 3, "d"));

            parm.SetABC(3, 2, 2, 0.5, 1, 0);

            // With coefficients 2, 0.5 and 1 at that pixel, phase 2 gives -7 and phase 0 gives 0.
            Assert.Equal(-7, parm.GetHeightFromPhase(3, 2, 2, 0));
            Assert.Equal(0, parm.GetHeightFromPhase(3, 2, 0, 0));
            Assert.Equal(0.5f, parm.PhaseToHeightParmList[0].BF[11]);
            // Column 4 is past the last column of a 4-wide image. A[4], which is (0, 1) in
            // row-major order, stays 0, so the refused write does not spill into the next row.
            Assert.Throws<ArgumentException>(() => parm.SetABC(4, 0, 2, 0.5, 1, 0));
            Assert.Throws<ArgumentException>(() => parm.GetHeightFromPhase(4, 0, 2, 0));
            Assert.Equal(0, parm.PhaseToHeightParmList[0].A[4]);
        }

        [Fact]
        public void SavesAndLoadsACalibration()
        {
            Cali3DParm parm = Calibration.CurrentParm(Calibration.MakeCalibratedTool());
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            parm.Serialize(folder);
            Assert.True(File.Exists(Path.Combine(folder, parm.CALI3D_FILE_NAME)));
            Cali3DParm loaded = Cali3DParm.Deserialize(folder, LightingPMP3DType.X);
            // AF is not saved, so it stays null until InitAfterDeserialize rebuilds it.
            Assert.Null(loaded.PhaseToHeightParmList[0].AF);
            loaded.InitAfterDeserialize();

            Assert.Equal(parm.PhaseToHeightParmList[0].AF, loaded.PhaseToHeightParmList[0].AF);
            Assert.Equal(parm.GetHeightFromPhase(5, 4, 10.5, 0), loaded.GetHeightFromPhase(5, 4, 10.5, 0));
            Assert.Equal(Cali3DParm.StateInfo.Success, loaded.CaliParmStateInfo);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Deserialize_RefusesAMissingFolderOrFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Without the folder, the message names the directory; with the folder but no file, it
            // names the file, which carries the lighting's name.
            Assert.Contains("Directory:" + folder, Assert.Throws<IOException>(() => Cali3DParm.Deserialize(folder)).Message);

            Directory.CreateDirectory(folder);
            Assert.Contains("File:" + Path.Combine(folder, "Y"), Assert.Throws<IOException>(() => Cali3DParm.Deserialize(folder, LightingPMP3DType.Y)).Message);
            Directory.Delete(folder);
        }

        [Fact]
        public void CopiesACalibrationWithEveryEntry()
        {
            Cali3DParm parm = Calibration.CurrentParm(Calibration.MakeCalibratedTool());
            Cali3DParm copy = new Cali3DParm(1, 1);

            // DeepCloneForm fills a 1 x 1 set with the full-size calibration, which then passes
            // verification.
            copy.DeepCloneForm(parm);
            Cali3DParm.VerifyCali3DParm(copy);

            Assert.Equal(parm.GetHeightFromPhase(5, 4, 10.5, 0), copy.GetHeightFromPhase(5, 4, 10.5, 0));
            Assert.Equal(parm.PhaseToHeightParmList[0].UnwrappedPhaseRef, copy.PhaseToHeightParmList[0].UnwrappedPhaseRef);
            // Zeroing the source's coefficients at (5, 4) must not change the copy.
            parm.SetABC(5, 4, 0, 0, 0, 0);
            Assert.NotEqual(parm.GetHeightFromPhase(5, 4, 10.5, 0), copy.GetHeightFromPhase(5, 4, 10.5, 0));
        }

        [Fact]
        public void VerifyCali3DParm_LeavesErrorAndItsReason()
        {
            // Each step fixes one fault and exposes the next: no entries, no index entry, a key
            // that differs from the description, then a short MaxPhase.
            Cali3DParm parm = new Cali3DParm(2, 2);
            Assert.ThrowsAny<ArgumentException>(() => Cali3DParm.VerifyCali3DParm(parm));
            Assert.Contains("count is 0", parm.ErrorInfo);

            parm.PhaseToHeightParmList.Add(new PhaseToHeightParm(2, 2, "d"));
            Assert.ThrowsAny<ArgumentException>(() => Cali3DParm.VerifyCali3DParm(parm));
            Assert.Contains("is not equal to", parm.ErrorInfo);

            parm.PhaseToHeightParmIndexHt.Add("e", 0);
            Assert.ThrowsAny<ArgumentException>(() => Cali3DParm.VerifyCali3DParm(parm));
            Assert.Contains("Description[d]", parm.ErrorInfo);

            parm.PhaseToHeightParmIndexHt.Clear();
            parm.PhaseToHeightParmIndexHt.Add("d", 0);
            parm.PhaseToHeightParmList[0].MaxPhase = new double[3];
            Assert.ThrowsAny<ArgumentException>(() => Cali3DParm.VerifyCali3DParm(parm));
            Assert.Contains("MaxPhase of [d]", parm.ErrorInfo);
            Assert.Equal(Cali3DParm.StateInfo.Error, parm.CaliParmStateInfo);

            // With the right length the set passes and the state turns to Success; an empty
            // description is then caught by the entry's own Verify.
            parm.PhaseToHeightParmList[0].MaxPhase = new double[4];
            Cali3DParm.VerifyCali3DParm(parm);
            Assert.Equal(Cali3DParm.StateInfo.Success, parm.CaliParmStateInfo);
            parm.PhaseToHeightParmList[0].Description = string.Empty;
            Assert.Contains("Description is empty", Assert.Throws<ArgumentException>(() => parm.PhaseToHeightParmList[0].Verify()).Message);
        }
    }
}
