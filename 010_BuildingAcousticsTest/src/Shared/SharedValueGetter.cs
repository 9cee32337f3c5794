using System;

namespace BuildingAcoustics_Test.Shared
{
    public class SharedValueGetter
    {
        /// <summary>
        /// Gets a row from export that should be matching a row from a reference file
        /// </summary>
        /// <param name="header"></param>
        /// <param name="row"></param>
        /// <param name="tableRows"></param>
        /// <returns></returns>
        public static string[] GetRowToValidate(string header, string row, string[] tableRows)
        {
            // The header line sets the column index, and later lines are matched on that column;
            // headers are case-insensitive prefix matches.
            TestBase.Trace("Locating row based on input header: " + header + " row: " + row);
            var headerIndex = -1;
            foreach (var rowValue in tableRows)
            {
                var cells = rowValue.Split('\t');

                if (rowValue.ToLower().Contains(header.ToLower()))
                {
                    for (int checkHeader = 0; checkHeader < cells.Length; checkHeader++)
                    {
                        if (cells[checkHeader].ToLower().StartsWith(header.ToLower()))
                        {
                            headerIndex = checkHeader;
                            break;
                        }
                    }
                }

                // Before any header is found headerIndex is -1, so such lines, and lines too short
                // to hold the header column, are skipped.
                if (headerIndex != -1 && headerIndex < cells.Length && cells.GetValue(headerIndex).ToString().ToLower() == row.ToLower())
                {
                    TestBase.Trace("Successfully found matching row");
                    return cells;
                }
            }
            TestBase.Trace("Did not find a matching row returning null");
            return null;
        }

        /// <summary>
        /// Gets a cell based on the header and row from a export that should be matching a cell from a reference file
        /// </summary>
        /// <param name="header"></param>
        /// <param name="row"></param>
        /// <param name="tableRows"></param>
        /// <returns></returns>
        public static string GetCellToValidate(string header, string row, string[] tableRows)
        {
            TestBase.Trace("Locating cell based on input header: " + header + " row: " + row);
            var headerIndex = -1;
            foreach (var rowValue in tableRows)
            {
                var cells = rowValue.Split('\t');
                // A line counts as a header line when it contains the header text anywhere, so a
                // data cell holding that text also moves the column index.
                if (rowValue.ToLower().Contains(header.ToLower()))
                {
                    for (int checkHeader = 0; checkHeader < cells.Length; checkHeader++)
                    {
                        if (cells[checkHeader].ToLower().StartsWith(header.ToLower()))
                        {
                            headerIndex = checkHeader;
                            break;
                        }
                    }
                }

                if (rowValue.ToLower().Contains(row.ToLower()))
                {
                    if (headerIndex != -1)
                    {
                        for (int i = 0; i < cells.Length; i++)
                        {
                            // The row name must equal a whole cell, though the cell returned is
                            // the one in the header's column of that same line.
                            if (cells[i].ToLower() == row.ToLower())
                            {
                                TestBase.Trace("Successfully found matching cell");
                                return cells[headerIndex];
                            }
                        }
                    }
                }
            }
            TestBase.Trace("Did not find a matching row returning null");
            return null;
        }
    }
}
