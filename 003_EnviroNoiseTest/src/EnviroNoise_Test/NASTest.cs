/*
 * Imports a project from the NAS test folder through the scripting API, selects all measurements,
 * exports them to a temp folder and compares the exported broadband values with a stored reference
 * file. It relies on TestBase for api and the shared timeout token.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace EnviroNoise_Test
{
    public class NASTest : TestBase
    {
        public async Task ImportFromNAS()
        {
            Trace("ConnectNASAndTransferLatestProject test STARTED");
            var guid = Guid.NewGuid().ToString();
            // GetTempPath ends with a separator, so appending a GUID gives a unique subfolder for
            // each run.
            var tempFolder = Path.GetTempPath() + guid;
            try
            {
                Trace($"Connecting to NAS disc {TestHelper.NASPath} and importing project NAS project");
                await api.ImportFromNasAsync(TestHelper.NASPath, "NAS project", _cancellationTokenSource.Token);

                Directory.CreateDirectory(tempFolder);
                Trace($"Selecting all measurements");
                await api.SelectAllAsync(true, _cancellationTokenSource.Token);
                Trace($"Exporting NAS project");
                await api.ExportAsync(Path.Combine(tempFolder, "ExportTest.txt"), _cancellationTokenSource.Token);

                //Validate export results
                ValidateExport(TestHelper.NASPath, Path.Combine(tempFolder, "ExportTest.txt"));
                Directory.Delete(tempFolder, true);
            }
            catch (Exception ex)
            {
                Trace($"ConnectNASAndTransferLatestProject exception: {ex.Message}");
                throw;
            }
            finally
            {
                // Removes the folder even when the import, export or validation throws.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }
            Trace("ConnectNASAndTransferLatestProject test ENDED successfully");
        }

        private void ValidateExport(string referenceData, string exportedFile)
        {
            // The reference path comes from swapping the folder name in the NAS path for the
            // reference file name.
            var referenceLines = File.ReadAllLines(referenceData.Replace("BK2255-000501", "NAS project_TotalBB.txt"));
            var exportedLines = File.ReadAllLines(exportedFile.Replace(".txt", "_TotalBB.txt"));
            var referenceValues = referenceLines[1].Split(new[] { '\t' });
            var exportedValues = exportedLines[1].Split(new[] { '\t' });
            // If the second exported line starts differently from the reference, the third line is
            // used instead, but only when the second line has more than two fields.
            if (exportedValues[0] != referenceValues[0] && exportedValues.Length > 2)
                exportedValues = exportedLines[2].Split(new[] { '\t' });

            for (var i = 0; i < 20; ++i)
            {
                var rx = new Regex("[a-zA-Z :$]+");
                var match = rx.Match(referenceValues[i]);
                // The regex matches if any letter, space, colon or dollar sign appears, so a field
                // like 12:30 is skipped as text, as are empty fields.
                if (match.Success || referenceValues[i] == "")
                    continue;

                // Comma and point both become the current culture's decimal separator, so 45,3 and
                // 45.3 parse alike.
                var referenceValue = float.Parse(referenceValues[i].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                var exportedValue = float.Parse(exportedValues[i].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));

                // For example, 45.3 against 45.4 passes, while 45.3 against 45.5 fails with the
                // field index.
                if (Math.Abs(referenceValue - exportedValue) >= 0.11)
                    Assert.Fail($"Ref value: {referenceValue}, Export value: {exportedValue}, i: {i}");
            }
        }
    }
}
