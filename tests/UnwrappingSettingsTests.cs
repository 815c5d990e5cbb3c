using System;
using PrineVia.Algorithm3D;
using Xunit;

namespace PrineVia.Calibration3D.Tests
{
    public class UnwrappingSettingsTests
    {
        [Fact]
        public void SetCali3dSolution_ReadsGridsAndKeepsTheSettingsOnAMalformedDescription()
        {
            UnwrappingSettings settings = new UnwrappingSettings();
            settings.SetCali3dSolution("SPSDRNCP_K2_R2_C3_IF");
            // With the F flag the row and column counts are still read, but the grid count stays
            // at 1.
            Assert.Equal(new[] { 2, 3, 1 }, new[] { settings.IndependantGridRowCnt, settings.IndependantGridColCnt, settings.IndependantGridCnt });
            Assert.False(settings.IsGridIndependant);

            settings.SetCali3dSolution("SPSDRNCP_K2_R2_C3_IT");
            Assert.True(settings.IsGridIndependant);
            // With the T flag the grid count becomes 2 × 3.
            Assert.Equal(6, settings.IndependantGridCnt);

            foreach (string description in new[] { "SPSDRNCP_K2_R0_C3_IT", "SPSDRNCP_K2_C3_IT", "SPSDRNCP_K2_R2_C3", "SPSDRNCP_R2_C3_IF", "_K2_R2_C3_IF", null })
            {
                Assert.Throws<ArgumentException>(() => settings.SetCali3dSolution(description));
            }

            // Each rejection leaves the earlier description and grid count in place.
            Assert.Equal("SPSDRNCP_K2_R2_C3_IT", settings.Cali3dSolutionDescription);
            Assert.Equal(6, settings.IndependantGridCnt);
        }
    }
}
