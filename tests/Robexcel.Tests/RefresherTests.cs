/*
 * Builds small xlsx zip archives in a fresh temporary folder and runs Refresher.Refresh on them,
 * with a Logger writing to a journal file. Each test checks the return code, the output file or
 * its .json error file, and the journal text. A workbook without links is copied, and missing
 * links yield an error file with return code 0. An output folder that does not exist, or an input
 * that is not a zip, yields 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Robexcel.LoggerUtils;
using Xunit;

namespace Robexcel.Tests
{
    /// <summary>
    /// Runs the refresh as Program joins it, behind the licence, on the Excel stand-in in stubs/.
    /// </summary>
    public class RefresherTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _input;
        private readonly string _output;
        private readonly string _journal;

        public RefresherTests()
        {
            Directory.CreateDirectory(_dir);
            _input = Path.Combine(_dir, "in.xlsx");
            _output = Path.Combine(_dir, "out.xlsx");
            _journal = Path.Combine(_dir, "journal.log");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>A workbook whose external links point at the given targets.</summary>
        private void MakeWorkbook(params string[] linkTargets)
        {
            using (var zip = ZipFile.Open(_input, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("xl/workbook.xml").Open()))
                {
                    writer.Write("<workbook/>");
                }

                for (var i = 0; i < linkTargets.Length; i++)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry($"xl/externalLinks/_rels/externalLink{i + 1}.xml.rels").Open()))
                    {
                        writer.Write($"<Relationships><Relationship Id=\"rId1\" Target=\"{linkTargets[i]}\" TargetMode=\"External\"/></Relationships>");
                    }
                }
            }
        }

        private int Refresh(string output) => new Refresher(_input, output, new Logger(_journal)).Refresh();

        [Fact]
        public void WorkbookWithoutLinksIsCopied()
        {
            MakeWorkbook();

            Assert.Equal(0, Refresh(_output));
            Assert.Equal(File.ReadAllBytes(_input), File.ReadAllBytes(_output));
            var journal = File.ReadAllText(_journal);
            Assert.Contains($"Refreshed excel saved: {_output}.", journal);
            Assert.Contains("Excel closed.", journal);
        }

        [Fact]
        public void MissingLinkWritesErrorFileInsteadOfCopy()
        {
            var existing = Path.Combine(_dir, "existing.xlsx");
            File.WriteAllText(existing, "");
            MakeWorkbook("file://" + existing, "missing.xlsx", "gone/lost.xlsx");

            Assert.Equal(0, Refresh(_output));
            Assert.False(File.Exists(_output));
            var error = JObject.Parse(File.ReadAllText(_output + ".json"));
            Assert.Equal(_output, (string)error["FileName"]);
            Assert.Equal($"Can't find links: {Path.Combine(_dir, "missing.xlsx")}; {Path.Combine(_dir, "gone", "lost.xlsx")}",
                (string)error["ErrorMessage"]);
            // The same missing links, but the output sits in a folder that does not exist, so
            // Refresh returns 1.
            Assert.Equal(1, Refresh(Path.Combine(_dir, "gone", "out.xlsx")));
        }

        [Fact]
        public void OutputEqualToInputIsSavedInPlace()
        {
            MakeWorkbook();
            var bytes = File.ReadAllBytes(_input);

            // The output path equals the input. The file keeps its bytes, and the journal still
            // reports a save.
            Assert.Equal(0, Refresh(_input));
            Assert.Equal(bytes, File.ReadAllBytes(_input));
            Assert.Contains($"Refreshed excel saved: {_input}.", File.ReadAllText(_journal));
        }

        [Fact]
        public void InputThatIsNotWorkbookFailsAfterRetry()
        {
            // Plain text rather than a zip, so opening fails twice. The journal must show the
            // second attempt and the error code as a signed int, Excel must still be closed, and
            // no output is written.
            File.WriteAllText(_input, "not a zip");

            Assert.Equal(1, Refresh(_output));
            var journal = File.ReadAllText(_journal);
            Assert.Contains("Trying to open workbook (second try)", journal);
            Assert.Contains("HRESULT: " + unchecked((int)0x800A03EC), journal);
            Assert.Contains("Excel closed.", journal);
            Assert.False(File.Exists(_output));
        }
    }
}
