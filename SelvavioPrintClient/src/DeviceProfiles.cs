/*
 * Maps a printer driver name to one of a fixed set of model labels and returns setup hint text for
 * a model. Guess checks a vendor keyword first and then a model number, and falls back to Custom
 * when nothing matches; IsTarget treats Custom or a blank value as not a target, which sends Hint
 * to its free-form text.
 */
using System;
using System.Text.RegularExpressions;

namespace Selvavio.PrintClient {
    // 目标机型与对应的配置提示；Guess() 只按驱动名猜测机型，最终仍交由用户确认。
    public static class DeviceProfiles {
        public const string Custom = "自定义";
        public const string Km1250 = "柯尼卡美能达 1250";
        public const string KmC7000 = "柯尼卡美能达 C7000";
        public const string KmC658 = "柯尼卡美能达 C658";
        public const string Riso9050 = "理想闪彩 9050";
        public const string Hp77650 = "惠普页宽 77650";
        public const string XeroxJ75 = "施乐 J75";
        public const string CanonC5560 = "佳能 C5560";

        public static readonly string[] Names = new string[] {
            Custom, Km1250, KmC7000, KmC658, Riso9050, Hp77650, XeroxJ75, CanonC5560
        };

        public static bool IsTarget(string model) {
            return !string.IsNullOrWhiteSpace(model) && model != Custom;
        }

        public static string Guess(string driverName) {
            // Null becomes an empty string, so Guess(null) returns Custom; upper-casing lets Latin
            // keywords match in any case.
            string name = (driverName ?? "").ToUpperInvariant();
            // A Konica name with none of the three numbers falls through to the other vendor
            // checks. Example: "bizhub PRESS 1250" becomes "BIZHUB PRESS 1250" and returns Km1250.
            if (Regex.IsMatch(name, "KONICA|MINOLTA|BIZHUB|柯美|柯尼卡")) {
                if (name.Contains("C7000")) {
                    return KmC7000;
                }
                if (name.Contains("C658")) {
                    return KmC658;
                }
                if (name.Contains("1250")) {
                    return Km1250;
                }
            }
            if (Regex.IsMatch(name, "RISO|COMCOLOR|闪彩|理想") && name.Contains("9050")) {
                return Riso9050;
            }
            if (Regex.IsMatch(name, "HP|PAGEWIDE|惠普") && name.Contains("77650")) {
                return Hp77650;
            }
            // Word boundaries need J75 to stand alone: "XEROX J75 PS" matches, "J750" does not.
            if (Regex.IsMatch(name, "XEROX|施乐") && Regex.IsMatch(name, "\\bJ75\\b")) {
                return XeroxJ75;
            }
            if (Regex.IsMatch(name, "CANON|佳能") && name.Contains("C5560")) {
                return CanonC5560;
            }
            return Custom;
        }

        public static string Hint(string model) {
            if (model == Km1250) {
                return "推荐先配置 1250 的 3/4/5 号吸风纸柜；可按现场情况增减或改选。";
            }
            if (model == Riso9050) {
                return "推荐先配置 9050 的手送纸盒；可按现场情况改选。驱动名以本机列表为准。";
            }
            // Null, blank or Custom models fail IsTarget and get the last hint.
            if (IsTarget(model)) {
                return "该机型的纸盒和选配件因现场安装而异；只填实际存在的槽位及驱动纸盒名。";
            }
            return "可自由填写槽位、驱动纸盒名和实际装纸编码。";
        }
    }
}
