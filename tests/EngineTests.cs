/*
 * Runs install, update, repair, verify and announce end to end, with a Server's Url saved as the
 * base URL. It checks exit codes, printed summaries, report JSON and the files under the client
 * folder. Each test seeds the served files, runs the CLI, changes the server or local files, and
 * runs again to observe how each mode reacts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace IxdeVio.Tests
{
    public class EngineTests
    {
        // Game.exe packs well (gz), b.bin does not, drop.txt is dropped by the update test
        static Server Game()
        {
            var s = new Server();
            // The 8-character text repeated 4000 times gives 32000 bytes.
            H.Write(s.Served("system/Game.exe"), new StringBuilder().Insert(0, "MZ game ", 4000).ToString());
            H.Write(s.Served("data/drop.txt"), "x");
            Bytes(s.Served("data/b.bin"), 1);
            return s;
        }

        static void Bytes(string path, int seed)
        {
            // Fixed-seed random bytes: the same seed gives the same content, while a new seed
            // changes the content at the same 50000-byte size.
            var b = new byte[50000];
            new Random(seed).NextBytes(b);
            File.WriteAllBytes(path, b);
        }

        // exeDir with launcher.json pointing at the server; installDir is the default <exeDir>/client
        static string App(Server s)
        {
            string exe = H.Temp();
            H.Write(Path.Combine(exe, "launcher.json"), "{\"baseUrl\":\"" + s.Url + "\"}");
            return exe;
        }

        static Dictionary<string, object> Sync(string exe, int code, params string[] args)
        {
            // The report path is appended so every run writes one. On a wrong exit code the
            // assertion message shows stdout and stderr.
            var all = new List<string>(args) { "--report", Path.Combine(exe, "report.json") };
            Ran r = H.Cli(exe, all.ToArray());
            Assert.True(code == r.Code, r.Out + r.Err);
            return H.ReadJson(Path.Combine(exe, "report.json"));
        }

        [Fact]
        public void InstallFillsAnEmptyFolder()
        {
            using (Server s = Game())
            {
                string exe = App(s);
                Ran r = H.Cli(exe, "install", "--report", Path.Combine(exe, "r", "report.json"));
                Assert.Equal(0, r.Code);
                // All three files are downloaded, and Game.exe is the one unpacked from gz.
                Assert.Contains("== install done: downloaded 3, extracted 1, uptodate 0, deleted 0, errors 0", r.Out);
                Assert.Contains("== verify: 3 ok, 0 bad", r.Out);
                Assert.Equal(3, H.ReadJson(Path.Combine(exe, "r", "report.json"))["fileCount"]);
                Assert.Equal(File.ReadAllBytes(s.Served("system/Game.exe")), File.ReadAllBytes(Path.Combine(exe, "client", "system", "Game.exe")));
                Assert.Contains("got system/Game.exe", File.ReadAllText(Path.Combine(exe, "launcher.log")));
            }
        }

        [Fact]
        public void UpdateFetchesTheChangedAndDeletesTheDropped()
        {
            using (Server s = Game())
            {
                string exe = App(s);
                Sync(exe, 0, "install");
                // A file absent from both manifests must survive update, since deletion only
                // covers paths from the kept manifest.
                H.Write(Path.Combine(exe, "client", "user", "system.ini"), "[video]");
                Bytes(s.Served("data/b.bin"), 2);
                File.Delete(s.Served("data/drop.txt"));
                var rep = Sync(exe, 0, "update");
                // Only b.bin changed, at the same size. Its kept md5 differs, so it is fetched
                // (50000 bytes on the wire), Game.exe stays current, and drop.txt is deleted.
                Assert.Equal(1, rep["downloaded"]);
                Assert.Equal(1, rep["uptodate"]);
                Assert.Equal(50000, rep["wire"]);
                Assert.Equal(new List<object> { "data/drop.txt" }, rep["deleted"]);
                Assert.False(File.Exists(Path.Combine(exe, "client", "data", "drop.txt")));
                Assert.True(File.Exists(Path.Combine(exe, "client", "user", "system.ini")));
            }
        }

        [Fact]
        public void VerifyFindsWhatRepairMends()
        {
            using (Server s = Game())
            {
                string exe = App(s);
                Sync(exe, 0, "install");
                string b = Path.Combine(exe, "client", "data", "b.bin");
                byte[] bytes = File.ReadAllBytes(b);
                // Flipping one byte keeps the size. verify exits 1 and names the md5. update exits
                // 1 yet counts all three files current, because size and kept md5 still match.
                // Repair rehashes and fetches the one bad file.
                bytes[7] ^= 0xff;
                File.WriteAllBytes(b, bytes);

                Ran r = H.Cli(exe, "verify");
                Assert.Equal(1, r.Code);
                Assert.Contains("  BAD data/b.bin: md5", r.Out);
                Assert.Equal(3, Sync(exe, 1, "update")["uptodate"]);     // update trusts size and the kept md5
                Assert.Equal(1, Sync(exe, 0, "repair")["downloaded"]);
                Assert.Equal(0, H.Cli(exe, "verify").Code);
            }
        }

        [Fact]
        public void AnnouncePrintsIt()
        {
            using (var s = new Server())
            {
                // The body's escaped newline must print as a real line break.
                H.Write(Path.Combine(s.Root, "announcement.json"), "{\"id\":7,\"version\":\"1.0.2\",\"ts\":1765584000,\"title\":\"Up\",\"body\":\"a\\nb\"}");
                Ran r = H.Cli(App(s), "announce");
                Assert.Equal(0, r.Code);
                Assert.Equal("id=7 version=1.0.2 ts=2025-12-13T00:00:00Z\ntitle: Up\nbody:\na\nb\n", r.Out.Replace("\r", ""));
            }
        }

        [Fact]
        public void PartialFilesAreResumedUnlessTold()
        {
            using (Server s = Game())
            {
                string exe = App(s), part = Path.Combine(exe, "client", ".partial");
                H.Write(Path.Combine(part, "data", "b.bin"), "");
                // Staged b.bin holds its first 20000 real bytes. Staged Game.exe.gz holds 8 bytes
                // that are not gzip.
                File.WriteAllBytes(Path.Combine(part, "data", "b.bin"), new List<byte>(File.ReadAllBytes(s.Served("data/b.bin"))).GetRange(0, 20000).ToArray());
                H.Write(Path.Combine(part, "system", "Game.exe.gz"), "not gzip");
                // a bad partial fails this file only, and is dropped
                var rep = Sync(exe, 1, "install", "--retries", "0");
                // Both are continued from their offsets. The gz one then fails to unpack and is
                // deleted, and with no retries only that file errors, so install exits 1 with two
                // downloads.
                Assert.Equal(20000 + 8, rep["resumedBytes"]);    // both partials are continued
                Assert.Equal(2, rep["downloaded"]);
                Assert.Contains("system/Game.exe", (string)((List<object>)rep["errors"])[0]);
                // The bad partial was deleted and the good one moved into place, so nothing is
                // left to resume.
                Assert.Equal(0, Sync(exe, 0, "install")["resumedBytes"]);

                File.Delete(Path.Combine(exe, "client", "data", "b.bin"));
                H.Write(Path.Combine(part, "data", "b.bin"), "partial");
                // --no-resume ignores the staged text and pulls all 50000 bytes. Game.exe and
                // drop.txt are already current.
                rep = Sync(exe, 0, "install", "--no-resume");
                Assert.Equal(0, rep["resumedBytes"]);
                Assert.Equal(50000, rep["wire"]);
            }
        }

        [Fact]
        public void ServerErrorsExit2()
        {
            string exe = H.Temp();
            // With no base URL saved, install exits 2. Against the other base URLs, verify must
            // exit 2 with an error field in its report, and announce must write ERROR to stderr.
            Assert.Equal(2, H.Cli(exe, "install").Code);
            var rep = Sync(exe, 2, "verify", "--base", "http://127.0.0.1:" + H.FreePort() + "/", "--retries", "1");
            Assert.NotEmpty((string)rep["error"]);
            Ran r = H.Cli(exe, "announce", "--base", "http://127.0.0.1:" + H.FreePort() + "/");
            Assert.StartsWith("ERROR: ", r.Err);
        }
    }
}
