/*
 * Tests G's option parsing and checks that concurrent WriteLog calls keep every line whole.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace satin_queue_process.Tests
{
    public class GTests
    {
        /// <summary>
        /// Rows follow G's layout: name, an unread column, default, usage text.
        /// </summary>
        private static readonly string[,] parameters = new string[,] {
            {"path","o",@".\","Path"},
            {"name","o","none","Name"}
        };

        [Fact]
        public void GetParametersTakesDefaultsGivenValuesAndSkipsUnknown()
        {
            var parms = Library.G.getParameters(new[] { "-bogus", "-PATH", "logs" }, parameters);

            Assert.Equal(2, parms.Count);
            Assert.Equal("logs", parms["path"]);
            Assert.Equal("none", parms["name"]);
        }

        [Fact]
        public void WriteLogFromSeveralThreadsLosesNoLine()
        {
            string dir = Path.Combine(ProgramTests.NewFolder(), "logs");
            var g = new Library.G("test", "log.txt", dir);

            Parallel.For(0, 400, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => g.WriteLog("line " + i));

            string[] lines = File.ReadAllLines(Path.Combine(dir, "log.txt"));
            Assert.Equal(400, lines.Length);
            // Substring(20) drops the timestamp and space, so 400 distinct texts means no line was
            // lost, merged or duplicated.
            Assert.Equal(400, lines.Select(l => l.Substring(20)).Distinct().Count());
        }
    }
}
