/*
 * Opens each project in TestHelper.TestProjects through the API inherited from TestBase and
 * exports it to a temporary folder. It then compares the exported broadband totals with a
 * reference file stored beside the project. ValidateExport compares numeric cells of the first
 * data row within a fixed tolerance.
 */
using System.Text.RegularExpressions;
using DORRIBEX.Shared.Core.ViewModels;

namespace EnviroNoise_Test
{
    public class ExportTest : TestBase
    {
        [Test]
        public async Task OpenExportAndShutdown()
        {
            Trace("OpenExportAndShutdown test STARTED");

            var tempFolder = Path.GetTempPath() + Guid.NewGuid();

            try
            {
                foreach (var testProject in TestHelper.TestProjects)
                {
                    Trace($"Opening project {Path.GetFileName(testProject)}");

                    // The folder is created anew for every project because the end of each
                    // iteration deletes it.
                    Directory.CreateDirectory(tempFolder);
                    await api.OpenProjectAsync(testProject, _cancellationTokenSource.Token);

                    Trace($"Exporting project {Path.GetFileName(testProject)}");
                    await api.ExportAsync(Path.Combine(tempFolder, "ExportTest.txt"), _cancellationTokenSource.Token);

                    ValidateExport(testProject, Path.Combine(tempFolder, "ExportTest.txt"));

                    Directory.Delete(tempFolder, true);
                 }
            }
            catch (Exception e)
            {
                Trace($"OpenExportAndShutdown exception: {e.Message}");
                throw;
            }
            finally
            {
                // Removes the folder when an export or validation failed before the in-loop delete
                // ran.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }

            Trace("OpenExportAndShutdown test ENDED successfully");
        }

        private void ValidateExport(String referenceData, string exportedFile)
        {
            // Both paths are rewritten to sibling files, for example Site.enp to Site_TotalBB.txt
            // and ExportTest.txt to ExportTest_TotalBB.txt; index 1 is the first row after the
            // header.
            var refLines = File.ReadAllLines(referenceData.Replace(".enp", "_TotalBB.txt"));
            var exportLines = File.ReadAllLines(exportedFile.Replace(".txt","_TotalBB.txt"));
            var refLineSplit = refLines[1].Split('\t');
            var exportLineSplit = exportLines[1].Split('\t');

            for (int i = 0; i < 20; i++)
            {
                // Cells holding any letter, space, colon or dollar sign are treated as text and
                // skipped.
                var isStrVas = Regex.Match(refLineSplit[i], "[a-zA-Z :$]+");

                if (isStrVas.Success || refLineSplit[i] == "")
                    continue;

                // Comma and dot both become the current culture's decimal separator, so "45,3" and
                // "45.3" parse alike in any culture.
                var ref_value = float.Parse(refLineSplit[i].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                    .Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                // Export columns sit two places to the right, so reference column i is compared
                // with export column i+2.
                var value = float.Parse(exportLineSplit[i+2].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                    .Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                
                // 45.3 against 45.4 passes, while 45.3 against 45.5 fails.
                if (Math.Abs(ref_value - value) >= 0.11)
                    Assert.Fail($"Ref value: {ref_value}, Export value: {value}, i: {i}");
            }
        }
    }
}
