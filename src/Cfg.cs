/*
 * Reads and writes the launcher settings as one flat JSON object through JsonMini. Absent or
 * wrongly typed keys fall back to defaults. Load tidies the base URL and sets Dirty when that
 * changed the stored text, so the caller can decide to Save. Save writes all four fields back and
 * clears Dirty.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxdeVio
{
    // launcher.json: baseUrl, installDir, windowSize, dirChosen
    public class Cfg
    {
        public string BaseUrl = "";
        public string InstallDir = "";
        public string WindowSize = "";
        public bool DirChosen;
        public bool Dirty;      // Load 改过值, 尚未 Save

        public static Cfg Load(string path, string defaultInstallDir)
        {
            var c = new Cfg();
            c.InstallDir = defaultInstallDir;
            // With no settings file, the defaults are returned and Dirty stays false.
            if (!File.Exists(path)) return c;
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(path, Encoding.UTF8)));
            c.BaseUrl = JsonMini.Str(o, "baseUrl", "");
            c.InstallDir = JsonMini.Str(o, "installDir", defaultInstallDir);
            c.WindowSize = JsonMini.Str(o, "windowSize", "");
            c.DirChosen = JsonMini.Bool(o, "dirChosen", false);
            // baseUrl 去掉首尾空白, 补上结尾的 /
            string b = c.BaseUrl.Trim();
            if (b.Length > 0 && !b.EndsWith("/")) b += "/";
            c.Dirty = b != c.BaseUrl;
            c.BaseUrl = b;
            return c;
        }

        public void Save(string path)
        {
            var d = new Dictionary<string, object>();
            d["baseUrl"] = BaseUrl;
            d["installDir"] = InstallDir;
            d["windowSize"] = WindowSize;
            d["dirChosen"] = DirChosen;
            File.WriteAllText(path, JsonMini.Write(d), new UTF8Encoding(false));
            Dirty = false;
        }
    }
}
