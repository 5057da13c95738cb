/*
 * Checks InstallPolicy: Decide returns Prompt for a temporary-looking directory or when none was
 * chosen, MoveTree never overwrites files already at the target, and HasMoveableContent ignores
 * anything under .partial. Each test works in its own temp directories.
 */
using System.IO;
using Xunit;

namespace IxdeVio.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void DecidePromptsForTempOrUnchosenDirs()
        {
            string detail;
            // The second argument changes between the calls, and the reason text follows it:
            // "temporary" for the Downloads path, "no dirChosen" for /srv/g.
            Assert.Equal(InstallPolicy.Prompt, InstallPolicy.Decide(true, true, "/home/u/Downloads/g", "/opt/l", out detail));
            Assert.Contains("temporary", detail);
            Assert.Equal(InstallPolicy.Prompt, InstallPolicy.Decide(true, false, "/srv/g", "/opt/l", out detail));
            Assert.Contains("no dirChosen", detail);
        }

        [Fact]
        public void MoveTreeKeepsWhatIsAtTheTarget()
        {
            string src = H.Temp(), dst = H.Temp();
            H.Write(Path.Combine(src, "system", "Game.exe"), "new");
            H.Write(Path.Combine(src, "data", "a.pak"), "a");
            H.Write(Path.Combine(dst, "system", "Game.exe"), "old");
            int moved, skipped;
            string err;
            // Game.exe exists on both sides, so it is skipped and stays in src. a.pak exists only
            // in src, so it moves, and the emptied src/data directory disappears.
            InstallPolicy.MoveTree(src, dst, out moved, out skipped, out err);
            Assert.Null(err);
            Assert.Equal(1, moved);
            Assert.Equal(1, skipped);
            Assert.Equal("a", File.ReadAllText(Path.Combine(dst, "data", "a.pak")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dst, "system", "Game.exe")));
            Assert.True(File.Exists(Path.Combine(src, "system", "Game.exe")));
            Assert.False(Directory.Exists(Path.Combine(src, "data")));
        }

        [Fact]
        public void OnlyPartialIsNotMoveable()
        {
            string dir = H.Temp();
            H.Write(Path.Combine(dir, ".partial", "a.pak"), "a");
            // A tree holding only .partial content is not moveable, but adding a top-level file
            // makes it moveable.
            Assert.False(InstallPolicy.HasMoveableContent(dir));
            H.Write(Path.Combine(dir, "a.pak"), "a");
            Assert.True(InstallPolicy.HasMoveableContent(dir));
        }
    }
}
