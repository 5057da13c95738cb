/*
 * Runs the launcher without a window. args[1] names the command and later arguments are flags;
 * launcher.json beside the exe supplies the config, which --base and --install override in memory.
 * The sizes, setsize, getsize, dirinfo and config commands read only local state or the game's
 * system.ini, print one JSON object and return before the baseUrl check. The other commands go
 * through Engine, print a text summary and can write a JSON report with --report. Exit codes are 0
 * for success, 1 when verification or sync found problems, 2 for usage, config or thrown errors,
 * and 3 when setsize cannot write system.ini.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxdeVio
{
    // 无窗口核心:给没有桌面权限的 agent 当 API 用
    //   Launcher.exe --cli install                       一路装到位
    //   Launcher.exe --cli update                        只做增量
    //   Launcher.exe --cli repair                        全量校验修复
    //   Launcher.exe --cli verify [--install DIR]        只校验,不下载
    //                                                    (退出码 0 = 全对, 1 = 有走样文件)
    //   Launcher.exe --cli announce                      只拉公告
    //   Launcher.exe --cli config                        印出配置
    //   Launcher.exe --cli sizes                          列分辨率 + 游戏窗口

    public static class Cli
    {
        public static int Run(string[] args, string exeDir)
        {
            // With no command cmd is empty and matches no branch, so the run ends at the baseUrl
            // check or the usage message, both with exit code 2.
            string cmd = args.Length > 1 ? args[1] : "";
            string baseArg = null, installArg = null, logArg = null, reportArg = null;
            string setSizeArg = null;
            bool resume = true;
            int retries = 3;

            // Flags that take a value consume the next argument through ++i. A value flag given
            // last has no value and falls to the later branches: "install --base" ends with
            // "unknown arg: --base" and exit 2. For setsize, the first argument not taken as a
            // flag becomes the size, and a second one is rejected.
            for (int i = 2; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--base"   && i + 1 < args.Length) baseArg = args[++i];
                else if (a == "--install" && i + 1 < args.Length) installArg = args[++i];
                else if (a == "--log"     && i + 1 < args.Length) logArg = args[++i];
                else if (a == "--report"  && i + 1 < args.Length) reportArg = args[++i];
                else if (a == "--no-resume") resume = false;
                else if (a == "--retries" && i + 1 < args.Length)
                    retries = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (cmd == "setsize" && setSizeArg == null)
                    setSizeArg = a;
                else
                {
                    Console.Error.WriteLine("unknown arg: " + a);
                    return 2;
                }
            }

            string cfgPath = Path.Combine(exeDir, "launcher.json");
            // Cfg.Load is also handed <exeDir>\client. The overrides below change only the loaded
            // object, yet setsize and getsize may Save it, so an override passed with them is
            // written to launcher.json too.
            Cfg cfg = Cfg.Load(cfgPath, Path.Combine(exeDir, "client"));
            if (baseArg != null) cfg.BaseUrl = baseArg;
            if (installArg != null) cfg.InstallDir = installArg;

            // The log file is opened for every command, including the local ones that never write
            // to it here.
            string logPath = logArg ?? Path.Combine(exeDir, "launcher.log");
            var log = new Log(logPath);
            var eng = new Engine(cfg, log);
            eng.Resume = resume;
            eng.Retries = retries;

            if (cmd == "sizes")                  // 只列,不连网
            {
                // Each mode in All is listed with its pixel size and whether the current work area
                // fits it. Contains compares array references, which works because ForDesktop
                // returns the same row arrays held in All.
                Size desk = WinSize.WorkArea();
                var sizes = new List<object>();
                foreach (string[] s in WinSize.All)
                {
                    var d = new Dictionary<string, object>();
                    d["label"] = s[0];
                    d["w"] = int.Parse(s[1], CultureInfo.InvariantCulture);
                    d["h"] = int.Parse(s[2], CultureInfo.InvariantCulture);
                    d["fits"] = WinSize.ForDesktop(desk).Contains(s);
                    sizes.Add(d);
                }
                var rep = new Dictionary<string, object>();
                rep["desktop"] = desk.Width + "x" + desk.Height;
                rep["installDir"] = cfg.InstallDir;
                rep["saved"] = cfg.WindowSize;      // launcher.json 里存的
                // ReadIni gives "" when system.ini or the key is missing, so a fresh install shows
                // empty ini values.
                rep["ini"] = new Dictionary<string, object>() {
                        { "fullScreen", WinSize.ReadIni(cfg.InstallDir, "fullScreen") },
                        { "scrWidth",   WinSize.ReadIni(cfg.InstallDir, "scrWidth") },
                        { "scrHeight",  WinSize.ReadIni(cfg.InstallDir, "scrHeight") },
                        { "pixel1024",  WinSize.ReadIni(cfg.InstallDir, "pixel1024") } };
                rep["sizes"] = sizes;
                Console.WriteLine(JsonMini.Write(rep));
                return 0;
            }

            if (cmd == "setsize")
            {
                if (setSizeArg == null)
                {
                    Console.Error.WriteLine("usage: --cli setsize <label|WxH>");
                    return 2;
                }
                // The size is resolved against the fitting modes first, but Find also accepts a
                // WxH prefix from the full list. So "1920x1080" is applied even on a desktop too
                // small to offer it, while a bare "1920" is not found there and exits 2.
                List<string[]> shown = WinSize.ForDesktop(WinSize.WorkArea());
                string[] size = WinSize.Find(shown, setSizeArg);
                if (size == null)
                {
                    Console.Error.WriteLine("unknown size: " + setSizeArg);
                    return 2;
                }
                // Apply returns null on success or an error message. The label reaches
                // launcher.json only after the ini write succeeded.
                string err = WinSize.Apply(cfg.InstallDir, size);
                if (err != null)
                {
                    Console.Error.WriteLine("ERROR: " + err);
                    return 3;
                }
                cfg.WindowSize = size[0];           // 记下来,下次自动套用
                cfg.Save(cfgPath);
                var r = new Dictionary<string, object>();
                r["ok"] = 1d;
                r["label"] = size[0];
                r["ini"] = Path.Combine(Path.Combine(cfg.InstallDir, "user"), "system.ini");
                r["fullScreen"] = WinSize.ReadIni(cfg.InstallDir, "fullScreen");
                r["scrWidth"] = WinSize.ReadIni(cfg.InstallDir, "scrWidth");
                r["scrHeight"] = WinSize.ReadIni(cfg.InstallDir, "scrHeight");
                r["pixel1024"] = WinSize.ReadIni(cfg.InstallDir, "pixel1024");
                Console.WriteLine(JsonMini.Write(r));
                return 0;
            }

            if (cmd == "getsize")
            {
                // Diagnostic: reports whether the saved windowSize is still offered by
                // this desktop, heals it to the default when it is not, and shows what
                // launcher.json and system.ini hold.
                Size desk = WinSize.WorkArea();
                List<string[]> shown = WinSize.ForDesktop(desk);
                string saved = cfg.WindowSize;
                // pick is the saved row only when its label exactly matches a mode that fits now;
                // otherwise effective falls back to Default. Example: a 1920x1040 work area ends
                // the fitting list at 1600x900, because 1080 + 40 > 1040. A saved "1920x1080
                // (16:9)" then gives pick null, effective "1024x768 (4:3)" and healed true.
                string[] pick = WinSize.SanitizeSaved(saved, shown);
                string effective = pick != null ? pick[0] : WinSize.Default(shown)[0];
                // An empty saved label is not healed: the default is reported as effective but not
                // stored.
                bool healed = saved.Length > 0 && pick == null;
                bool wasDirty = cfg.Dirty;      // must read BEFORE we heal + Save()
                if (healed)
                    cfg.WindowSize = effective;
                // launcher.json is rewritten when the loaded Cfg was already dirty or the size was
                // healed; otherwise the file is left untouched.
                bool rewrote = cfg.Dirty || healed;
                if (rewrote)
                    cfg.Save(cfgPath);
                var jsonDisk = new Dictionary<string, object>();    // what is ON DISK, not in memory
                try
                {
                    if (File.Exists(cfgPath))
                    {
                        // The file is re-read after the possible Save so the report shows what
                        // actually persisted. A missing key reads as "", and any read or parse
                        // failure leaves jsonOnDisk empty.
                        Dictionary<string, object> diskCfg = JsonMini.AsObj(JsonMini.Parse(File.ReadAllText(cfgPath, Encoding.UTF8)));
                        if (diskCfg != null)
                        {
                            jsonDisk["baseUrl"] = JsonMini.Str(diskCfg, "baseUrl", "");
                            jsonDisk["installDir"] = JsonMini.Str(diskCfg, "installDir", "");
                            jsonDisk["windowSize"] = JsonMini.Str(diskCfg, "windowSize", "");
                        }
                    }
                }
                catch (Exception)
                {
                }
                var r = new Dictionary<string, object>();
                r["ok"] = 1d;
                r["desktop"] = desk.Width + "x" + desk.Height;
                r["saved"] = saved;
                r["effective"] = effective;
                r["savedStillOffered"] = pick != null;
                r["sizeHealed"] = healed;
                r["baseUrl"] = cfg.BaseUrl;
                // The Dirty state captured before saving is what the report calls baseUrlHealed.
                r["baseUrlHealed"] = wasDirty;
                r["jsonRewritten"] = rewrote;
                r["jsonOnDisk"] = jsonDisk;
                r["installDir"] = cfg.InstallDir;
                r["ini"] = new Dictionary<string, object>() {
                        { "fullScreen", WinSize.ReadIni(cfg.InstallDir, "fullScreen") },
                        { "scrWidth",   WinSize.ReadIni(cfg.InstallDir, "scrWidth") },
                        { "scrHeight",  WinSize.ReadIni(cfg.InstallDir, "scrHeight") },
                        { "pixel1024",  WinSize.ReadIni(cfg.InstallDir, "pixel1024") } };
                Console.WriteLine(JsonMini.Write(r));
                return 0;
            }

            if (cmd == "dirinfo")                // 读安装目录状态,不连网
            {
                string reason;
                // Decide receives whether launcher.json exists and the config's dirChosen flag. It
                // returns one of InstallPolicy's three decision strings plus a reason, and
                // wouldPrompt is true only for the Prompt result. Nothing is moved or written.
                string action = InstallPolicy.Decide(
                    File.Exists(cfgPath), cfg.DirChosen, cfg.InstallDir, exeDir, out reason);
                var r = new Dictionary<string, object>();
                r["exeDir"] = exeDir;
                r["cfgPath"] = cfgPath;
                r["cfgExists"] = File.Exists(cfgPath);
                r["installDir"] = cfg.InstallDir;
                r["installDirIsTemp"] = InstallPolicy.IsTempLocation(cfg.InstallDir);
                r["exeDirIsTemp"] = InstallPolicy.IsTempLocation(exeDir);
                r["hasClientInInstallDir"] = InstallPolicy.HasClient(cfg.InstallDir);
                r["hasClientInExeDir"] = InstallPolicy.HasClient(exeDir);
                r["dirChosen"] = cfg.DirChosen;
                r["suggested"] = InstallPolicy.Suggested();
                r["decision"] = action;
                r["wouldPrompt"] = action == InstallPolicy.Prompt;
                r["detail"] = reason;
                Console.WriteLine(JsonMini.Write(r));
                return 0;
            }

            if (cmd == "config")
            {
                // The printed values include any --base or --install override, not only what
                // launcher.json holds.
                var c = new Dictionary<string, object>();
                c["baseUrl"] = cfg.BaseUrl;
                c["installDir"] = cfg.InstallDir;
                c["exeDir"] = exeDir;
                c["logPath"] = logPath;
                Console.WriteLine(JsonMini.Write(c));
                return 0;
            }

            // Every command reaching this point needs a base URL. An unknown command without one
            // reports this error instead of the usage text.
            if (cfg.BaseUrl.Length == 0)
            {
                Console.Error.WriteLine("ERROR: no baseUrl (launcher.json or --base)");
                return 2;
            }

            SyncResult sync = null;
            VerifyResult vr = null;
            int code = 0;
            try
            {
                // install and update share Engine.Install and differ only in the boolean passed.
                if (cmd == "install")  sync = eng.Install(true);
                else if (cmd == "update")   sync = eng.Install(false);
                else if (cmd == "repair")   sync = eng.Repair();
                else if (cmd == "verify")
                {
                    // verify only checks the install against the manifest. code becomes 1 when any
                    // file is bad, and the result is kept for --report.
                    Manifest m = eng.LoadManifest();
                    vr = eng.Verify(m);
                    Console.WriteLine("verify " + cfg.InstallDir + " v" + m.Version
                        + ": " + vr.Ok + " ok, " + vr.Bad + " bad");
                    foreach (string p in vr.Problems) Console.WriteLine("  BAD " + p);
                    code = vr.Bad == 0 ? 0 : 1;
                }
                else if (cmd == "announce")
                {
                    // announce prints and returns 0 at once, so it never writes a report.
                    Announcement a = eng.LoadAnnouncement();
                    Console.WriteLine("id=" + a.Id + " version=" + a.Version + " ts=" + a.TsIso);
                    Console.WriteLine("title: " + a.Title);
                    Console.WriteLine("body:");
                    Console.WriteLine(a.Body);
                    return 0;
                }
                else
                {
                    Console.Error.WriteLine("usage: Launcher.exe --cli install|update|repair|verify|announce|config|dirinfo "
                        + "[--base URL] [--install DIR] [--log FILE] [--report FILE] [--no-resume] [--retries N]");
                    return 2;
                }
            }
            catch (Exception e)
            {
                // Any exception from the Engine calls, including manifest or announcement loading,
                // goes to stderr and the log. It is written as an error report when --report is
                // set, and the exit code is 2.
                Console.Error.WriteLine("ERROR: " + e.Message);
                log.Say("ERROR: " + e.Message);
                if (reportArg != null) WriteReport(reportArg, ErrorReport(cfg, e));
                return 2;
            }

            if (sync != null)
            {
                Console.WriteLine("== " + sync.Mode + " done: downloaded " + sync.Downloaded
                    + ", extracted " + sync.Extracted + ", uptodate " + sync.UpToDate
                    + ", deleted " + sync.Deleted.Count + ", errors " + sync.Errors.Count
                    + ", wire " + sync.Wire + " bytes (" + sync.Resumed + " resumed)");
                if (sync.Verify != null)
                {
                    Console.WriteLine("== verify: " + sync.Verify.Ok + " ok, " + sync.Verify.Bad + " bad");
                    foreach (string p in sync.Verify.Problems) Console.WriteLine("  BAD " + p);
                }
                // Exit 0 needs a verify result with zero bad files and an empty error list; a sync
                // without a verify result returns 1.
                code = sync.Verify != null && sync.Verify.Bad == 0 && sync.Errors.Count == 0 ? 0 : 1;
            }
            if (reportArg != null)
            {
                // At most one report is written: the sync report when a sync ran, otherwise the
                // verify report. The local commands leave --report unused.
                if (sync != null) WriteReport(reportArg, Report(cfg, sync));
                else if (vr != null) WriteReport(reportArg, VerifyReport(cfg, vr));
            }
            return code;
        }

        static Dictionary<string, object> ErrorReport(Cfg cfg, Exception e)
        {
            // The error report carries only the base URL, the install folder and the exception
            // message.
            var d = new Dictionary<string, object>();
            d["baseUrl"] = cfg.BaseUrl;
            d["target"] = cfg.InstallDir;
            d["error"] = e.Message;
            return d;
        }

        static Dictionary<string, object> VerifyDict(VerifyResult v)
        {
            // Problems are copied into a List<object>, like the other arrays in these reports,
            // before JsonMini writes them.
            var d = new Dictionary<string, object>();
            d["ok"] = v.Ok;
            d["bad"] = v.Bad;
            var p = new List<object>();
            foreach (string s in v.Problems) p.Add(s);
            d["problems"] = p;
            return d;
        }

        static Dictionary<string, object> VerifyReport(Cfg cfg, VerifyResult v)
        {
            var d = new Dictionary<string, object>();
            d["baseUrl"] = cfg.BaseUrl;
            d["target"] = cfg.InstallDir;
            d["verify"] = VerifyDict(v);
            return d;
        }

        static Dictionary<string, object> Report(Cfg cfg, SyncResult r)
        {
            // The keys mirror the console summary, but deleted paths and errors are full lists
            // rather than counts. verify is added only when the sync produced one.
            var d = new Dictionary<string, object>();
            d["mode"] = r.Mode;
            d["target"] = r.Target;
            d["baseUrl"] = r.BaseUrl;
            d["version"] = r.Version;
            d["fileCount"] = r.FileCount;
            d["downloaded"] = r.Downloaded;
            d["extracted"] = r.Extracted;
            d["uptodate"] = r.UpToDate;
            d["wire"] = r.Wire;
            d["resumedBytes"] = r.Resumed;
            var del = new List<object>();
            foreach (string s in r.Deleted) del.Add(s);
            d["deleted"] = del;
            var err = new List<object>();
            foreach (string s in r.Errors) err.Add(s);
            d["errors"] = err;
            d["seconds"] = r.Seconds;
            if (r.Verify != null) d["verify"] = VerifyDict(r.Verify);
            return d;
        }

        static void WriteReport(string path, Dictionary<string, object> d)
        {
            // The report's parent folder is created first, and a relative path resolves against
            // the current directory. The file is overwritten as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonMini.Write(d), new UTF8Encoding(false));
            Console.WriteLine("report -> " + path);
        }
    }
}
