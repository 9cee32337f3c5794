/*
 * Imports the project named "NAS project" from the instrument at TestHelper.InstrumentIP, selects
 * all its measurements and exports them to a temporary folder. It then compares the broadband
 * totals with a reference file. ImportFromInstrument makes these API calls in order and passes
 * both paths to ValidateExport, which checks numeric cells of one data row against a tolerance of
 * 0.11.
 */
using System.Text.RegularExpressions;
using DORRIBEX.Shared.Core.ViewModels;

namespace EnviroNoise_Test
{
    public class InstrumentTest : TestBase

    {
        public async Task ImportFromInstrument()
        {
            Trace("ConnectInstrumentAndTransferLatestProject test STARTED");

            var tempFolder = Path.GetTempPath() + Guid.NewGuid();

            try
            {
                Trace($"Connecting to Instrument {TestHelper.InstrumentIP} and importing project NAS project");
                await api.ImportFromInstrumentAsync(TestHelper.InstrumentIP, "NAS project", _cancellationTokenSource.Token);

                Directory.CreateDirectory(tempFolder);

                Trace("Selecting all measurements");
                await api.SelectAllAsync(true, _cancellationTokenSource.Token);


                Trace("Exporting project");
                await api.ExportAsync(Path.Combine(tempFolder, "ExportTest.txt"), _cancellationTokenSource.Token);

                ValidateExport(TestHelper.NASPath, Path.Combine(tempFolder, "ExportTest.txt"));

                Directory.Delete(tempFolder, true);
            }
            catch (Exception e)
            {
                Trace($"ConnectInstrumentAndTransferLatestProject exception: {e.Message}");
                throw;
            }
            finally
            {
                // Removes the temporary folder if a step failed before the in-block delete ran.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }

            Trace("ConnectInstrumentAndTransferLatestProject test ENDED successfully");
        }

        private void ValidateExport(String referenceData, string exportedFile)
        {
            // The reference file is located by replacing the token BK2255-000501 in
            // TestHelper.NASPath with "NAS project_TotalBB.txt"; the export path gets the _TotalBB
            // suffix.
            var refLines = File.ReadAllLines(referenceData.Replace("BK2255-000501", "NAS project_TotalBB.txt"));
            var exportLines = File.ReadAllLines(exportedFile.Replace(".txt", "_TotalBB.txt"));
            var refLineSplit = refLines[1].Split('\t');
            var exportLineSplit = exportLines[1].Split('\t');

            // If the first export data row does not begin with the same cell as the reference row
            // and has more than two fields, the next export row is compared instead.
            if (exportLineSplit[0] != refLineSplit[0] && exportLines[1].Split('\t').Length > 2)
                exportLineSplit = exportLines[2].Split('\t');

            for (int i = 0; i < 20; i++)
            {
                // Within the first 20 reference columns, text cells (any letter, space, colon or
                // dollar sign) and empty cells are skipped; the rest are parsed after mapping
                // comma and dot to the culture's decimal separator.
                var isStrVas = Regex.Match(refLineSplit[i], "[a-zA-Z :$]+");

                if (isStrVas.Success || refLineSplit[i] == "")
                    continue;

                var ref_value = float.Parse(refLineSplit[i].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                    .Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                // Unlike ExportTest, reference and export columns are matched at the same index i,
                // with no offset.
                var value = float.Parse(exportLineSplit[i].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)
                    .Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                
                if (Math.Abs(ref_value - value) >= 0.11)
                    Assert.Fail($"Ref value: {ref_value}, Export value: {value}, i: {i}");
            }
        }
    }
}
