/*
 * This test fills the report the way a host does, then finds the written file by comparing the
 * .htm files in the temp folder before and after the call. Record.Exception swallows whatever
 * opening the report throws. The assertions check that every placeholder was replaced. Umlauts
 * must come out as HTML entities, the two KETTE_VISIBLE markers must wrap the chain section in an
 * HTML comment, and the colour must land in a style attribute.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SelreLia.Tests
{
    // The report as a host fills it. Opening the .htm (and the MessageBox after Mono refuses that) is not checked.
    public class ReportTests
    {
        [Fact]
        public void GenerateAndDisplayReportFillsTheTemplate()
        {
            ISignature signature = new Signature();
            // The properties are cleared first, so only the values set below feed the template.
            signature.clearProperties();
            signature.addProperty("&&SIGOWNER&&", "Jürgen Müller");
            signature.addProperty("&&SIGTIME&&", "Tue Mar  4 12:00:00 2026");
            signature.addProperty("KETTE_VISIBLE_A", "<!--");
            signature.addProperty("KETTE_VISIBLE_E", "-->");
            signature.setStatusColor("red");
            string[] before = Directory.GetFiles(Path.GetTempPath(), "*.htm");
            Record.Exception(() => signature.generateAndDisplayReport());
            // Single demands exactly one new .htm file, so another report written to the temp
            // folder at the same moment would make this fail.
            string report = File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "*.htm").Except(before).Single());
            Assert.Contains("<td>J&uuml;rgen M&uuml;ller</td>", report);
            Assert.Contains("<td>Tue Mar  4 12:00:00 2026</td>", report);
            Assert.Contains("<!--\n<h2>Zertifikatskette</h2>", report);
            Assert.Contains("style=\"color: red\"", report);
            Assert.DoesNotContain("SIGOWNER", report);
            Assert.DoesNotContain("SIGTIME", report);
            Assert.DoesNotContain("KETTE_VISIBLE", report);
            Assert.DoesNotContain("COLOR_STATUS", report);
        }
    }
}
