/*
 * Decides which folder the game client should use and moves an installed tree between folders.
 * Decide combines whether launcher.json exists and holds a player choice with IsTempLocation and
 * HasClient, and picks one of three result strings plus a reason. MoveTree moves files without
 * overwriting and prunes emptied folders. HasMoveableContent tells whether a folder holds anything
 * besides a .partial subfolder. The checks catch exceptions and answer false or an error string
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxdeVio
{
    // ====================================================================
    //  安装目录的【判定】与【搬迁】 —— 纯逻辑、无 UI.
    //
    //  没有 launcher.json 时默认装到 <exeDir>\client; exe 若是从压缩包
    //  或下载目录里直接运行, 客户端就会落进临时目录. 这里判定该沿用
    //  哪个目录, 还是让玩家重新选择.
    // ====================================================================
    public static class InstallPolicy
    {
        // Decide() 的三种结果
        public const string UseSaved        = "saved";           // = 从 json 读出的 installDir
        /// <summary>
        /// These strings are what the CLI's dirinfo command prints as "decision", so changing them
        /// changes that output.
        /// </summary>
        public const string AdoptExeDir     = "exeDir-is-client";// = exeDir 下已有 system\Game.exe; 沿用
        public const string Prompt          = "prompt";        // = 让玩家选择目录

        // 建议的新安装目录 = 系统盘\Games\TorroBex
        public static string Suggested()
        {
            // C:\ is kept when the Program Files folder or its root cannot be read.
            string drive = "C:\\";
            try
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                if (!string.IsNullOrEmpty(root)) drive = root;
            }
            catch (Exception) { }
            // The root always ends in a backslash, so Combine yields for example D:\Games\TorroBex
            // when Program Files is on D:.
            if (!drive.EndsWith("\\")) drive += "\\";
            return Path.Combine(Path.Combine(drive, "Games"), "TorroBex");
        }

        // ---- 「临时/下载目录」 ----
        public static bool IsTempLocation(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try
            {
                // Lower-casing and using only backslashes lets the fragment checks below match
                // regardless of case or slash style.
                string full = Path.GetFullPath(dir).ToLowerInvariant().Replace('/', '\\');

                // The temp path's trailing backslash is trimmed so the temp folder itself matches,
                // not only folders below it.
                string td = Path.GetTempPath().TrimEnd('\\').ToLowerInvariant();
                if (td.Length > 0 && full.StartsWith(td)) return true;

                // 路径里出现这些片段 = 某种安装器/压缩器的临时输出目录
                return full.Contains("\\temp\\")
                    || full.Contains("scoped_dir")
                    || full.Contains("rar$")
                    || full.Contains("\\7z")
                    || full.Contains("_iu")
                    || full.Contains("temporary internet")
                    || full.Contains("\\downloads\\")
                    || full.Contains(".crdownload");
            }
            catch (Exception) { return false; }
        }

        // ---- 有没有装过客户端 ----
        public static bool HasClient(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // A folder counts as holding a client only when system\Game.exe exists in it; null or
            // empty gives false.
            try { return File.Exists(Path.Combine(dir, Path.Combine("system", "Game.exe"))); }
            catch (Exception) { return false; }
        }

        public static bool SameDir(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // Both paths are made absolute and lose a trailing backslash, so C:\Games\ and
                // c:\games compare equal. If GetFullPath throws, the raw strings are compared
                // instead.
                string fa = Path.GetFullPath(a).TrimEnd('\\');
                string fb = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        // 判定
        //   cfgExists   = launcher.json 是否存在
        //   dirChosen   = 是不是玩家点「选择目录」选过   (json 里的 installDir => DirChosen=true)
        //   installDir  = 最近的 installDir(来自 json)
        //   exeDir      = 启动器自己所在目录
        public static string Decide(bool cfgExists, bool dirChosen, string installDir,
                                    string exeDir, out string detail)
        {
            // Checks run in order. A player-chosen saved folder outside temp wins. Otherwise, with
            // no launcher.json, a client already in the exe folder is adopted, and every other
            // case prompts. With launcher.json present the exe folder is never examined, and
            // detail takes the first matching reason.
            bool savedTemp = IsTempLocation(installDir);

            // 玩家在这里选过目录 => 永远沿用
            if (cfgExists && dirChosen && !savedTemp)
            {
                detail = "launcher.json already carries a player-chosen installDir";
                return UseSaved;
            }

            // exe 包在一个已经装好的客户端里 => 沿用 exeDir
            if (!cfgExists && HasClient(exeDir))
            {
                detail = "the launcher sits inside an installed client folder";
                return AdoptExeDir;
            }
            // 其余情况 => 让玩家选择目录
            detail = !cfgExists ? "no launcher.json (first run)"
                   : savedTemp   ? "installDir is inside a temporary folder"
                   : !dirChosen  ? "launcher.json was auto-written by an older build (no dirChosen)"
                   :              "no installed client yet";
            return Prompt;
        }

        // ---- 目录搬迁 ----
        // 把 src 整个【移】到 dst, moved 为实际移动的文件数.
        // 用 File.Move: 同盘 = 改目录项; 跨盘/占用 = 复制-删除.
        // 目标已有 => 跳过(同名文件不覆盖)
        public static void MoveTree(string src, string dst, out int moved, out int skipped, out string err)
        {
            // All outs are set first, so a same-folder call returns zeros and an early failure
            // leaves its message in err.
            moved = 0; skipped = 0; err = null;
            try
            {
                string fromN = Path.GetFullPath(src).TrimEnd('\\');
                string toN = Path.GetFullPath(dst).TrimEnd('\\');
                if (SameDir(fromN, toN))
                    return;
                Directory.CreateDirectory(Engine.Lp(toN));
                // Every path handed to the file system calls below passes through Engine.Lp.
                string fromLp = Engine.Lp(fromN);
                foreach (string f in Directory.GetFiles(fromLp, "*", SearchOption.AllDirectories))
                {
                    // rel is taken from the long-path form fromLp because GetFiles returns paths with
                    // the same prefix as the folder it was given.
                    string rel = f.Length > fromLp.Length ? f.Substring(fromLp.Length).TrimStart('\\', '/') : Path.GetFileName(f);
                    string to = Path.Combine(toN, rel);
                    // A failure on one file counts it as skipped and stores its message in err.
                    // The loop goes on, so err keeps only the last failure.
                    try
                    {
                        // An existing destination file is left in place and the source file stays,
                        // so the source folder may not end up empty.
                        if (File.Exists(Engine.Lp(to)))
                        {
                            skipped++;
                            continue;        // 目标已有 => 跳过(同名文件不覆盖)
                        }
                        Directory.CreateDirectory(Engine.Lp(Path.GetDirectoryName(to)));
                        try { File.Move(Engine.Lp(f), Engine.Lp(to)); }
                        catch (IOException)     // 跨 卷(盘符) / 目标有独占句柄 => 复制-删除
                        {
                            // The fallback copies without overwriting and deletes the source only
                            // after the copy succeeded.
                            File.Copy(Engine.Lp(f), Engine.Lp(to), false);
                            File.Delete(Engine.Lp(f));
                        }
                        catch (UnauthorizedAccessException)
                        {
                            File.Copy(Engine.Lp(f), Engine.Lp(to), false);
                            File.Delete(Engine.Lp(f));
                        }
                        moved++;
                    }
                    catch (Exception ex) { skipped++; err = rel + ": " + ex.Message; }
                }
                // 清空的子目录 & 根(尽力而为; 非空就留着)
                List<string> dirs = new List<string>(Directory.GetDirectories(fromLp, "*", SearchOption.AllDirectories));
                // Sorting by descending length puts every child before its parent, since a child's
                // path is longer. The non-recursive Delete then removes emptied folders bottom-up
                // and quietly fails on any still holding skipped files.
                dirs.Sort(delegate(string x, string y) { return y.Length.CompareTo(x.Length); });   // 最深的先删
                foreach (string d in dirs)
                    try { Directory.Delete(Engine.Lp(d), false); } catch (Exception) { }
                // The root goes last and only if it is empty by now.
                try { Directory.Delete(fromLp, false); } catch (Exception) { }
            }
            catch (Exception ex) { err = ex.Message; }
        }

        // ---- src 里有除 .partial 之外的文件/目录吗(用来判断清掉是否安全)
        public static bool HasMoveableContent(string dir)
        {
            try
            {
                // Only the top level is inspected: any file there, or any subfolder not named
                // .partial (in any case), counts. An empty folder, one holding only .partial, or a
                // missing or unreadable folder gives false.
                if (Directory.GetFiles(Engine.Lp(dir)).Length > 0) return true;
                foreach (string d in Directory.GetDirectories(Engine.Lp(dir)))
                    if (!string.Equals(Path.GetFileName(d), ".partial", StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            catch (Exception) { return false; }
        }
    }
}
