/*
 * Supplies tuning values for bending-detail generation. Each getter asks LoadValue for an override
 * keyed by name and otherwise returns a built-in default. Overrides come from
 * BendingDetailsDBG.txt, in the folder of the assembly that called LoadValue, and are read only
 * when the "BendingDetailEnableToolsFile" debug mode is set. The file is re-read on every call, so
 * edits take effect without a restart. Lengths in the file are in millimetres and are converted to
 * feet.
 */
using System;
using System.IO;
using System.Reflection;
using ReinforcementUtilities;
namespace BendingDetails
{
    public class DebugUtils
    {
        public static bool FailIfCannotCreateHookOrCrank()
        {
            double loadedvalue = 0;
            string key = "failIfCannotCreateHook";
            // This is true only when the key is present and parses to a value almost equal to 1. A
            // missing file, a missing key or any other number gives false.
            return LoadValue(key, out loadedvalue) && loadedvalue.AlmostEqual(1);
        }


        public static double GetFilletRatioFromBarDiameter()
        {
            var loadedvalue = 0.0;
            string key = "filletRatioFromBarDiameter";
            if (LoadValue(key, out loadedvalue))
            {
                return loadedvalue;
            }
            return 0.1;
        }

        public static double GetMinSegLength()
        {
            string key = "minseg";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                // The file value is in millimetres. For example, "minseg 3" gives 3 / 304.8 ≈
                // 0.00984 ft, while the default 2.5 mm gives about 0.0082 ft.
                return MmToFeet(loadedvalue);
            }
            return MmToFeet(2.5);
        }

        public static double GetClosedContourTolerance()
        {
            string key = "ClosedContourTol";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return MmToFeet(loadedvalue);
            }
            // With no override, the default is 50 mm, about 0.164 ft.
            return MmToFeet(50);
        }

        public static double GetHookTextRatio()
        {
            string key = "HookTextRatio";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return loadedvalue;
            }
            return 0.25;
        }

        internal static int GetNumberOfScalingIterations()
        {
            string key = "ScaleItarations";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                // Convert.ToInt32 rounds to the nearest integer and sends halves to the even
                // neighbour, so 2.5 gives 2 and 3.5 gives 4. A value outside the int range throws
                // OverflowException.
                return Convert.ToInt32(loadedvalue);
            }
            return 3;
        }

        public static double GetCellFactorWidth(bool bFor3dBar, bool bForUnfoldOffsetBar = false)
        {
            string key = bFor3dBar ? "CellFactorWidthFor3dBar" : "CellFactorWidthForUsualBars";
            // The unfold-offset key replaces the 3D or usual-bar key, so bFor3dBar is ignored when
            // bForUnfoldOffsetBar is true.
            if (bForUnfoldOffsetBar)
            {
                key = "CellFactorWidthForUnfoldOffset";
            }
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return loadedvalue;
            }

            if (bForUnfoldOffsetBar)
            {
                return 0.3;
            }

            // The defaults are 0.3 for unfold-offset or 3D bars and 0.4 for usual bars.
            // GetCellFactorHeight uses the same values.
            return bFor3dBar ? 0.3 : 0.4;
        }

        public static double GetCellFactorHeight(bool bFor3dBar, bool bForUnfoldOffsetBar = false)
        {
            string key = bFor3dBar ? "CellFactorHeightFor3dBar" : "CellFactorHeightForUsualBars";
            if (bForUnfoldOffsetBar)
            {
                key = "CellFactorHeightForUnfoldOffset";
            }
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return loadedvalue;
            }

            if (bForUnfoldOffsetBar)
            {
                return 0.3;
            }

            return bFor3dBar ? 0.3 : 0.4;
        }

        public static string GetDefaultArcDimRadius()
        {
            string key = "ArcDimRadius";
            string loadedvalue = "";
            if (LoadValue(key, out loadedvalue))
            {
                return loadedvalue ;
            }
            // The value is returned as text with its unit, for example "5mm", and is not converted
            // here.
            return "5mm";
        }

        internal static int GetUnfoldDegreeToAdd()
        {
            string key = "unfold";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return Convert.ToInt32(loadedvalue);
            }
            return 10;
        }

        internal static int GetOffsetNumberOfDiameters()
        {
            string key = "offset";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return Convert.ToInt32(loadedvalue);
            }
            return 5;
        }


        internal static double GetCloseToEndFactor()
        {
            string key = "CloseToEndFactor";
            double loadedvalue = 0;
            if (LoadValue(key, out loadedvalue))
            {
                return loadedvalue;
            }
            return 5;
        }

        public static bool LoadValue(string key, out string value)
        {
            value = "";
            // With the debug mode off, the file is never touched and every getter falls back to
            // its default.
            if (!BendingDetailInternals.IsDebugModeSet("BendingDetailEnableToolsFile"))
            {
                return false;
            }

            var asmloc = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var path = $@"{asmloc}\BendingDetailsDBG.txt";
            if (!File.Exists(path))
            {
                return false;
            }
            var lines = File.ReadAllLines(path);

            foreach (var line in lines)
            {
                // Split() breaks on whitespace, so the first token must equal the key, ignoring
                // case. A line with leading spaces has an empty first token and never matches.
                // Only the first matching line counts.
                if (line.Split()[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    if (line.Length >= key.Length)
                    {
                        // A matching first token means the line starts with the key, so cutting
                        // off key.Length characters and trimming leaves the rest. For example,
                        // "ArcDimRadius  8mm" gives "8mm", and a bare key gives "".
                        value = line.Substring(key.Length).Trim();
                    }
                    return true;
                }
            }
            return false;
        }

        public static bool LoadValue(string key, out double value)
        {
            value = 0;
            if (!BendingDetailInternals.IsDebugModeSet("BendingDetailEnableToolsFile"))
            {
                return false;
            }
            var asmloc = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var path = $@"{asmloc}\BendingDetailsDBG.txt";
            if (!File.Exists(path))
            {
                return false;
            }
            var lines = File.ReadAllLines(path);

            foreach (var line in lines)
            {
                if (line.Split()[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                {                
                    // This stops at the first matching line even if parsing fails. In that case it
                    // returns false with value 0, and later lines with the same key are ignored.
                    // Parsing uses the current culture's number format.
                    return double.TryParse(line.Substring(key.Length).Trim(), out value);
                }
            }
            return false;
        }

        public static double MmToFeet(double mm)
        {
            // There are 304.8 mm in a foot, so 50 mm becomes about 0.164 ft.
            return mm / 304.8;
        }
    }
}
