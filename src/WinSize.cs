using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace IxdeVio
{
    // ====================================================================
    //  游戏窗口分辨率
    //  ---------------------------
    //  游戏在 system.ini 里记 {fullScreen, scrWidth, scrHeight}.
    //  这里 fullScreen 永远写 0, 只用窗口模式.
    // ====================================================================
    public static class WinSize
    {
        /// <summary>
        /// Order matters: ForDesktop keeps it, and Default picks the second fitting row.
        /// </summary>
        public static readonly string[][] All = new string[][] {
            new string[] { "800x600 (出廠預設)", "800", "600" },
            new string[] { "1024x768 (4:3)",   "1024", "768"  },
            new string[] { "1024x1024 (1:1)",  "1024", "1024" },
            new string[] { "1152x864 (4:3)",   "1152", "864"  },
            new string[] { "1280x720 (16:9)",  "1280", "720"  },
            new string[] { "1280x800 (16:10)", "1280", "800"  },
            new string[] { "1280x1024 (5:4)",  "1280", "1024" },
            new string[] { "1366x768 (16:9)",  "1366", "768"  },
            new string[] { "1600x900 (16:9)",  "1600", "900"  },
            new string[] { "1920x1080 (16:9)", "1920", "1080" }
        };

        /// <summary>
        /// Written as ASCII only when system.ini does not exist yet; Apply then sets its four video
        /// keys.
        /// </summary>
        public const string IniTemplate =
            "[video]\r\n" +
            "texture=0\r\n" +
            "animation=1\r\n" +
            "cameraRotate=1\r\n" +
            "groundMark=1\r\n" +
            "depth32=1\r\n" +
            "quality=0\r\n" +
            "fullScreen=0\r\n" +
            "pixel1024=1\r\n" +
            "[audio]\r\n" +
            "musicSound=5\r\n" +
            "musicEffect=10\r\n" +
            "[gameOption]\r\n" +
            "runMode=0\r\n" +
            "helpMode=0\r\n";

        /// <summary>
        /// The Win32 call replaces or adds one key in a section, leaves the rest of the file as it
        /// is and returns false when the write fails.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool WritePrivateProfileStringA(string lpAppName, string lpKeyName,
            string lpString, string lpFileName);

        // 默认取候选列表里的第二项, 只有一项时取第一项.
        public static string[] Default(List<string[]> shown)
        {
            // On a work area smaller than 800x640 ForDesktop returns nothing: the factory default then.
            return shown.Count == 0 ? All[0] : shown[shown.Count > 1 ? 1 : 0];
        }

        // 记忆里存的那条在本机桌面是否还属于候选列表; 不在 (或没存过) 则返回 null.
        public static string[] SanitizeSaved(string label, List<string[]> shown)
        {
            if (label == null || label.Length == 0) return null;   // 没存过
            // The match is exact and case-sensitive on the full label, so a WxH shorthand stored
            // instead of a label is never found.
            foreach (string[] s in shown)
                if (s[0] == label) return s;
            return null;
        }

        // 桌面能装下的 mode, 用工作区而不是全屏.
        public static List<string[]> ForDesktop(Size wa)
        {
            List<string[]> fit = new List<string[]>();
            foreach (string[] r in All)
            {
                // Example: a 1280x984 work area admits rows up to 1280x800 but not 1280x1024,
                // because 1024 + 40 > 984. The returned rows are the same arrays as in All.
                int w = int.Parse(r[1], CultureInfo.InvariantCulture);
                int h = int.Parse(r[2], CultureInfo.InvariantCulture);
                // 高度另留 40 给窗口标题栏和边框
                if (w <= wa.Width && h + 40 <= wa.Height) fit.Add(r);
            }
            return fit;
        }

        // 主屏工作区的大小 (减掉任务栏后窗口能放下的地方).
        public static Size WorkArea()
        {
            try { return Screen.PrimaryScreen.WorkingArea.Size; }
            catch (Exception)
            {
                // If the screen cannot be queried, 1024x768 offers 800x600 only (768 + 40 > 768).
                return new Size(1024, 768);   // 拿不到就按保守值
            }
        }

        // 支持 "1280x800" 和裸标签两种写法
        public static string[] Find(List<string[]> list, string label)
        {
            // Lookup runs in three passes: exact label in the list, then case-insensitive prefix
            // in the list, then a prefix over All only when an 'x' follows the first character.
            // "1280" gives the first fitting 1280 row, 1280x720. An empty label matches the first
            // row of a non-empty list.
            foreach (string[] s in list) if (s[0] == label) return s;
            foreach (string[] s in list)
                if (s[0].StartsWith(label, StringComparison.OrdinalIgnoreCase)) return s;
            foreach (string[] s in All)
                if (label.IndexOf('x') > 0 && s[0].StartsWith(label, StringComparison.OrdinalIgnoreCase))
                    return s;
            return null;
        }

        // 仅写 [video] 里这四项, 其余原样保留
        public static string Apply(string dir, string[] s)
        {
            // A missing install folder is reported without creating anything.
            if (!Directory.Exists(dir)) return "installDir 不存在: " + dir;
            string user = Path.Combine(dir, "user");
            string ini = Path.Combine(user, "system.ini");
            try
            {
                if (!Directory.Exists(user)) Directory.CreateDirectory(user);
                if (!File.Exists(ini)) File.WriteAllText(ini, IniTemplate, Encoding.ASCII);
                // &= does not short-circuit, so all four writes are attempted even after one
                // fails.
                bool ok = WritePrivateProfileStringA("video", "fullScreen", "0", ini);      // 见上, 必须 0
                ok &= WritePrivateProfileStringA("video", "scrWidth", s[1], ini);
                ok &= WritePrivateProfileStringA("video", "scrHeight", s[2], ini);
                // pixel1024 is 1 for widths of at least 1000: 800x600 gets 0, and every other row
                // gets 1.
                ok &= WritePrivateProfileStringA("video", "pixel1024",
                    int.Parse(s[1], CultureInfo.InvariantCulture) >= 1000 ? "1" : "0", ini);
                return ok ? null : "system.ini 写入失败: " + ini;
            }
            catch (Exception e) { return e.Message; }
        }

        // 诊断: 读 system.ini 里某个 key 的当前值 (没有则返回空)
        public static string ReadIni(string dir, string key)
        {
            string ini = Path.Combine(Path.Combine(dir, "user"), "system.ini");
            if (!File.Exists(ini)) return "";
            try
            {
                foreach (string raw in File.ReadAllLines(ini))
                {
                    string line = raw.Trim();
                    // The first line starting with key= wins, in any section, compared ignoring
                    // case. Including "=" keeps fullScreen from matching a longer key name.
                    if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                        return line.Substring(key.Length + 1).Trim();
                }
            }
            catch (Exception) { }
            return "";
        }
    }
}
