/*
 * Runs SetMqlPath in a sandbox and checks what it writes to the registry: a count of MQL5 folders
 * found under the terminal tree, plus one path value per folder, holding that folder's parent.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class SetMqlPathTests
    {
        [Fact]
        public void RecordsTheParentOfEachMql5Folder()
        {
            using (var box = new Sandbox())
            {
                string first = box.Dir(".config", "MetaQuotes", "Terminal", "A1B2", "MQL5", "Experts");
                string second = box.Dir(".config", "MetaQuotes", "Terminal", "C3D4", "MQL5");
                box.Dir(".config", "MetaQuotes", "Terminal", "Common", "Files");

                box.Tool("SetMqlPath.exe");

                // Only two of the seeded trees contain MQL5, and the Common tree does not, so the
                // count is 2.
                Assert.Equal("2", box.Query(Sandbox.Key, "MqlCount"));
                // Backslashes become slashes and trailing slashes are dropped, and both lists are
                // sorted, so neither separators nor discovery order matter.
                var recorded = new[] { "MqlPath0", "MqlPath1" }
                    .Select(name => box.Query(Sandbox.Key, name).Replace('\\', '/').TrimEnd('/'));
                Assert.Equal(new[] { Parent(first, 2), Parent(second, 1) }.OrderBy(p => p), recorded.OrderBy(p => p));
            }
        }

        [Fact]
        public void CountsZeroWithoutTerminalFolder()
        {
            using (var box = new Sandbox())
            {
                box.Tool("SetMqlPath.exe");

                Assert.Equal("0", box.Query(Sandbox.Key, "MqlCount"));
            }
        }

        /// <summary>
        /// For example, "/h/A1B2/MQL5/Experts" with 2 levels gives "/h/A1B2", and the leading empty
        /// segment restores the first slash.
        /// </summary>
        static string Parent(string path, int levels) => string.Join("/", path.Split('/').Reverse().Skip(levels).Reverse());
    }
}
