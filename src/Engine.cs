/*
 * Brings a local install folder in line with the file list published at the base URL. Each sync
 * fetches manifest.json and decides per file whether the local copy is current. It downloads the
 * rest through Fetch into a .partial staging tree, and deletes files that only the previously kept
 * manifest listed. It then runs Verify and keeps the new manifest only if nothing failed. Get and
 * Fetch run their network steps through Retry. One SyncResult is passed down the calls to collect
 * counters and errors, and every step is written to the Log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IxdeVio
{
    // ====================================================================
    //  下载引擎
    //  ---------------------------
    //  <baseUrl>manifest.json 列出文件; 先下到 <installDir>\.partial\,
    //  核对大小和 md5 之后才挪到位. 上次同步完的 manifest 留在安装目录.
    // ====================================================================
    public class Engine
    {
        /// <summary>
        /// Name of the copy of the last fully synced manifest, kept in the install folder. Update
        /// mode compares against its md5 values, and its leftover paths drive deletion.
        /// </summary>
        const string Kept = ".manifest.json";
        readonly Cfg cfg;
        readonly Log log;
        /// <summary>
        /// When false, any staged file is overwritten from byte zero instead of being continued.
        /// </summary>
        public bool Resume = true;      // .partial 里的半截文件用 Range 续传
        /// <summary>
        /// With the default 3, a step can run up to four times in total.
        /// </summary>
        public int Retries = 3;         // 失败后再试几次

        public Engine(Cfg cfg, Log log)
        {
            this.cfg = cfg;
            this.log = log;
        }

        // Windows 上给 \\?\ 长路径, 别处原样
        public static string Lp(string path)
        {
            // A non-Windows separator or a path that already starts with two backslashes is
            // returned as is. Otherwise the path is made absolute, because the \\?\ prefix only
            // works on full paths.
            if (Path.DirectorySeparatorChar != '\\' || path.StartsWith(@"\\")) return path;
            return @"\\?\" + Path.GetFullPath(path);
        }

        public SyncResult Install(bool full)
        {
            // true selects install mode, which trusts any existing file of the right size. false
            // selects update mode.
            return Sync(full ? "install" : "update");
        }

        public SyncResult Repair()
        {
            return Sync("repair");
        }

        public Manifest LoadManifest()
        {
            // Throws when the download still fails after retries, or when the JSON has no files
            // array.
            return ParseManifest(Get("manifest.json"));
        }

        public Announcement LoadAnnouncement()
        {
            // Missing keys fall back to id 0 and empty strings. A missing ts of 0 formats as the
            // Unix epoch.
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(Get("announcement.json")));
            var a = new Announcement();
            a.Id = JsonMini.Num(o, "id", 0);
            a.Version = JsonMini.Str(o, "version", "");
            // Seconds are turned into UTC and written with a literal Z under the invariant
            // culture, so the output does not depend on the machine locale.
            a.TsIso = DateTimeOffset.FromUnixTimeSeconds(JsonMini.Num(o, "ts", 0)).UtcDateTime
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            a.Title = JsonMini.Str(o, "title", "");
            a.Body = JsonMini.Str(o, "body", "");
            return a;
        }

        // 逐个 md5, 不下载
        public VerifyResult Verify(Manifest m)
        {
            // Ok plus Bad equals the manifest file count. Size is not checked here; only existence
            // and the recomputed md5 decide.
            var v = new VerifyResult();
            foreach (ManifestFile f in m.Files)
            {
                string local = Local(f.Path);
                // Existence is tested first, so Md5 is never asked to open an absent file.
                string bad = !File.Exists(Lp(local)) ? "missing"
                           : !SameMd5(Md5(local), f.Md5) ? "md5" : null;
                if (bad == null) v.Ok++;
                else
                {
                    v.Bad++;
                    v.Problems.Add(f.Path + ": " + bad);
                }
            }
            log.Say("verify " + cfg.InstallDir + ": " + v.Ok + " ok, " + v.Bad + " bad");
            return v;
        }

        // install: 存在且大小对就算最新; update: 另要旧 manifest 的 md5 相同; repair: 算 md5
        SyncResult Sync(string mode)
        {
            Stopwatch watch = Stopwatch.StartNew();
            var r = new SyncResult();
            r.Mode = mode;
            r.Target = cfg.InstallDir;
            r.BaseUrl = cfg.BaseUrl;
            log.Say("== " + mode + " " + cfg.BaseUrl + " -> " + cfg.InstallDir);
            // The raw text is kept so it can be written unchanged as the kept manifest at the end.
            string json = Get("manifest.json");
            Manifest m = ParseManifest(json);
            r.Version = m.Version;
            r.FileCount = m.Files.Count;
            // Created before any write under it, including the kept manifest and the staging tree.
            Directory.CreateDirectory(Lp(cfg.InstallDir));

            // 旧 manifest 里的 md5; 循环里划掉新 manifest 还有的, 剩下的就是该删的
            string keptPath = Lp(Local(Kept));
            // Paths are compared ignoring case, so a file whose path only changed case between
            // manifests is not treated as dropped.
            var kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(keptPath))
                foreach (ManifestFile f in ParseManifest(File.ReadAllText(keptPath, Encoding.UTF8)).Files)
                    kept[f.Path] = f.Md5;

            foreach (ManifestFile f in m.Files)
            {
                string local = Local(f.Path);
                var fi = new FileInfo(Lp(local));
                string keptMd5;
                // A missing file or a size mismatch always forces a download. In update mode, a
                // right-sized file is current only if its kept md5 equals the new md5, so bytes
                // corrupted in place go unnoticed. Repair rehashes every right-sized file.
                bool current = fi.Exists && fi.Length == f.Size
                    && (mode == "install"
                        || (mode == "update" && kept.TryGetValue(f.Path, out keptMd5) && SameMd5(keptMd5, f.Md5))
                        || (mode == "repair" && SameMd5(Md5(local), f.Md5)));
                // Removed before the current check, so every path still in the new manifest,
                // current or not, escapes deletion.
                kept.Remove(f.Path);
                if (current)
                {
                    r.UpToDate++;
                    continue;
                }
                try
                {
                    // A failed file is only recorded, and the loop goes on to the next one.
                    Fetch(f, local, r);
                    r.Downloaded++;
                    log.Say("got " + f.Path);
                }
                catch (Exception e)
                {
                    r.Errors.Add(f.Path + ": " + e.Message);
                    log.Say("ERROR " + f.Path + ": " + e.Message);
                }
            }

            // What is left are paths that only the old manifest listed. Ones already absent are
            // skipped and not counted as deleted.
            foreach (string p in kept.Keys)
            {
                try
                {
                    string gone = Lp(Local(p));
                    if (!File.Exists(gone)) continue;
                    File.Delete(gone);
                    r.Deleted.Add(p);
                    log.Say("deleted " + p);
                }
                catch (Exception e) { r.Errors.Add(p + ": " + e.Message); }
            }

            // Runs after deletions and over the new manifest, so the report reflects the final
            // state of the folder.
            r.Verify = Verify(m);
            // 有失败的文件就不记这份 manifest, 下次照旧比对
            if (r.Errors.Count == 0) File.WriteAllText(keptPath, json, new UTF8Encoding(false));
            r.Seconds = watch.Elapsed.TotalSeconds;
            log.Say("== " + mode + " done: " + r.Downloaded + " downloaded, " + r.UpToDate + " uptodate, "
                + r.Deleted.Count + " deleted, " + r.Errors.Count + " errors, " + r.Wire + " bytes");
            return r;
        }

        // 下到 .partial, (gz 解包,) 核对大小和 md5, 再挪到位
        void Fetch(ManifestFile f, string local, SyncResult r)
        {
            // The staging path mirrors the file's relative path under .partial. A gz file is
            // staged with the .gz suffix and unpacked beside it.
            string part = Local(".partial/" + f.Path);
            string got = f.Gz ? part + ".gz" : part;
            // Each path segment is escaped on its own so the slashes stay separators. Example:
            // "data/my file.bin" gives files/data/my%20file.bin, plus .gz when Gz is set.
            string url = cfg.BaseUrl + "files/"
                + string.Join("/", Array.ConvertAll(f.Path.Split('/'), Uri.EscapeDataString)) + (f.Gz ? ".gz" : "");
            // Download, unpacking and both checks are retried as one unit. A failed check deletes
            // the staged files, so the next attempt starts from zero rather than resuming bad
            // bytes.
            Retry(f.Path, delegate
            {
                Download(url, got, r);
                try
                {
                    if (f.Gz)
                    {
                        using (var gz = new GZipStream(File.OpenRead(Lp(got)), CompressionMode.Decompress))
                        using (FileStream o = File.Create(Lp(part)))
                            gz.CopyTo(o);
                        File.Delete(Lp(got));
                    }
                    // The cheap size test runs first. Both tests judge the unpacked bytes against
                    // the manifest.
                    if (new FileInfo(Lp(part)).Length != f.Size) throw new InvalidDataException("size");
                    if (!SameMd5(Md5(part), f.Md5)) throw new InvalidDataException("md5");
                }
                catch (Exception)
                {
                    // 坏的半截不能再续
                    File.Delete(Lp(got));
                    File.Delete(Lp(part));
                    throw;
                }
            });
            // Reached only after Retry succeeded. The existing target is deleted first because
            // File.Move does not overwrite.
            Directory.CreateDirectory(Lp(Path.GetDirectoryName(local)));
            if (File.Exists(Lp(local))) File.Delete(Lp(local));
            File.Move(Lp(part), Lp(local));
            if (f.Gz) r.Extracted++;
        }

        void Download(string url, string dest, SyncResult r)
        {
            Directory.CreateDirectory(Lp(Path.GetDirectoryName(dest)));
            // The staged file's length is the resume offset. Zero means a plain request for the
            // whole file.
            long have = Resume && File.Exists(Lp(dest)) ? new FileInfo(Lp(dest)).Length : 0;
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Asks for the bytes from offset have through to the end.
            if (have > 0) req.AddRange(have);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (have > 0 && e.Response is HttpWebResponse
                && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // The staged file is left untouched; Fetch's size and md5 checks then decide
                // whether it is really complete.
                return;     // 半截其实已经下完
            }
            using (resp)
            using (Stream s = resp.GetResponseStream())
            {
                // 206 = 接着写; 200 = 服务器从头给, 从头写
                bool append = resp.StatusCode == HttpStatusCode.PartialContent;
                if (append)
                {
                    // Resumed counts the bytes already on disk, while Wire counts only bytes
                    // received in this call.
                    r.Resumed += have;
                    log.Say("resume " + url + " at " + have);
                }
                // FileMode.Create truncates, so a 200 reply replaces the stale partial content
                // instead of being appended to it.
                using (var o = new FileStream(Lp(dest), append ? FileMode.Append : FileMode.Create))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        o.Write(buf, 0, n);
                        // Wire also grows on attempts that later fail and are retried.
                        r.Wire += n;
                    }
                }
            }
        }

        string Get(string name)
        {
            // Filled inside the delegate and read only after Retry returned normally.
            string text = null;
            log.Say("GET " + cfg.BaseUrl + name);
            Retry(name, delegate
            {
                using (WebResponse resp = WebRequest.Create(cfg.BaseUrl + name).GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = rd.ReadToEnd();
            });
            return text;
        }

        // 失败后再试 Retries 次, 最后一次的异常抛出去
        void Retry(string what, Action step)
        {
            // i counts failures so far, and the filter lets the exception escape once i reaches
            // Retries. Example: with Retries 0 the first failure is thrown; with Retries 3 the
            // fourth failure is thrown.
            for (int i = 0; ; i++)
            {
                try
                {
                    step();
                    return;
                }
                catch (Exception e) when (i < Retries)
                {
                    log.Say("retry " + (i + 1) + "/" + Retries + " " + what + ": " + e.Message);
                }
            }
        }

        string Local(string rel)
        {
            // Manifest paths use /, which is swapped for the platform separator. Example:
            // "data/b.bin" becomes data\b.bin under the install folder on Windows.
            return Path.Combine(cfg.InstallDir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream s = File.OpenRead(Lp(path)))
                return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        static bool SameMd5(string a, string b)
        {
            // Case-insensitive, so uppercase hex in a manifest still matches.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static Manifest ParseManifest(string json)
        {
            Dictionary<string, object> o = JsonMini.AsObj(JsonMini.Parse(json));
            object files = null;
            // o is null when the top level is not an object. files then stays null, and the throw
            // below follows.
            if (o != null) o.TryGetValue("files", out files);
            // 没有 files 的 manifest 当坏的, 免得把装好的全删掉
            if (!(files is List<object>)) throw new InvalidDataException("manifest.json has no files");
            var m = new Manifest();
            m.Version = JsonMini.Str(o, "version", "");
            foreach (object x in (List<object>)files)
            {
                // A non-object entry yields null here, and the readers return defaults: an empty
                // path and size 0.
                Dictionary<string, object> e = JsonMini.AsObj(x);
                var f = new ManifestFile();
                f.Path = JsonMini.Str(e, "path", "");
                f.Size = JsonMini.Num(e, "size", 0);
                f.Md5 = JsonMini.Str(e, "md5", "");
                f.Gz = JsonMini.Bool(e, "gz", false);
                m.Files.Add(f);
            }
            return m;
        }
    }

    public class Manifest
    {
        public string Version = "";
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    public class ManifestFile
    {
        public string Path;         // 用 / 分隔
        public long Size;
        public string Md5;
        public bool Gz;             // 服务器另有 files/<path>.gz
    }

    public class VerifyResult
    {
        public int Ok;
        public int Bad;
        public List<string> Problems = new List<string>();
    }

    public class SyncResult
    {
        /// <summary>
        /// Target and BaseUrl are copied from the settings when the sync starts.
        /// </summary>
        public string Mode, Target, BaseUrl, Version;
        public int FileCount, Downloaded, Extracted, UpToDate;
        public List<string> Deleted = new List<string>();
        public List<string> Errors = new List<string>();
        public long Wire;           // 收到的字节
        public long Resumed;        // 续传时已有的字节
        public double Seconds;
        public VerifyResult Verify;
    }

    public class Announcement
    {
        public long Id;
        public string Version, TsIso, Title, Body;
    }
}
