/*
 * Builds the summary section of a Word export by splitting partition results by test type into
 * impact, facade and airborne groups, each of which becomes a bold title paragraph followed by a
 * table. AddSummeryTables filters the groups and orders them. CreateSummaryTableString writes each
 * group as tab-delimited text with a localized header row. CreateTable turns that text into a
 * Table. The collected elements are stored in the texts hashtable under "summaryTable" for later
 * use in the export.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MvvmCross.Localization;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class WordExport
    {
        /// <summary>
        /// Items whose TestType is not Airborne, Impact or Facade appear in no table. The elements
        /// go into one flat list in document order: title, table, break for each group that has
        /// items.
        /// </summary>
        private static void AddSummeryTables(IProject project, Hashtable texts, IMvxTextProvider textProvider, List<PartitionResultItemWrapper> partitionResultItems, WordprocessingDocument filePath)
        {
            List<OpenXmlElement> openXmlElements = new List<OpenXmlElement>();

            // Filtering each type into its own list lets the emptiness check below skip a whole
            // group, title included.
            var filteredPartitionResultItems =
                partitionResultItems.Where(c => c.TestType == SuppTask.Airborne).ToList();
            var filteredPartitionImpactResultItems =
                partitionResultItems.Where(c => c.TestType == SuppTask.Impact).ToList();
            var filteredPartitionNbaResultItems =
                partitionResultItems.Where(c => c.TestType == SuppTask.Facade).ToList();

            // Groups are written in the order impact, facade, airborne, not the order they are
            // filtered in. A group with no items gets neither a title nor a table.
            if (filteredPartitionImpactResultItems.Count != 0)
            {
                // The localized title is looked up by the enum name, for example "Impact".
                var paragraphDescTable = CreateTitle(textProvider.GetText("","", SuppTask.Impact.ToString()));
                openXmlElements.Add(paragraphDescTable);
                var tableImpact = new StringBuilder();
                // The same StringBuilder is not reused across groups, so each table's text holds
                // only that group's header and rows.
                CreateSummaryTableString(textProvider, "\t", filteredPartitionImpactResultItems, tableImpact);
                Table tableImpactParameter = CreateTable(tableImpact.ToString(), true, filePath, false, false);
                openXmlElements.Add(tableImpactParameter);
                openXmlElements.Add(new Break());
            }

            if (filteredPartitionNbaResultItems.Count != 0)
            {
                var paragraphDescTable = CreateTitle(textProvider.GetText("","", SuppTask.Facade.ToString()));
                openXmlElements.Add(paragraphDescTable);
                var tableNba = new StringBuilder();
                CreateSummaryTableString(textProvider, "\t", filteredPartitionNbaResultItems, tableNba);
                Table tableNbaParameter = CreateTable(tableNba.ToString(), true, filePath, false, false);
                openXmlElements.Add(tableNbaParameter);
                openXmlElements.Add(new Break());
            }

            if (filteredPartitionResultItems.Count != 0)
            {
                var tableAir = new StringBuilder();
                var paragraphDescTable = CreateTitle(textProvider.GetText("","", SuppTask.Airborne.ToString()));
                openXmlElements.Add(paragraphDescTable);
                CreateSummaryTableString(textProvider, "\t", filteredPartitionResultItems, tableAir);
                Table tableAirParameter = CreateTable(tableAir.ToString(), true, filePath, false, false);
                openXmlElements.Add(tableAirParameter);
                openXmlElements.Add(new Break());
            }

            // Hashtable.Add throws ArgumentException if "summaryTable" already exists, so this
            // method can run only once per texts instance. When every group is empty, an empty
            // list is still stored.
            texts.Add("summaryTable", openXmlElements);
        }
        
        /// <summary>
        /// Writes a leading blank line, then a header row of eight localized captions, then one row
        /// per result in the same column order. For example, two results give four lines: blank,
        /// header, row, row. Values are concatenated with the delimiter, so a null property yields
        /// an empty field rather than an exception.
        /// </summary>
        private static void CreateSummaryTableString(IMvxTextProvider textProvider, string delimiter,
            IEnumerable<PartitionResultItemWrapper> Results, StringBuilder tableBuilder)
        {
            tableBuilder.AppendLine();
            tableBuilder.Append(textProvider.GetText("","", "SourceRoom") + delimiter);
            tableBuilder.Append(textProvider.GetText("","", "ReceivingRoom") + delimiter);
            tableBuilder.Append(textProvider.GetText("","", "TargetParameter") + delimiter);
            tableBuilder.Append(textProvider.GetText("","", "TargetLevel") + delimiter);
            tableBuilder.Append(textProvider.GetText("","", "MeasuredLevel") + delimiter);
            tableBuilder.Append(textProvider.GetText("","", "Difference") + delimiter);
            tableBuilder.Append(textProvider.GetText("", "", "Uncertainty") + delimiter);
            // The last column has no trailing delimiter, so every row has eight fields separated
            // by seven delimiters.
            tableBuilder.Append(textProvider.GetText("","", "PassFail"));

            tableBuilder.AppendLine();
            foreach (var partitionResult in Results)
            {
                tableBuilder.Append(partitionResult.SourceRoom + delimiter);
                tableBuilder.Append(partitionResult.ReceivingRoom + delimiter);
                tableBuilder.Append(partitionResult.TargetParameter + delimiter);
                tableBuilder.Append(partitionResult.TargetLevel + delimiter);
                tableBuilder.Append(partitionResult.MeasuredLevel + delimiter);
                tableBuilder.Append(partitionResult.Difference + delimiter);
                tableBuilder.Append(partitionResult.Uncertainty + delimiter);
                // An empty PassFailPath is written as a single space. A null value fails this
                // equality check and appends nothing.
                tableBuilder.Append(partitionResult.PassFailPath == "" ? " " : partitionResult.PassFailPath);
                tableBuilder.AppendLine();
            }
        }

        /// <summary>
        /// Returns a left-justified paragraph with one bold run. FontSize is in half-points in
        /// WordprocessingML, so "22" renders as 11 pt.
        /// </summary>
        private static DocumentFormat.OpenXml.Wordprocessing.Paragraph CreateTitle(string content)
        {
             return new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                    new ParagraphProperties(
                        new Justification() { Val = JustificationValues.Left }),
                    new Run(
                        new RunProperties(new FontSize() { Val = "22" }) {
                            Bold = new Bold() { Val = true }
                        },
                        new DocumentFormat.OpenXml.Wordprocessing.Text(content))
                );
        }
    }
}
