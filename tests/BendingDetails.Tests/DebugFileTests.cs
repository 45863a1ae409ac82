/*
 * Checks that DebugUtils reads tuning values from a text file beside the add-in assembly only
 * while REVIT_DEBUG_MODES is BendingDetailEnableToolsFile, and otherwise falls back to its
 * defaults.
 */
using System;
using System.IO;
using Xunit;

namespace BendingDetails.Tests
{
    public class DebugFileTests
    {
        [Fact]
        public void TuningValuesComeFromTheFileOnlyWhileTheDebugModeIsSet()
        {
            // the add-in builds the path with a backslash: on Linux that names a file beside its folder
            string path = Path.GetDirectoryName(typeof(DebugUtils).Assembly.Location) + "\\BendingDetailsDBG.txt";
            string modes = Environment.GetEnvironmentVariable("REVIT_DEBUG_MODES");
            try
            {
                // Each line is a name followed by a value; minseg is given in mm.
                File.WriteAllLines(path, new[] { "ScaleItarations 5", "minseg 10" });
                Environment.SetEnvironmentVariable("REVIT_DEBUG_MODES", "BendingDetailEnableToolsFile");
                Assert.True(DebugUtils.LoadValue("ScaleItarations", out double iterations));
                Assert.Equal(5, iterations);
                // The file's 10 mm, converted to feet.
                Assert.Equal(10 / 304.8, DebugUtils.GetMinSegLength(), 12);
                // The file has no hook text ratio, so 0.25 comes back.
                Assert.Equal(0.25, DebugUtils.GetHookTextRatio());

                Environment.SetEnvironmentVariable("REVIT_DEBUG_MODES", null);
                // With the mode cleared, the file is ignored and the minimum segment length is 2.5
                // mm.
                Assert.Equal(2.5 / 304.8, DebugUtils.GetMinSegLength(), 12);

                Environment.SetEnvironmentVariable("REVIT_DEBUG_MODES", "BendingDetailEnableToolsFile");
                File.Delete(path);
                // With the mode on but no file, the same 2.5 mm default applies.
                Assert.Equal(2.5 / 304.8, DebugUtils.GetMinSegLength(), 12);
            }
            finally
            {
                // Removes the file and restores the variable even when an assert fails.
                File.Delete(path);
                Environment.SetEnvironmentVariable("REVIT_DEBUG_MODES", modes);
            }
        }
    }
}
