/*
 * Checks the Reverberation table of one project against reference text files. A one-time setup
 * opens the third test project and switches to the "Reverberation" subtask once, after TestBase
 * has launched the application, so every test reads the same open project. The T2 row is compared
 * with the project's "_BAResult.txt" file. The position rows and single position cells are
 * compared with one of the .txt files listed for the project's folder, found through
 * SharedReturnMethods.FindRefProject.
 */
using BuildingAcoustics_Test.Shared;
using NUnit.Framework;
using ScriptingAPI;
using System;
using System.Threading.Tasks;

namespace BuildingAcoustics_Test
{
    public class ReverberationTableTest : TestBase
    {
        /// <summary>
        /// Field initializers run when NUnit constructs the fixture, so TestData is scanned before
        /// any setup method runs; index 2 is a position in that scan's result.
        /// </summary>
        private string projectToImport = TestHelper.TestProjects[2];

        private string subTask = "Reverberation";

        /// <summary>
        /// Index into the array of .txt files that TestHelper.AllTestRefFiles lists for this
        /// project's folder; FindRefProject reads the file at this position.
        /// </summary>
        private int refT2Spectra = 7;

        /// <summary>
        /// NUnit runs the base class's OneTimeSetUp, which launches the application, before this
        /// one. If this setup throws, every test in the fixture is reported as failed.
        /// </summary>
        [OneTimeSetUp]
        public async Task LoadProject()
        {
            Trace("LevelTableTest test startet imports " + System.IO.Path.GetFileName(projectToImport) + " and goes to " + subTask);
            await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
            await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);
        }

        [Test]
        public async Task CheckT2RowValues()
        {
            Trace("CheckT2RowValues test STARTET");
            try
            {
                Trace("Copying table data");
                // This test makes no ToggleTableExpanders call of its own, so it reads the table
                // in whatever state the setup and earlier tests left it.
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // As in ResultTableTest, the reference label "T20 Room" and the table label "T2"
                // differ, so the row check below passes ignoreError true.
                var referenceRow = SharedValueGetter.GetRowToValidate("Function", "T20 Room", referenceRows);
                var tableRow = SharedValueGetter.GetRowToValidate("Type", "T2", tempTableValues);

                SharedValidators.ValidateRowValues(referenceRow, tableRow, true);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckT2RowValues test ENDED successfully");
        }

        [Test]
        public async Task CheckPos1RowValues()
        {
            Trace("CheckPos1RowValues test STARTET");
            try
            {
                // Each position test makes this call itself before copying, so none relies on
                // another having run first. The "Pos" rows below are read from the table text
                // copied after this call.
                await api.ToggleTableExpanders(true, "T2", _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                // FindRefProject returns null when no folder under TestData matches the project's
                // folder; the row lookup then throws on the null array, and the catch reports it
                // as a failure.
                var referenceRows = SharedReturnMethods.FindRefProject(projectToImport, refT2Spectra);
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Reference position rows sit under a "Position" column with labels like "Pos 01",
                // while the table uses a "Type" column with labels like "Pos1".
                var referenceRow = SharedValueGetter.GetRowToValidate("Position", "Pos 01", referenceRows);
                var tableRow = SharedValueGetter.GetRowToValidate("Type", "Pos1", tempTableValues);

                // ValidatePosRowValues pairs reference cells from index 21 onward with table cells
                // from index 4 onward, and checks only cells that hold a number.
                SharedValidators.ValidatePosRowValues(referenceRow, tableRow, true);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckPos1RowValues test ENDED successfully");
        }

        [Test]
        public async Task CheckPos2RowValues()
        {
            Trace("CheckPos2RowValues test STARTET");
            try
            {
                await api.ToggleTableExpanders(true, "T2", _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var referenceRows = SharedReturnMethods.FindRefProject(projectToImport, refT2Spectra);
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // This test uses the position 2 row names, in the same format as CheckPos1RowValues.
                var referenceRow = SharedValueGetter.GetRowToValidate("Position", "Pos 02", referenceRows);
                var tableRow = SharedValueGetter.GetRowToValidate("Type", "Pos2", tempTableValues);

                SharedValidators.ValidatePosRowValues(referenceRow, tableRow, true);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckPos2RowValues test ENDED successfully");
        }

        [Test]
        public async Task Check500HzPos1Value()
        {
            Trace("Check500HzPos1Value test STARTET");
            try
            {
                await api.ToggleTableExpanders(true, "T2", _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var referenceRows = SharedReturnMethods.FindRefProject(projectToImport, refT2Spectra);
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // The reference column header carries a "T20 " prefix that the table header lacks;
                // both are matched as prefixes of a header cell, ignoring case.
                var referenceCell = SharedValueGetter.GetCellToValidate("T20 500", "Pos 01", referenceRows);
                var tableCell = SharedValueGetter.GetCellToValidate("500", "Pos1", tempTableValues);

                SharedValidators.ValidateNumberCellValue(referenceCell, tableCell);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("Check500HzPos1Value test ENDED successfully");
        }

        [Test]
        public async Task Check1000HzPos1Value()
        {
            Trace("Check1000HzPos1Value test STARTET");
            try
            {
                await api.ToggleTableExpanders(true, "T2", _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var referenceRows = SharedReturnMethods.FindRefProject(projectToImport, refT2Spectra);
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // As with the 500 check, the header texts differ between sources: "T20 1.25" in
                // the reference, "1250" in the table.
                var referenceCell = SharedValueGetter.GetCellToValidate("T20 1.25", "Pos 01", referenceRows);
                var tableCell = SharedValueGetter.GetCellToValidate("1250", "Pos1", tempTableValues);

                SharedValidators.ValidateNumberCellValue(referenceCell, tableCell);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("Check1000HzPos1Value test ENDED successfully");
        }
    }
}
