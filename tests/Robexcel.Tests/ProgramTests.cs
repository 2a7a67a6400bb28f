/*
 * Runs Program.Main end to end against a licence file written into a fresh temporary folder, then
 * checks what reaches standard output, Environment.ExitCode and whether a journal appears. The
 * constructor redirects the console and sets the exit code to zero before each test. Dispose sets
 * it to zero again and deletes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace Robexcel.Tests
{
    /// <summary>
    /// Runs Program.Main as a user does. These tests share the console and Environment.ExitCode,
    /// so they sit in one class and reset the exit code.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // The parser keeps the error writer it first sees, so one writer serves every test.
        private static readonly StringWriter Errors = new StringWriter();
        private readonly StringWriter _out = new StringWriter();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
            Console.SetOut(_out);
            Console.SetError(Errors);
            Environment.ExitCode = 0;
        }

        public void Dispose()
        {
            Environment.ExitCode = 0;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes the licence text to robexcel.lic and runs Main with the given arguments. With no
        /// arguments, Main gets -l pointing at that file plus fixed in, out and journal paths.
        /// Returns everything written to standard output during the test.
        /// </summary>
        private string Run(string license, params string[] args)
        {
            var path = Path.Combine(_dir, "robexcel.lic");
            File.WriteAllText(path, license);
            var journal = Path.Combine(_dir, "journal.log");
            Program.Main(args.Length > 0 ? args : new[] { "-l", path, "--in", "in.xlsx", "--out", "out.xlsx", "--journal", journal });
            return _out.ToString();
        }

        [Fact]
        public void MissingLicenseFileStopsWithExitCodeOne()
        {
            Program.Main(new[] { "-l", Path.Combine(_dir, "none.lic"), "--in", "a", "--out", "b", "--journal", "c" });

            Assert.StartsWith("License file has not been found.", _out.ToString());
            Assert.Equal(1, Environment.ExitCode);
        }

        [Fact]
        public void MalformedTokenIsNotValid()
        {
            Assert.StartsWith("License is not valid.", Run("only.two"));
            Assert.Equal(1, Environment.ExitCode);
        }

        [Fact]
        public void WrongSignatureEndsSilently()
        {
            // Encodes 512 bytes as base64url: padding is trimmed, + becomes - and / becomes _. The
            // token then has three well-formed parts, but its signature is not a real one.
            var signature = Convert.ToBase64String(new byte[512]).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            Assert.Equal("", Run("eyJhbGciOiJSUzI1NiJ9.eyJhdWQiOiJ0ZXN0In0." + signature));
            Assert.Equal(0, Environment.ExitCode);
            Assert.False(File.Exists(Path.Combine(_dir, "journal.log")));
        }

        [Fact]
        public void MissingRequiredOptionGetsParserError()
        {
            // Passing arguments skips the defaults, so Main gets no --journal. The shared writer
            // may also hold text from earlier tests, which is why the check uses Contains.
            Run("only.two", "--in", "in.xlsx", "--out", "out.xlsx");

            Assert.Contains("Required option 'journal' is missing.", Errors.ToString());
        }
    }
}
