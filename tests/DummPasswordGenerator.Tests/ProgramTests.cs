/*
 * Tests the built password generator as a separate process under mono, both with eight
 * command-line arguments and interactively, checking printed passwords, exit codes and error text.
 * Execute starts any program with redirected streams, Run points it at the exe, and Passwords cuts
 * out the lines after the last result marker. One test calls Program.Main in-process with
 * Console.Out swapped, so the printed passwords can be compared with the clipboard. Interactive
 * tests drive the exe inside a private tmux server through Terminal, which waits until a prompt
 * has appeared a given number of times before sending keys.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DummPasswordGenerator.Tests
{
    public class ProgramTests
    {
        private static readonly string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DummPasswordGenerator.exe");

        private static (string Out, string Error, int ExitCode) Execute(string file, string arguments, string input = "")
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                // Input is written and closed first, so the child sees end of input instead of
                // waiting for more.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Stderr is drained asynchronously while stdout is read to the end, so a child
                // that fills one pipe cannot block against the other.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, error.Result, process.ExitCode);
            }
        }

        private static (string Out, string Error, int ExitCode) Run(string arguments, string input = "")
        {
            // Only the exe path is quoted; the arguments are appended as they are, so each
            // space-separated token becomes its own argument.
            return Execute("mono", "\"" + exePath + "\" " + arguments, input);
        }

        // The passwords that follow the last "Newly generated password is:" of the output.
        private static string[] Passwords(string output)
        {
            string marker = "Newly generated password is:";
            // Each line is trimmed and empty lines are dropped, so "is:\n 123\n456\n" yields
            // ["123", "456"].
            return output.Substring(output.LastIndexOf(marker) + marker.Length)
                .Split('\n').Select(line => line.Trim()).Where(line => line != "").ToArray();
        }

        [Fact]
        public void CommandLinePrintsPasswordsAndFallsBackToLowerCase()
        {
            // The sixth value is the count (3 passwords expected), and a 1 in only the third
            // position gives digits alone; with all four flags 0 the second run expects lower
            // case.
            var digits = Run("12 0 1 0 0 3 0 1");
            Assert.Equal(0, digits.ExitCode);
            Assert.Equal(3, Passwords(digits.Out).Length);
            Assert.All(Passwords(digits.Out), password => Assert.Matches("^[0-9]{12}$", password));

            var lower = Run("9 0 0 0 0 1 0 1");
            Assert.Equal(0, lower.ExitCode);
            Assert.Matches("^[a-z]{9}$", Assert.Single(Passwords(lower.Out)));
        }

        [Fact]
        public void WrongNumberOfArgumentsPrintsUsage()
        {
            // Three values instead of eight give exit code 2, the complaint on stderr and the
            // usage on stdout.
            var result = Run("12 0 1");
            Assert.Equal(2, result.ExitCode);
            Assert.Contains("Wrong number of arguments!", result.Error);
            Assert.Contains("DummPasswordGenerator.exe [L] [X] [N] [B] [S] [#] [C] [T]", result.Out);
        }

        [Fact]
        public void InputErrorsExitWithTheirCodes()
        {
            string notInteger = "Could not convert given value to integer!";
            string notBoolean = "Could not convert given value to boolean!";
            // For argument errors the exit code is 9 plus the position of the bad value: the first
            // gives 10, the second 11, the sixth 15. With no arguments, "abc" on stdin answers the
            // interactive length prompt and gives 1.
            foreach (var (result, exitCode, message) in new[]
            {
                (Run("abc 0 1 0 0 3 0 1"), 10, notInteger),
                (Run("12 maybe 1 0 0 3 0 1"), 11, notBoolean),
                (Run("12 0 1 0 0 many 0 1"), 15, notInteger),
                (Run("", "abc\n"), 1, notInteger)
            })
            {
                Assert.Equal(exitCode, result.ExitCode);
                Assert.Contains(message, result.Error);
            }
        }

        [Fact]
        public void CopyPutsThePrintedPasswordsOnTheClipboard()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main runs in the test process so that this process can read the clipboard
                // afterwards; the finally block restores Console.Out even if Main throws.
                Program.Main(new[] { "14", "1", "1", "1", "1", "2", "1", "1" });
            }
            finally
            {
                Console.SetOut(console);
            }
            string[] printed = Passwords(output.ToString());
            Assert.Equal(2, printed.Length);
            // The clipboard must hold each printed password followed by Environment.NewLine,
            // joined in print order.
            Assert.Equal(string.Concat(printed.Select(password => password + Environment.NewLine)), Clipboard.GetText());
        }

        // The built exe in a tmux terminal of its own, for the questions that read single keys.
        private class Terminal : IDisposable
        {
            /// <summary>
            /// A fresh socket name per instance gives each test its own tmux server, which Dispose
            /// kills.
            /// </summary>
            private readonly string socket = "dpg-test-" + Guid.NewGuid().ToString("N");

            public Terminal(string arguments)
            {
                // After the exe ends, "exit=$?" records its code and the sleep keeps the pane
                // open, so the screen can still be captured.
                Tmux("new-session -d -x 120 -y 60 \"mono '" + exePath + "' " + arguments + "; echo exit=$?; sleep 60\"");
            }

            public string Screen
            {
                // "-S -" captures from the start of the history, so counts include lines that have
                // scrolled away.
                get { return Tmux("capture-pane -p -S -"); }
            }

            public void Keys(params string[] keys)
            {
                Tmux("send-keys " + string.Join(" ", keys));
            }

            public int Count(string pattern)
            {
                return Regex.Matches(Screen, pattern, RegexOptions.Multiline).Count;
            }

            public void WaitFor(string prompt, int times = 1)
            {
                // Polls for up to 300 tries of 100 ms each. Counting occurrences tells a later
                // round's prompt apart from an earlier one that is still on screen.
                for (int i = 0; i < 300 && Count(Regex.Escape(prompt)) < times; i++)
                    Thread.Sleep(100);
                Assert.True(Count(Regex.Escape(prompt)) >= times, "No \"" + prompt + "\" in:\n" + Screen);
            }

            public void Dispose()
            {
                Tmux("kill-server");
            }

            private string Tmux(string arguments)
            {
                return Execute("tmux", "-L " + socket + " " + arguments).Out;
            }
        }

        // Length and count as given; avoids special (after a wrong key), upper and lower case: digits only.
        private static void AnswerSettings(Terminal terminal, int round, string length, string count)
        {
            // round is how many times each prompt should have appeared by now.
            terminal.WaitFor("New password length:", round);
            terminal.Keys(length, "Enter");
            terminal.WaitFor("Avoid special characters?", round);
            // "x" is an invalid key sent before the real answer.
            terminal.Keys("x", "y");
            terminal.WaitFor("Avoid numeric characters?", round);
            terminal.Keys("n");
            terminal.WaitFor("Avoid upper case characters?", round);
            terminal.Keys("y");
            terminal.WaitFor("Avoid lower case characters?", round);
            terminal.Keys("y");
            terminal.WaitFor("How many passwords generate at once:", round);
            terminal.Keys(count, "Enter");
        }

        [Fact]
        public void InteractiveModeAsksSettingsAndTheMasterQuestion()
        {
            using (Terminal terminal = new Terminal(""))
            {
                AnswerSettings(terminal, 1, "10", "3");
                terminal.WaitFor("Copy new password to clipboard?");
                // Counts lines made only of ten digits, which here are the three passwords.
                Assert.Equal(3, terminal.Count(@"^[ \t]*[0-9]{10}[ \t]*$"));
                terminal.Keys("Enter", "n");
                terminal.WaitFor("Your choice would be [1/2/3]:");
                // "5" and Enter are not valid choices. "1" generates again with the same settings,
                // so the count on screen grows from 3 to 6.
                terminal.Keys("5", "Enter", "1");
                terminal.WaitFor("Copy new password to clipboard?", 2);
                Assert.Equal(6, terminal.Count(@"^[ \t]*[0-9]{10}[ \t]*$"));
                terminal.Keys("n");
                terminal.WaitFor("Your choice would be [1/2/3]:", 2);
                // Choice 2 asks for the settings again, which is round 2 of every prompt.
                terminal.Keys("2");
                AnswerSettings(terminal, 2, "6", "2");
                terminal.WaitFor("Copy new password to clipboard?", 3);
                Assert.Equal(2, terminal.Count(@"^[ \t]*[0-9]{6}[ \t]*$"));
                terminal.Keys("n");
                terminal.WaitFor("Your choice would be [1/2/3]:", 3);
                // Choice 3 ends the program, and the shell then prints "exit=0".
                terminal.Keys("3");
                terminal.WaitFor("exit=0");
            }
        }

        [Fact]
        public void CommandLineWithoutTerminateGoesOnToTheMasterQuestion()
        {
            // The last value is 0, so after printing, the program goes on to the copy question.
            using (Terminal terminal = new Terminal("8 0 1 0 0 1 0 0"))
            {
                terminal.WaitFor("Copy new password to clipboard?");
                Assert.Matches(@"Newly generated password is: [0-9]{8}\s", terminal.Screen);
                terminal.Keys("n");
                terminal.WaitFor("Your choice would be [1/2/3]:");
            }
        }
    }
}
