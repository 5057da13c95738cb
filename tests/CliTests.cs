/*
 * Runs CLI commands against fresh temporary folders and checks exit codes, the printed JSON and
 * the files left on disk. It also tests Cfg and JsonMini directly. Settings are seeded by writing
 * launcher.json into the folder passed as the executable's folder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace IxdeVio.Tests
{
    public class CliTests
    {
        [Fact]
        public void ConfigPrintsPaths()
        {
            string exe = H.Temp();
            H.Write(Path.Combine(exe, "launcher.json"), "{\"baseUrl\":\" http://h/p \",\"installDir\":\"/srv/g\"}");
            Ran r = H.Cli(exe, "config");
            Assert.Equal(0, r.Code);
            Assert.Equal("http://h/p/", r.Json["baseUrl"]);
            Assert.Equal("/srv/g", r.Json["installDir"]);
            Assert.Equal(exe, r.Json["exeDir"]);
            Assert.Equal(Path.Combine(exe, "launcher.log"), r.Json["logPath"]);
        }

        [Fact]
        public void SizesMarksWhatFitsTheWorkArea()
        {
            Ran r = H.Cli(H.Temp(), "sizes");
            Assert.Equal(0, r.Code);
            Size desk = WinSize.WorkArea();
            Assert.Equal(desk.Width + "x" + desk.Height, r.Json["desktop"]);
            var sizes = (List<object>)r.Json["sizes"];
            // Ten sizes are expected. A size fits when its width fits and its height plus 40 fits:
            // 1280x720 fits a 1280x760 work area but not a 1280x759 one.
            Assert.Equal(10, sizes.Count);
            foreach (object o in sizes)
            {
                var s = (Dictionary<string, object>)o;
                Assert.Equal((int)s["w"] <= desk.Width && (int)s["h"] + 40 <= desk.Height, s["fits"]);
            }
        }

        [Fact]
        public void GetSizeHealsOnceThenLeavesTheFile()
        {
            string exe = H.Temp();
            string cfg = Path.Combine(exe, "launcher.json");
            // The stored size carries a suffix and the URL lacks its slash, so the first run heals
            // both and rewrites the file with the effective size.
            H.Write(cfg, "{\"baseUrl\":\"http://h/p\",\"windowSize\":\"1920x1080 (16:9)\"}");
            Ran r = H.Cli(exe, "getsize");
            Assert.Equal(true, r.Json["sizeHealed"]);
            Assert.Equal(true, r.Json["baseUrlHealed"]);
            Assert.Equal(true, r.Json["jsonRewritten"]);
            var disk = (Dictionary<string, object>)r.Json["jsonOnDisk"];
            Assert.Equal("http://h/p/", disk["baseUrl"]);
            Assert.Equal(r.Json["effective"], disk["windowSize"]);

            // The second run has nothing to heal, so the file's text must stay byte for byte the
            // same.
            string before = File.ReadAllText(cfg);
            r = H.Cli(exe, "getsize");
            Assert.Equal(true, r.Json["savedStillOffered"]);
            Assert.Equal(false, r.Json["baseUrlHealed"]);
            Assert.Equal(false, r.Json["jsonRewritten"]);
            Assert.Equal(before, File.ReadAllText(cfg));
            // a 1024x600 screen offers no size: the factory default
            Assert.Equal(WinSize.All[0], WinSize.Default(WinSize.ForDesktop(new Size(1024, 600))));
        }

        [Fact]
        public void DirInfoDecides()
        {
            string exe = H.Temp();
            // With no settings and no client present the answer is prompt. A system/Game.exe in
            // the folder makes the folder itself the client. A saved dirChosen overrides both.
            Assert.Equal("prompt", H.Cli(exe, "dirinfo").Json["decision"]);
            H.Write(Path.Combine(exe, "system", "Game.exe"), "MZ");
            Assert.Equal("exeDir-is-client", H.Cli(exe, "dirinfo").Json["decision"]);
            H.Write(Path.Combine(exe, "launcher.json"), "{\"installDir\":\"/srv/g\",\"dirChosen\":true}");
            Assert.Equal("saved", H.Cli(exe, "dirinfo").Json["decision"]);
        }

        [Fact]
        public void SetSizeWritesTheIniFromTheTemplate()
        {
            string exe = H.Temp(), inst = Path.Combine(exe, "client");
            Directory.CreateDirectory(inst);
            // The default install folder is client under the executable's folder. setsize creates
            // user/system.ini there with the keys in the order shown and saves the size with its
            // aspect suffix.
            Ran r = H.Cli(exe, "setsize", "1280x720");
            Assert.Equal(0, r.Code);
            string ini = File.ReadAllText(Path.Combine(inst, "user", "system.ini"));
            Assert.Contains("depth32=1", ini);
            Assert.Contains("fullScreen=0\r\npixel1024=1\r\nscrWidth=1280\r\nscrHeight=720\r\n[audio]", ini);
            Assert.Equal("1280x720 (16:9)", Cfg.Load(Path.Combine(exe, "launcher.json"), "").WindowSize);
            Assert.Equal("1280x720 (16:9)", H.Cli(exe, "sizes").Json["saved"]);
        }

        [Fact]
        public void SetSizeKeepsOtherKeys()
        {
            string exe = H.Temp(), inst = Path.Combine(exe, "client");
            // Only scrWidth in [video] changes, while the [gameOption] one stays 5. Spaces around
            // = are dropped on rewrite, and missing keys are appended at the end. A bare 800
            // yields height 600 and pixel1024=0.
            H.Write(Path.Combine(inst, "user", "system.ini"), "[gameOption]\r\nscrWidth=5\r\n[video]\r\nscrWidth = 1024\r\nfullScreen=1\r\nquality=2");
            Assert.Equal(0, H.Cli(exe, "setsize", "800").Code);
            Assert.Equal("[gameOption]\r\nscrWidth=5\r\n[video]\r\nscrWidth=800\r\nfullScreen=0\r\nquality=2\r\nscrHeight=600\r\npixel1024=0\r\n",
                File.ReadAllText(Path.Combine(inst, "user", "system.ini")));
        }

        [Fact]
        public void SetSizeRefusesWhatItCannotApply()
        {
            string exe = H.Temp();
            // Exit 2 for a width it cannot resolve or a missing argument, and exit 3 when no
            // client folder exists. None of these writes launcher.json.
            Assert.Equal(2, H.Cli(exe, "setsize", "1920").Code);
            Assert.Equal(2, H.Cli(exe, "setsize").Code);
            Assert.Equal(3, H.Cli(exe, "setsize", "800").Code);
            Assert.False(File.Exists(Path.Combine(exe, "launcher.json")));
        }

        [Fact]
        public void BadArgumentsExit2()
        {
            Ran r = H.Cli(H.Temp(), "config", "--bogus");
            Assert.Equal(2, r.Code);
            Assert.Contains("--bogus", r.Err);
            // Main without arguments prints usage and returns 2.
            Assert.Equal(2, Program.Main(new string[0]));
        }

        [Fact]
        public void LoadHealsBaseUrlAndSaveClearsDirty()
        {
            string path = Path.Combine(H.Temp(), "launcher.json");
            // A missing file gives the defaults and is not dirty.
            Cfg c = Cfg.Load(path, "/d");
            Assert.Equal("", c.BaseUrl);
            Assert.Equal("/d", c.InstallDir);
            Assert.False(c.Dirty);

            H.Write(path, "{\"baseUrl\":\"  http://h  \"}");
            c = Cfg.Load(path, "/d");
            Assert.True(c.Dirty);
            Assert.Equal("http://h/", c.BaseUrl);
            c.Save(path);
            Assert.False(c.Dirty);
            // After Save the file holds the healed URL, so a reload is clean. The saved installDir
            // wins over the new default "/x".
            Assert.False(Cfg.Load(path, "/x").Dirty);
            Assert.Equal("/d", Cfg.Load(path, "/x").InstallDir);
        }

        [Fact]
        public void JsonRoundTrips()
        {
            var d = new Dictionary<string, object>();
            // Mixes a quote, a backslash before n, a real newline, a tab, a control character and
            // non-ASCII text. The non-ASCII text must be escaped, so the written text lacks it.
            d["s"] = "q\"b\\n\n\t\u0001 出廠";
            d["n"] = new List<object> { 1, -2, 3000000000L, 1.5, true, false, null, new Dictionary<string, object>() };
            string text = JsonMini.Write(d);
            Assert.DoesNotContain("出", text);
            var back = JsonMini.AsObj(JsonMini.Parse(text));
            Assert.Equal(d["s"], back["s"]);
            // The list round-trips with each number's type intact: 1 and -2 as int, 3000000000 as
            // long, 1.5 as double.
            Assert.Equal(d["n"], back["n"]);
            Assert.Equal(2500.0, ((List<object>)JsonMini.AsObj(JsonMini.Parse(" { \"x\" : [ 2.5E3 ] } "))["x"])[0]);
            // A trailing comma and trailing text both throw FormatException.
            Assert.Throws<System.FormatException>(() => JsonMini.Parse("{\"a\":1,}"));
            Assert.Throws<System.FormatException>(() => JsonMini.Parse("[1] x"));
        }
    }
}
