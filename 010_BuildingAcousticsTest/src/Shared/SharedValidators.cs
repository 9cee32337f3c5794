/*
 * Compares values taken from exported table rows or cells with their reference counterparts, and
 * fails the current NUnit test through Assert.Fail on the first mismatch. Number checks turn both
 * "," and "." into the current culture's decimal separator before float.Parse, so "12,5" and
 * "12.5" read alike under any culture. Numbers pass when they differ by less than 0.11. Row checks
 * first find the reference cell that starts with the table row's first cell and may require the
 * two to be equal. They then walk the reference cells, pair each numeric one with a table cell at
 * a fixed offset, and pass over any cell that holds letters, spaces or "$", or is empty.
 */
using NUnit.Framework;
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace BuildingAcoustics_Test.Shared
{
    public class SharedValidators
    {
        public static void ValidateRowValues(string[] referenceData, string[] tableValues, bool ignoreError = false)
        {
            TestBase.Trace("Validate row values");
            var firstValue = tableValues[0];
            var refPointer = 0;
            // Scans for the first reference cell that starts with the table row's first cell,
            // stopping at the last cell when none does. For example, table "T2" matches reference
            // "T20 Room".
            while (referenceData.Length > refPointer + 1 && !referenceData[refPointer].StartsWith(firstValue))
                refPointer++;
            var refFirstValue = referenceData[refPointer];
            TestBase.Trace($"Comparering parameters ref para: {refFirstValue} res para: {firstValue} - expected not to be equal {ignoreError}");

            // When ignoreError is true a label mismatch is only traced, which lets rows labelled
            // "T20 Room" and "T2" be compared.
            if (!ignoreError && refFirstValue != firstValue)
                Assert.Fail("referenceparameter " + refFirstValue + " does not match result parameter " + firstValue);
            // The comparison starts at the matched reference cell and runs to the end of the
            // reference row.
            var rowCount = referenceData.Length - refPointer;
            // Any cell containing a letter, space or "$" matches, so labels such as "Pos 01" are
            // passed over and only purely numeric cells are parsed.
            var checkValue = new Regex("[a-zA-Z $]+");
            for (var i = 0; i < rowCount; i++)
            {
                var text = checkValue.Match(referenceData[i + refPointer]);
                if (text.Success || referenceData[i + refPointer] == "")
                {

                }
                else
                {
                    var refFloatValue = float.Parse(referenceData[i + refPointer].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                    // Reference cell refPointer + i is paired with table cell i + 3. With
                    // refPointer 0, reference cell 5 is checked against table cell 8.
                    var resultFloatValue = float.Parse(tableValues[i + 3].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                    // The tolerance is strict at 0.11: 40.0 against 40.1 passes, while 40.0
                    // against 40.2 fails.
                    if (Math.Abs(refFloatValue - resultFloatValue) >= 0.11)
                        Assert.Fail($"Ref value: {refFloatValue} and Export value: {resultFloatValue} does not match (i: {i})");
                }
            }
            TestBase.Trace("Successfully validated row values");
        }

        public static void ValidatePosRowValues(string[] referenceData, string[] tableValues, bool ignoreError = false)
        {
            TestBase.Trace("Validate position (child of group) row values");
            var firstValue = tableValues[0];
            // Unlike ValidateRowValues, numeric pairing starts at fixed positions: reference cell
            // 21 and table cell 4. The label scan below only feeds the name check.
            var refPointer = 21;
            var valiPointer = 4;
            var detecPointer = 0;
            while (referenceData.Length > detecPointer + 1 && !referenceData[detecPointer].StartsWith(firstValue))
                detecPointer++;
            var refFirstValue = referenceData[detecPointer];

            TestBase.Trace($"Comparering parameters ref para: {refFirstValue} res para: {firstValue} - expected not to be equal {ignoreError}");
            if (!ignoreError && refFirstValue != firstValue)
                Assert.Fail("referenceparameter " + refFirstValue + " does not match result parameter " + firstValue);
            // Reference cell 21 + i is paired with table cell 4 + i; for example, i = 2 compares
            // reference cell 23 with table cell 6.
            var rowCount = referenceData.Length - refPointer;
            var checkValue = new Regex("[a-zA-Z $]+");
            for (var i = 0; i < rowCount; i++)
            {
                var text = checkValue.Match(referenceData[i + refPointer]);
                if (text.Success || referenceData[i + refPointer] == "")
                {

                }
                else
                {
                    // The loop stops when the table row runs out of columns, including when i + 4
                    // equals the length.
                    if (i + valiPointer >= tableValues.Length)
                    {
                        break;
                    }

                    var refFloatValue = float.Parse(referenceData[i + refPointer].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                    var resultFloatValue = float.Parse(tableValues[i + valiPointer].Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));

                    // Same 0.11 tolerance as the other number checks.
                    if (Math.Abs(refFloatValue - resultFloatValue) >= 0.11)
                        Assert.Fail($"Ref value: {refFloatValue} and Export value: {resultFloatValue} does not match (i: {i})");
                }
            }
            TestBase.Trace("Successfully validated position (child of group) row values");
        }

        /// <summary>
        /// validates cell value on a number based on a error margin of 0.1 because of different cultures
        /// </summary>
        /// <param name="referenceData"></param>
        /// <param name="tableValue"></param>
        public static void ValidateNumberCellValue(string referenceData, string tableValue)
        {
            TestBase.Trace("Validate number cell value");
            // For example, "0,85" under en-US becomes "0.85" and parses to 0.85; a value holding
            // both separators, such as "1,234.5", turns into two decimal points and float.Parse
            // throws.
            var refFloatValue = float.Parse(referenceData.Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));

            var resultFloatValue = float.Parse(tableValue.Replace(",", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
            var resultToCheck = Math.Abs(refFloatValue - resultFloatValue);
            // Passing needs a gap under 0.11, so a difference of exactly 0.1 passes even allowing
            // for float rounding.
            if (resultToCheck >= 0.11)
                Assert.Fail($"Ref value: {refFloatValue} and Export value: {resultFloatValue} does not match");
            TestBase.Trace("Successfully Validate number cell value");
        }

        /// <summary>
        /// validates cell value on a string
        /// </summary>
        /// <param name="referenceData"></param>
        /// <param name="tableValue"></param>
        public static void ValidateStringCellValue(string referenceData, string tableValue)
        {
            TestBase.Trace("Validate string cell value");
            // String != is ordinal and case-sensitive, so "l1" against "L1" fails.
            if (referenceData != tableValue)
                Assert.Fail("referenceData " + referenceData + " does not match export value " + tableValue);
            TestBase.Trace("Successfully string number cell value");
        }

        /// <summary>
        /// validates a cell that contains a boolean value
        /// </summary>
        /// <param name="referenceData"></param>
        /// <param name="tableValue"></param>
        public static void ValidateBoolCellValue(string referenceData, string tableValue)
        {
            TestBase.Trace("Validate boolean cell value");
            var refBoolValue = false;
            var resultBoolValue = false;
            // Only "Included" or "1" count as true; every other text, including "Excluded", "0",
            // an empty string or null, counts as false.
            if (tableValue == "Included")
                resultBoolValue = true;
            else if (tableValue == "1")
                resultBoolValue = true;

            // In the reference, "Included" or "1" counts as true.
            if (referenceData == "Included")
                refBoolValue = true;
            else if (referenceData == "1")
                refBoolValue = true;

            // Values are compared after mapping, so reference "1" and table "Included" pass, and
            // so do "0" and "Excluded".
            if (refBoolValue != resultBoolValue)
                Assert.Fail($"referenceData {refBoolValue} does not match export value {resultBoolValue}");
            TestBase.Trace("Successfully Validate boolean cell value");
        }
    }
}
