/*
 * Tests the built analyser by starting it as a child process. The tests write a small XPS package
 * into a temporary folder and then check the result file, the exit codes and the console output.
 * Run passes arguments to the program and returns its exit code and standard output. WriteXps
 * builds the input that the analysing tests need.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using Xunit;

namespace TormeLio.Tests
{
    // Main ends in Environment.Exit, so the program that src builds runs as a process.
    public class ProgramTests
    {
        const string Xps = "http://schemas.microsoft.com/xps/2005/06";
        /// <summary>
        /// Starting from the test output folder, four levels up reach the folder that holds src.
        /// The parent folder's name is reused as the build configuration, so the program is looked
        /// for in the same configuration as the tests.
        /// </summary>
        static readonly string Program = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "XPSAnalyser.dll");
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        static (int Code, string Output) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Program);
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe cannot
                // hold up the child while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        string WriteXps()
        {
            string path = Path.Combine(dir, "in.xps");
            using (Package package = Package.Open(path, FileMode.Create))
            {
                package.CreateRelationship(new Uri("/FixedDocumentSequence.fdseq", UriKind.Relative), TargetMode.Internal, Xps + "/fixedrepresentation");
                AddPart(package, "/FixedDocumentSequence.fdseq", "<FixedDocumentSequence xmlns='" + Xps + "'><DocumentReference Source='Documents/1/FixedDocument.fdoc'/></FixedDocumentSequence>");
                // One page is referenced by a relative Source and the other by an absolute one, so
                // that both ways of resolving are checked.
                AddPart(package, "/Documents/1/FixedDocument.fdoc", "<FixedDocument xmlns='" + Xps + "'><PageContent Source='Pages/1.fpage'/><PageContent Source='/Documents/1/Pages/2.fpage'/></FixedDocument>");
                // The second Glyphs sits inside a Canvas, so finding it needs a search of all
                // descendants and not only direct children.
                AddPart(package, "/Documents/1/Pages/1.fpage", "<FixedPage xmlns='" + Xps + "' Width='816' Height='1056'><Glyphs OriginX='96' OriginY='120' UnicodeString='Hello'/><Canvas><Glyphs OriginX='96' OriginY='140' UnicodeString='World'/></Canvas></FixedPage>");
                // A page with no Glyphs should come out as an empty, self-closing Page element.
                AddPart(package, "/Documents/1/Pages/2.fpage", "<FixedPage xmlns='" + Xps + "' Width='793' Height='1122'/>");
            }
            return path;
        }

        static void AddPart(Package package, string name, string xml)
        {
            // Parts are only written to the file when the package in WriteXps is disposed.
            using (StreamWriter writer = new StreamWriter(package.CreatePart(new Uri(name, UriKind.Relative), "text/xml").GetStream()))
                writer.Write(xml);
        }

        [Fact]
        public void AnalyseWritesDocumentsPagesAndText()
        {
            string result = Path.Combine(dir, "out.xml");
            Assert.Equal(0, Run(WriteXps(), result).Code);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Program), "XPSAnalyserLib.dll")));  // only the embedded copy
            // Line endings are normalized so that the comparison does not depend on the platform's
            // newline.
            Assert.Equal(
@"<Analysis Filename=""" + Path.Combine(dir, "in.xps") + @""">
  <Document Source=""/Documents/1/FixedDocument.fdoc"">
    <Page Source=""/Documents/1/Pages/1.fpage"" Width=""816"" Height=""1056"">
      <Text OriginX=""96"" OriginY=""120"">Hello</Text>
      <Text OriginX=""96"" OriginY=""140"">World</Text>
    </Page>
    <Page Source=""/Documents/1/Pages/2.fpage"" Width=""793"" Height=""1122"" />
  </Document>
</Analysis>", File.ReadAllText(result).ReplaceLineEndings("\n"));
        }

        [Fact]
        public void FailuresExitWithTheirCodesAndLeaveTheResult()
        {
            string result = Path.Combine(dir, "out.xml");
            File.WriteAllText(result, "earlier");
            string notXps = Path.Combine(dir, "not.xps");
            File.WriteAllText(notXps, "plain text");

            // A missing input file and a file that is not a package each give their own exit code.
            // Neither run may overwrite the result file that already exists.
            Assert.Equal(0x2, Run(Path.Combine(dir, "missing.xps"), result).Code);
            Assert.Equal(0x1F, Run(notXps, result).Code);
            Assert.Equal("earlier", File.ReadAllText(result));

            (int code, string output) = Run(WriteXps(), Path.Combine(dir, "no", "out.xml"));
            // The target folder does not exist here, so writing the result fails after the
            // analysis, with this code and a message.
            Assert.Equal(0xA1, code);
            Assert.Contains("Invalid file name", output);
        }

        [Theory]
        [InlineData()]
        [InlineData("a.xps", "b.xml", "c")]
        public void WrongArgumentCountPrintsUsage(params string[] args)
        {
            (int code, string output) = Run(args);
            // Both no arguments and three arguments count as a wrong number of arguments.
            Assert.Equal(0x57, code);
            Assert.Contains("Usage : XPSAnalyser.exe fileName.xps resultFileName.xml", output);
        }
    }
}
