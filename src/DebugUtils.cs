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
            string text = "failIfCannotCreateHook";
            return LoadValue(text, out loadedvalue) && loadedvalue.AlmostEqual(1);
        }


        public static double GetFilletRatioFromBarDiameter()
        {
            var loadedvalue = 0.0;
            string text = "filletRatioFromBarDiameter";
            if (LoadValue(text, out loadedvalue))
            {
                return loadedvalue;
            }
            return 0.1;
        }

        public static double GetMinSegLength()
        {
            string text = "minseg";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return MmToFeet(loadedvalue);
            }
            return MmToFeet(2.5);
        }

        public static double GetClosedContourTolerance()
        {
            string text = "ClosedContourTol";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return MmToFeet(loadedvalue);
            }
            return MmToFeet(50);
        }

        public static double GetHookTextRatio()
        {
            string text = "HookTextRatio";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return loadedvalue;
            }
            return 0.25;
        }

        internal static int GetNumberOfScalingIterations()
        {
            string text = "ScaleItarations";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return Convert.ToInt32(loadedvalue);
            }
            return 3;
        }

        public static double GetCellFactorWidth(bool bFor3dBar, bool bForUnfoldOffsetBar = false)
        {
            string text = bFor3dBar ? "CellFactorWidthFor3dBar" : "CellFactorWidthForUsualBars";
            if (bForUnfoldOffsetBar)
            {
                text = "CellFactorWidthForUnfoldOffset";
            }
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return loadedvalue;
            }

            if (bForUnfoldOffsetBar)
            {
                return 0.3;
            }

            return bFor3dBar ? 0.3 : 0.4;
        }

        public static double GetCellFactorHeight(bool bFor3dBar, bool bForUnfoldOffsetBar = false)
        {
            string text = bFor3dBar ? "CellFactorHeightFor3dBar" : "CellFactorHeightForUsualBars";
            if (bForUnfoldOffsetBar)
            {
                text = "CellFactorHeightForUnfoldOffset";
            }
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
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
            string text = "ArcDimRadius";
            string loadedvalue = "";
            if (LoadValue(text, out loadedvalue))
            {
                return loadedvalue ;
            }
            return "5mm";
        }

        internal static int GetUnfoldDegreeToAdd()
        {
            string text = "unfold";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return Convert.ToInt32(loadedvalue);
            }
            return 10;
        }

        internal static int GetOffsetNumberOfDiameters()
        {
            string text = "offset";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return Convert.ToInt32(loadedvalue);
            }
            return 5;
        }


        internal static double GetCloseToEndFactor()
        {
            string text = "CloseToEndFactor";
            double loadedvalue = 0;
            if (LoadValue(text, out loadedvalue))
            {
                return Convert.ToInt32(loadedvalue);
            }
            return 5;
        }

        public static bool LoadValue(string str, out string value)
        {
            value = "";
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
                if (line.ToLower().Contains(str.ToLower()))
                {
                    if (line.Length >= str.Length)
                    {
                        value = line.Substring(str.Length).Trim();
                    }
                    return true;
                }
            }
            return false;
        }

        public static bool LoadValue(string str, out double value)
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
                if (line.ToLower().Contains(str.ToLower()))
                {                
                    double.TryParse(line.Substring(str.Length).Trim(), out value);
                    return true;
                }
            }
            return false;
        }

        public static double MmToFeet(double mm)
        {
            return mm / 304.8;
        }
    }
}
