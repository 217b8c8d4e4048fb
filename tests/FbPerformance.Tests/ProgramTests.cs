/*
 * Runs the built program end to end as a child process started through dotnet, with all three
 * standard streams redirected, and checks what it prints and how it exits. Start builds the
 * process; RunToEnd drains both output streams, waits up to a minute and returns the combined
 * text. The ping test instead reads lines while the program is still running and kills it
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// The tests share one database and make their tables themselves, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FbPerformance.Tests
{
    /// <summary>
    /// Runs the built program as a process, as a user does.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The path FbPerformance.dll is relative to the working directory, so the program's dll
        /// has to sit in the test assembly's base directory.
        /// </summary>
        private static Process Start(string arguments)
        {
            var startInfo = new ProcessStartInfo("dotnet", "FbPerformance.dll " + arguments)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            return Process.Start(startInfo);
        }

        private static string RunToEnd(string arguments, out int exitCode)
        {
            using (var process = Start(arguments))
            {
                // Reading stderr asynchronously while stdout is read to the end keeps either pipe
                // from filling up and blocking the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // 60000 ms is one minute; if the program is still running then, the assertion
                // fails the test.
                Assert.True(process.WaitForExit(60000));
                exitCode = process.ExitCode;
                // Standard error is appended after standard output, so Contains checks find text
                // from either stream, though their relative order is lost.
                return output + error.Result;
            }
        }

        [Fact]
        public void Ping_PrintsTheFourTimesOfEachRoundTrip()
        {
            // The program keeps printing until it is killed, so only a fixed number of lines is
            // read instead of waiting for exit.
            using (var process = Start("-t ping -s 50"))
            {
                try
                {
                    // Two lines are read, so a second round trip has to print the same format as
                    // the first.
                    for (var i = 0; i < 2; i++)
                    {
                        // Connect and start-transaction times may have a fractional part, while
                        // execute and commit times must be whole milliseconds.
                        Assert.Matches(new Regex(@"^ping: connect [\d.]+ms, start transaction [\d.]+ms, execute statement \d+ms, commit \d+ms$"),
                            process.StandardOutput.ReadLine());
                    }
                }
                finally
                {
                    // Killing in finally stops the program even when a line fails to match.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void Ambient_OpensTheConnectionsAndWaitsForAKey()
        {
            // With standard input redirected, Console.ReadKey throws where it would wait.
            var output = RunToEnd("-t ambient -a 3", out _);

            // Both messages must appear in the combined stdout and stderr text.
            Assert.Contains("Load of ambient connections done.", output);
            Assert.Contains("3 ambient connections created", output);
        }

        [Fact]
        public void CommandLine_HelpBadTestCaseAndMissingTestCase()
        {
            // The usage text lists the testcase option with its short and long names.
            Assert.Contains("-t, --testcase", RunToEnd("--help", out _));

            // An unknown test case name yields both an error heading and the usage text.
            var bogus = RunToEnd("-t bogus", out _);
            Assert.Contains("ERROR(S)", bogus);
            Assert.Contains("-t, --testcase", bogus);

            // With no arguments the program ends with a NotImplementedException and a nonzero exit
            // code.
            var missing = RunToEnd("", out var exitCode);
            Assert.Contains("System.NotImplementedException", missing);
            Assert.NotEqual(0, exitCode);
        }
    }
}
