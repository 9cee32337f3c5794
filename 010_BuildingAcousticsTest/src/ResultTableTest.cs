/*
 * Checks that rows and cells of the Result table, as copied from the running application, match
 * reference text files stored beside the test projects. Every test follows the same path: open a
 * .ba project, switch to the "Result" subtask, copy the table as text, read the reference file
 * named after the project, find the same row or cell in both with SharedValueGetter, and compare
 * them with SharedValidators. The application is launched by the TestBase one-time setup, which
 * NUnit runs before any test here. Each test opens its own project, so no test needs another to
 * have run first.
 */
using BuildingAcoustics_Test.Shared;
using NUnit.Framework;
using ScriptingAPI;
using System;
using System.Threading.Tasks;

namespace BuildingAcoustics_Test
{
    public class ResultTableTest : TestBase
    {
        /// <summary>
        /// Subtask name that every test passes to SwitchSubTaskAsync, so all comparisons read the
        /// Result table.
        /// </summary>
        private string subTask = "Result";

        [Test]
        public async Task CheckDnTResultRowValues()
        {
            Trace("CheckDnTResultRowValues test STARTET");
            try
            {
                // Projects are picked by their position in TestHelper.TestProjects, which holds
                // the .ba files found under TestData, so adding or removing files there can change
                // which project index 0 selects.
                string projectToImport = TestHelper.TestProjects[0]
                , rowToCheck = "DnT";

                Trace("Imports project: " + System.IO.Path.GetFileName(projectToImport));
                await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
                await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);

                Trace("Copying table data");
                // The whole table comes back as one string: lines are split below, and
                // SharedValueGetter splits each line into cells on tabs.
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                // The reference path is derived by text replacement on the full project path, for
                // example "...\Wall.ba" becomes "...\Wall_BAResult.txt"; Replace acts on every
                // occurrence of ".ba" in the path.
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                // StringSplitOptions.None keeps empty lines; the getters pass over lines that
                // don't match.
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // The reference file holds row labels in a column headed "Function" and the table
                // holds them in one headed "Type". Each getter remembers the column of the first
                // cell that starts with the header text, ignoring case. It then returns the first
                // line whose cell in that column equals the label, also ignoring case, or null if
                // no line does.
                var referenceRow = SharedValueGetter.GetRowToValidate("Function", rowToCheck, referenceRows);
                var tableRow = SharedValueGetter.GetRowToValidate("Type", rowToCheck, tempTableValues);

                // If either lookup returned null, the validator throws as soon as it reads the
                // row, and the catch below turns that into a test failure.
                SharedValidators.ValidateRowValues(referenceRow, tableRow);
            }
            catch (Exception ex)
            {
                // Assert.Fail inside a validator throws NUnit's AssertionException, which this
                // catch also receives; it is logged and raised again through Assert.Fail with the
                // same message, so the "ENDED successfully" trace runs only when nothing threw.
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckDnTResultRowValues test ENDED successfully");
        }

        [Test]
        public async Task FindAndReadParameterL1()
        {
            Trace("FindAndReadParameterL1 test STARTET");
            try
            {
                string projectToImport = TestHelper.TestProjects[0]
                , rowToCheck = "L1";

                Trace("Imports project: " + System.IO.Path.GetFileName(projectToImport));
                await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
                await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Each returned cell is the one under the "Function" or "Type" column, taken from
                // the first line after that header that has any cell equal to "L1", ignoring case.
                var referenceCell = SharedValueGetter.GetCellToValidate("Function", rowToCheck, referenceRows);
                var tableCell = SharedValueGetter.GetCellToValidate("Type", rowToCheck, tempTableValues);

                // The two cells are compared as text with exact, case-sensitive equality, so this
                // check has no numeric tolerance.
                SharedValidators.ValidateStringCellValue(referenceCell, tableCell);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("FindAndReadParameterL1 test ENDED successfully");
        }

        [Test]
        public async Task CheckDnT500HzResultValue()
        {
            Trace("CheckDnT500HzResultValue test STARTET");
            try
            {
                // Uses the second project from TestHelper.TestProjects, unlike the two tests
                // above.
                string projectToImport = TestHelper.TestProjects[1]
                , rowToCheck = "DnT";

                Trace("Imports project: " + System.IO.Path.GetFileName(projectToImport));
                await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
                await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Both sources are searched with the same header text. The column comes from the
                // most recent line that has a cell starting with "500", and the value comes from
                // the first line after it that has a cell equal to "DnT".
                var referenceCell = SharedValueGetter.GetCellToValidate("500", rowToCheck, referenceRows);
                var tableCell = SharedValueGetter.GetCellToValidate("500", rowToCheck, tempTableValues);

                // Numbers are compared with a tolerance. For example, reference "45,2" and table
                // "45.3" parse to 45.2 and 45.3, a gap of about 0.1, which passes; 45.2 against
                // 45.4 fails.
                SharedValidators.ValidateNumberCellValue(referenceCell, tableCell);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckDnT500HzResultValue test ENDED successfully");
        }

        [Test]
        public async Task Check1000HzResultValue()
        {
            Trace("Check1000HzResultValue test STARTET");
            try
            {
                // Cells are split on tabs only, so the comma inside the label "R'tr,s" stays part
                // of the label.
                string projectToImport = TestHelper.TestProjects[2]
                , rowToCheck = "R'tr,s";

                Trace("Imports project: " + System.IO.Path.GetFileName(projectToImport));
                await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
                await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Each source is searched with its own header text, "1.25" in the reference and
                // "1250" in the table. Both are matched as prefixes of a header cell, ignoring
                // case.
                var referenceCell = SharedValueGetter.GetCellToValidate("1.25", rowToCheck, referenceRows);
                var tableCell = SharedValueGetter.GetCellToValidate("1250", rowToCheck, tempTableValues);

                SharedValidators.ValidateNumberCellValue(referenceCell, tableCell);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("Check1000HzResultValue test ENDED successfully");
        }

        [Test]
        public async Task CheckB2RowResultValue()
        {
            Trace("CheckB2RowResultValue test STARTET");
            try
            {
                string projectToImport = TestHelper.TestProjects[2]
                , rowToCheck = "B2";

                Trace("Imports project: " + System.IO.Path.GetFileName(projectToImport));
                await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
                await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // The whole B2 row is compared cell by cell. Only cells that hold a number are
                // checked, and any text cell is passed over.
                var referenceRow = SharedValueGetter.GetRowToValidate("Function", rowToCheck, referenceRows);
                var tableRow = SharedValueGetter.GetRowToValidate("Type", rowToCheck, tempTableValues);

                // With ignoreError left false, the test fails unless the reference cell found for
                // the table row's first cell is exactly equal to it.
                SharedValidators.ValidateRowValues(referenceRow, tableRow);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckB2RowResultValue test ENDED successfully");
        }

        [Test]
        public async Task CheckT2RowResultValue()
        {
            Trace("CheckT2RowResultValue test STARTET");
            try
            {
                string projectToImport = TestHelper.TestProjects[2];

                Trace("Imports project: " + System.IO.Path.GetFileName(projectToImport));
                await api.OpenProjectAsync(projectToImport, _cancellationTokenSource.Token);
                await api.SwitchSubTaskAsync(subTask, _cancellationTokenSource.Token);

                Trace("Copying table data");
                var tableValues = await api.GetTableData(_cancellationTokenSource.Token);

                var refFile = projectToImport;
                var referenceRows = System.IO.File.ReadAllLines(refFile.Replace(".ba", "_BAResult.txt"));
                var tempTableValues = tableValues.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // The reference labels this row "T20 Room" while the table labels it "T2". The two
                // labels differ, so ValidateRowValues is given ignoreError true and only the
                // numeric cells decide the result.
                var referenceRow = SharedValueGetter.GetRowToValidate("Function", "T20 Room", referenceRows);
                var tableRow = SharedValueGetter.GetRowToValidate("Type", "T2", tempTableValues);

                SharedValidators.ValidateRowValues(referenceRow, tableRow, true);
            }
            catch (Exception ex)
            {
                Trace($"Failed: {ex}");
                Assert.Fail(ex.Message);
            }
            Trace("CheckT2RowResultValue test ENDED successfully");
        }
    }
}
