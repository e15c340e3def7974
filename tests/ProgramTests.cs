using System.Diagnostics;
using Xunit;

namespace MengHuanMultiWindow.Tests
{
    public class ProgramTests
    {
        // Starts the built program under Mono, as the README does.
        private static int Run(string arguments, out string output)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(LayoutEngine).Assembly.Location + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SelfTestPassesEveryCase()
        {
            string output;
            Assert.Equal(0, Run("--self-test", out output));
            Assert.Equal("SELF_TEST_OK cases=1050", output.Trim());
        }

        [Fact]
        public void ArrangeExistingFailsWhenNoGameWindowIsFound()
        {
            string output;
            Assert.Equal(1, Run("--arrange-existing 1280 680 one-plus-four", out output));
        }
    }
}
