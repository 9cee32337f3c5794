/*
 * Fills an existing Word template in place with report content. It works from a list of (header,
 * image path, tab-separated table text) triples, a project and a text provider. PopulateTexts
 * first builds a key-to-value map of strings and Open XML tables. ReplaceImages then swaps
 * template pictures for the given image files. Comments whose text names a key are then resolved:
 * the commented text is overwritten with the mapped value, or a table is inserted, and the
 * comments and their markers are removed. Empty body elements are dropped, and the image files are
 * deleted once the document is closed.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2019.Drawing.SVG;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Comment = DocumentFormat.OpenXml.Wordprocessing.Comment;
using Picture = DocumentFormat.OpenXml.Drawing.Pictures.Picture;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace DORRIBEX.Shared.WPF.Models;

/// <summary>
/// The public entry point is CreateReport; every other method is a private helper that it drives.
/// </summary>
public class WordExport
{
    /// <summary>
    /// Maps a table's column count to a run font size in half-points, as Open XML FontSize expects.
    /// For example, 12 columns give 17, which is 8.5 pt, and 20 columns give 11. Only counts 0 to
    /// 20 have entries, so callers cap the column count at 20.
    /// </summary>
    private static readonly Dictionary<int, int> ColumnToSize = new()
    {
        { 0, 20 },
        { 1, 20 },
        { 2, 20 },
        { 3, 20 },
        { 4, 20 },
        { 5, 20 },
        { 6, 20 },
        { 7, 20 },
        { 8, 20 },
        { 9, 20 },
        { 10, 19 },
        { 11, 18 },
        { 12, 17 },
        { 13, 16 },
        { 14, 15 },
        { 15, 14 },
        { 16, 13 },
        { 17, 12 },
        { 18, 12 },
        { 19, 11 },
        { 20, 11 }
    };
    


    /// <summary>
    /// Each tuple holds (header text, image file path, table text). The file at filePath is opened
    /// writable and edited in place. After it is closed, the image files listed in the tuples are
    /// deleted, so they must not be needed afterwards.
    /// </summary>
    public static void CreateReport(List<(string, string, string)> ReportElements, string filePath, IProject project, IMvxTextProvider textProvider)
    {
        // Keys are strings such as "header1", "table1", "projectName", "instruments" and
        // "instrument". Values are either strings or Table elements, which is why the lookups
        // below test the value's type.
        Hashtable texts = new Hashtable();

        // Built before the package is opened, so the table text is parsed and the project service
        // is queried without holding the file open.
        PopulateTexts(texts, ReportElements, project, textProvider);

        using (WordprocessingDocument doc = WordprocessingDocument.Open(filePath, true))
        {
            // The indexer is only used after ContainsKey succeeds, so a missing key gives an empty
            // title and the package properties are left untouched.
            string? title = (texts.ContainsKey("projectName")) ? texts["projectName"]!.ToString() : string.Empty;

            if (doc.PackageProperties != null && !string.IsNullOrEmpty(title))
            {
                // Titles may hold the two-character sequence backslash-n as a line marker; in the
                // one-line Title property it becomes ". ".
                doc.PackageProperties.Title = title.Replace("\\n", ". ");
                // Cleared together with setting the title, so the saved file carries no
                // last-editor name.
                doc.PackageProperties.LastModifiedBy = string.Empty;
            }

            // Images are replaced before comment processing, and this pass also deletes drawings
            // whose file is missing. It must run while the report image files still exist, since
            // they are deleted only after the using block.
            ReplaceImages(doc, ReportElements);

            // Without a comments part there are no placeholders to resolve, and the whole
            // substitution and cleanup block below is skipped, including empty-paragraph removal.
            WordprocessingCommentsPart? commentsPart = doc.MainDocumentPart.WordprocessingCommentsPart;
            if (commentsPart != null && commentsPart.Comments != null)
            {
                // Get all comments
                var comments = commentsPart.Comments.Elements<Comment>().ToList();
                // Deferred query over the materialised comments list, not over the part. It still
                // yields every original id after the comments are removed from the part, and steps
                // 2 to 4 rely on that.
                var commentIds = comments.Select(r => r.Id.Value);

                // --- 1. Handle comments first before deleting them ---
                foreach (Comment? comment in comments)
                {
                    // The author is blanked even though the comment is deleted below, so its name
                    // is cleared before removal.
                    comment.Author = string.Empty;

                    // The body is searched again for each comment, so markers moved or removed
                    // while handling earlier comments are seen as they now are.
                    var rangeStarts = doc.MainDocumentPart.Document.Descendants<CommentRangeStart>();
                    var rangeStart = rangeStarts.FirstOrDefault(c => c.Id.Value == comment.Id.Value);

                    var rangeEnds = doc.MainDocumentPart.Document.Descendants<CommentRangeEnd>();
                    var rangeEnd = rangeEnds.FirstOrDefault(c => c.Id.Value == comment.Id.Value);

                    // Check if both range start and end comment are present
                    if (rangeStart != null && rangeEnd != null)
                    {
                        // Handle the paragraph holding the range start
                        bool showComment = true;
                        // Only a range start that sits directly in a paragraph is handled. A start
                        // inside other containers leaves its text unchanged, though the comment is
                        // still deleted.
                        Paragraph? paragraph = rangeStart.Parent as Paragraph;
                        if (paragraph != null)
                        {
                            bool found = false;
                            bool isFirst = true;
                            // Walks the paragraph's children in order. Runs before the range start
                            // are untouched, the first run with text after it gets the value, and
                            // later runs are blanked until the range end or the paragraph's end.
                            foreach (OpenXmlElement element in paragraph.ChildElements)
                            {
                                // Find comment range start
                                if (element == rangeStart)
                                    found = true;

                                // Range end is in the same paragraph, stop checking
                                if (element == rangeEnd)
                                {
                                    // A range that starts and ends in one paragraph needs no
                                    // second pass, so the end paragraph is not rewritten.
                                    showComment = false;
                                    break;
                                }

                                // Only Run children are rewritten. Hyperlinks, fields and other
                                // wrappers inside the range keep their text.
                                if (found && element is Run run)
                                {
                                    // The value goes into the first Text of the first run that has
                                    // text, and isFirst is only cleared there. Runs with no Text,
                                    // such as tabs or breaks, therefore don't consume the slot.
                                    if (isFirst)
                                    {
                                        if (run.Elements<Text>().Any())
                                        {
                                            Text text = run.Elements<Text>().First();
                                            // The key is everything after the marker "[BK ID Text:
                                            // " in the comment's text. For example, "[BK ID Text:
                                            // header2(Value)]" gives "header2(Value)]", which the
                                            // branches below reduce to "header2".
                                            string key = comment.InnerText.Substring(comment.InnerText.IndexOf("[BK ID Text: ") + "[BK ID Text: ".Length);
                                            // A "(Value)]" suffix means the commented text is
                                            // replaced by the mapped value. A "(Name)]" suffix
                                            // means it is replaced by the key itself. Any other
                                            // suffix leaves this run unchanged, but later runs in
                                            // the range are still blanked.
                                            if (key.Contains("(Value)]"))
                                            {
                                                key = key.Replace("(Value)]", "");
                                                // A Table value turns the placeholder into a table.
                                                // Tables are cloned so the same map entry can be
                                                // inserted at several placeholders; a single element
                                                // cannot have two parents.
                                                if (texts.Contains(key) && texts[key] is Table table) // Table
                                                {
                                                    text.Text = "";
                                                    // A copy of the table is inserted after the paragraph
                                                    // holding the placeholder, and the placeholder text is
                                                    // blanked so only the table remains.
                                                    paragraph.InsertAfterSelf(table.CloneNode(true));
                                                }
                                                else
                                                {
                                                    // An unknown key keeps the template text prefixed
                                                    // with "!" so unresolved placeholders stay visible
                                                    // in the output.
                                                    string output = (texts.Contains(key)) ? texts[key]!.ToString() : "!" + text.Text;
                                                    // Only text before the first backslash-n goes here;
                                                    // the rest is written into the range-end paragraph
                                                    // below. For example, "Line A\nLine B" puts "Line A"
                                                    // here and "Line B" in the end paragraph.
                                                    if (output.Contains("\\n"))
                                                        text.Text = output.Substring(0, output.IndexOf("\\n"));
                                                    else
                                                        text.Text = output;
                                                    // An empty value removes the whole paragraph,
                                                    // including the range start, from the body. The
                                                    // comment is still deleted afterwards, and any
                                                    // markers left elsewhere are removed in step 4.
                                                    if (text.Text == string.Empty)
                                                    {    
                                                        paragraph.Remove();
                                                    }
                                                }
                                            }
                                            else if (key.Contains("(Name)]"))
                                            {
                                                key = key.Replace("(Name)]", "");
                                                // Writes the key name, not its value, when the key
                                                // is known; otherwise the "!"-prefixed template
                                                // text.
                                                text.Text = (texts.Contains(key)) ? key : "!" + text.Text;
                                            }
                                            // Only cleared after a text-bearing run was rewritten,
                                            // matching the first-paragraph rule above.
                                            isFirst = false;
                                        }
                                    }
                                    else
                                    {
                                        // Every later run in the range loses its first Text so
                                        // only the substituted value remains visible. Any further
                                        // Text elements in the same run are kept.
                                        if (run.Elements<Text>().Any())
                                        {
                                            Text text = run.Elements<Text>().First();
                                            text.Text = string.Empty;
                                        }
                                    }
                                }
                            }
                        }

                        // Range end is in another paragraph
                        if (showComment)
                        {
                            // Handles a range spanning paragraphs. Runs in the end paragraph from
                            // its start up to the range end take the continuation of a multi-line
                            // value or are blanked. Paragraphs between the start and end
                            // paragraphs are not visited.
                            Paragraph? paragraph2 = rangeEnd.Parent as Paragraph;
                            if (paragraph2 != null)
                            {
                                bool isFirst = true;
                                // This paragraph has no found flag: overwriting starts at its
                                // first child, because the range began in an earlier paragraph.
                                foreach (var element in paragraph2.ChildElements)
                                {
                                    if (element == rangeEnd)
                                    {
                                        // Range end has been encountered, stop overwriting
                                        break;
                                    }

                                    if (element is Run run)
                                    {
                                        if (isFirst)
                                        {
                                            if (run.Elements<Text>().Any())
                                            {
                                                Text text = run.Elements<Text>().First();
                                                // Same key extraction as in the start paragraph, so
                                                // both halves of a value agree on which entry they
                                                // use.
                                                string key = comment.InnerText.Substring(comment.InnerText.IndexOf("[BK ID Text: ") + "[BK ID Text: ".Length);
                                                if (key.Contains("(Value)]"))
                                                {
                                                    key = key.Replace("(Value)]", "");

                                                    // Recomputed rather than shared with the first pass.
                                                    // With an unknown key the "!"-prefixed text of this
                                                    // run is used, and it holds no line marker, so this
                                                    // run is blanked.
                                                    string output = (texts.Contains(key)) ? texts[key]!.ToString() : "!" + text.Text;
                                                    // Skips the two marker characters. For "Line A\nLine
                                                    // B" this run receives "Line B"; a single-line value
                                                    // leaves it empty.
                                                    if (output.Contains("\\n"))
                                                        text.Text = output.Substring(output.IndexOf("\\n") + 2);
                                                    else
                                                        text.Text = "";
                                                }
                                                else
                                                {
                                                    // For "(Name)]" and other suffixes, all text in the
                                                    // end paragraph up to the range end is cleared.
                                                    text.Text = "";
                                                }
                                                // Later runs up to the range end are blanked in the
                                                // else branch below.
                                                isFirst = false;
                                            }
                                        }
                                        else
                                        {
                                            if (run.Elements<Text>().Any())
                                            {
                                                Text text = run.Elements<Text>().First();
                                                text.Text = string.Empty;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // --- 2. Delete the comment from the comments part ---
                    commentsPart.Comments.RemoveChild(comment);
                }

                // --- 3. Save the comments part after iterating ---
                commentsPart.Comments.Save();

                // --- 4. Remove all comment markers of the removed comments from the document body ---
                var commentRangeStarts = doc.MainDocumentPart.Document.Descendants<CommentRangeStart>()
                    .Where(c => commentIds.Contains(c.Id.Value))
                    .ToList();
                // The marker lists are materialised first, so removing elements doesn't change a
                // query that is still being enumerated. Only markers whose ids belonged to the
                // deleted comments are removed.
                foreach (var start in commentRangeStarts)
                {
                    start.Parent.RemoveChild(start);
                }

                var commentRangeEnds = doc.MainDocumentPart.Document.Descendants<CommentRangeEnd>()
                    .Where(c => commentIds.Contains(c.Id.Value))
                    .ToList();
                foreach (var end in commentRangeEnds)
                {
                    end.Parent.RemoveChild(end);
                }

                // The CommentReference element is a child of a Run element
                var commentReferences = doc.MainDocumentPart.Document.Descendants<CommentReference>()
                    .Where(c => commentIds.Contains(c.Id.Value))
                    .ToList();
                foreach (var reference in commentReferences)
                {
                    reference.Parent.RemoveChild(reference);
                }

                // remove empty paragraphs 
                var childElements = doc.MainDocumentPart.Document.Body.ChildElements.ToList();
                // The snapshot list lets children be removed while iterating. Only direct body
                // children are checked; empty paragraphs nested in tables are kept unless the
                // whole table is empty.
                foreach (OpenXmlElement childElement in childElements)
                {
                    // Body children with no text are removed unless they hold a drawing or are the
                    // section properties, so pictures and page layout survive. Tables and
                    // paragraphs emptied by the substitution above are removed too.
                    if (childElement.InnerText == "" && !childElement.OuterXml.Contains("w:drawing") && childElement is not SectionProperties)
                        childElement.Remove();
                }

                // Writes the rewritten body back to its part. The images and comments part were
                // saved separately earlier.
                doc.MainDocumentPart.Document.Save();
            }
        }


        // Runs after the using block has disposed the package. Any failure to delete a file is
        // caught and ignored, so report creation still completes.
        try
        {
            foreach (var item in ReportElements)
            {
                // Item2 is the image path. Empty paths and files already gone are skipped by the
                // Exists check.
                if(File.Exists(item.Item2))
                    File.Delete(item.Item2);
            }
        }
        catch
        {

        }
    }

    /// <summary>
    /// Fills the map that CreateReport resolves comment keys against. Keys are numbered from 1 in
    /// list order, so the template's "header1" matches the first tuple.
    /// </summary>
    private static void PopulateTexts(Hashtable texts, List<(string, string, string)> ReportElements, IProject project, IMvxTextProvider textProvider)
    {
        for (int i = 0; i < ReportElements.Count(); i++)
        {
            // Hashtable.Add throws on a duplicate key, so this method expects an empty map.
            texts.Add($"header{i + 1}", ReportElements[i].Item1);
            // A null table text adds no "tableN" key, so such placeholders render with the "!"
            // prefix. An empty string adds an empty value, which removes the placeholder
            // paragraph.
            if (ReportElements[i].Item3 != null)
            {
                if (ReportElements[i].Item3 == string.Empty)
                    texts.Add($"table{i + 1}", "");
                else
                {
                    // A header equal to the localized tone assessment title marks the tone table,
                    // which gets the special column and merge rules in PrepareTable and
                    // CreateTable.
                    Table table = CreateTable(ReportElements[i].Item3, ReportElements[i].Item1 == textProvider.GetText("MenuTone", "", "ToneAssessmentResult"));
                    texts.Add($"table{i + 1}", table);
                }
            }
        }

        // project name
        texts.Add("projectName", project.Name ?? string.Empty);

        // data from project service
        IProjectService projectService;
        // The measurement list comes from the shared project service, not from the report
        // elements.
        Mvx.IoCProvider.TryResolve<IProjectService>(out projectService);
        // Stored as a Table, so an "instruments(Value)" placeholder receives a cloned instrument
        // table.
        Table instrumentTable = CreateInstrumentTable(projectService.SelectedMeasurements, textProvider);
        texts.Add("instruments", instrumentTable);

        // translations
        texts.Add("instrument", (textProvider.GetText("MainMenuPeriodicInstrumentList", string.Empty, "Instrument") ?? string.Empty));
    }

    /// <summary>
    /// Builds a bordered Word table from tab-separated text. Rows and columns come from
    /// PrepareTable, and each cell is right-aligned with a font size chosen by the row's column
    /// count.
    /// </summary>
    private static Table CreateTable(string tableString, bool isToneTable)
    {
        Table table = new Table();
        // Border sizes are in eighths of a point: 5 for the outer frame and 1 for the inner grid
        // lines.
        table.AppendChild<TableProperties>(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 5 },
                new BottomBorder { Val = BorderValues.Single, Size = 5 },
                new LeftBorder { Val = BorderValues.Single, Size = 5 },
                new RightBorder { Val = BorderValues.Single, Size = 5 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 1 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 1 })
        ));

        // Rows may differ in length, since PrepareTable keeps ragged rows, so each row is sized on
        // its own below.
        var rows = PrepareTable(tableString, isToneTable);
        foreach (var row in rows)
        {
            TableRow tableRow = new TableRow();
            // Capping at 20 keeps the ColumnToSize lookup within its keys; extra cells are
            // dropped.
            var columns = row.Take(Math.Min(20, row.Count)).ToList();

            // set column with 2 or less columns longer
            bool addTableColumnSpanAndHideColumn = false;
            // Applies only to tone tables with more than two rows, and only to rows whose first
            // cell equals the last row's first cell. Such a row whose remaining cells are all
            // empty is merged into one wide cell.
            if (row[0] == rows.LastOrDefault()?[0] && isToneTable && rows.Count() > 2) // only used on tone page table and only for rows that does not include 3rd default column
            {
                // Count empty content
                int count = 0;
                // Starts at 1 because the first cell holds the row label. For example, ["Total",
                // "", ""] gives count 2, which equals 3 - 1, so the row is merged.
                for(int j = 1; j < columns.Count; j++)
                {
                    if (columns[j] == string.Empty)
                    {
                        count++;
                    }
                }

                if(columns.Count() - 1 == count)
                {
                    addTableColumnSpanAndHideColumn = true;
                }
            }
            foreach (string item in columns)
            {
                // Only the displayed text is trimmed. The merge check above compares the untrimmed
                // cells.
                string text = item.Trim();

                // Fixed width of 3200 twentieths of a point per cell, with near-zero margins,
                // regardless of the column count.
                TableCell cell = new TableCell(
                            new TableCellProperties(
                                new TableCellWidth() { Type = TableWidthUnitValues.Dxa, Width = "3200" },
                                new TableCellVerticalAlignment() { Val = TableVerticalAlignmentValues.Center },
                                new TableCellMargin(
                                    new BottomMargin() { Width = "2" },
                                    new TopMargin() { Width = "2" },
                                    new LeftMargin() { Width = "2" },
                                    new RightMargin() { Width = "2" }
                                )));

                if (addTableColumnSpanAndHideColumn)
                {
                    // The cell whose text equals the first cell restarts the merge and all others
                    // continue it, so Word shows the row as one cell spanning all columns.
                    cell.GetFirstChild<TableCellProperties>().Append(new HorizontalMerge() { Val = (item == columns[0]) ? MergedCellValues.Restart : MergedCellValues.Continue });
                }

                // A cell starting with "#" is a colour cell: characters 3 to 8 become the shading
                // fill and the text is cleared. For example, "#FFAABBCC" is shaded AABBCC and
                // shows no text.
                if (!string.IsNullOrEmpty(text) && text.StartsWith("#", StringComparison.InvariantCultureIgnoreCase))
                {
                    cell.GetFirstChild<TableCellProperties>().AddChild(new Shading() { Color = "auto", Fill = text.Substring(3, 6), Val = ShadingPatternValues.Clear }, true);
                    text = "";
                }

                // The font size comes from the capped column count. For example, a 15-column row
                // uses 14 half-points.
                cell.Append(new OpenXmlElement[]
                {
                    new Paragraph(
                        new ParagraphProperties(
                            new Justification { Val = JustificationValues.Right }
                        ),
                        new Run(
                            new RunProperties(
                                new FontSize { Val = ColumnToSize[columns.Count] + "" }
                            ),
                            new  Text(text)
                        )
                    )
                }
            );
                // insert cell into row
                tableRow.Append(cell);
            }
            // insert row into table
            table.Append(tableRow);
        }
        return table;
    }

    /// <summary>
    /// Builds a table with one column per distinct instrument and one row per setup field. Each row
    /// is a localized title followed by one value per instrument.
    /// </summary>
    private static Table CreateInstrumentTable(System.Collections.ObjectModel.ObservableCollection<Measurement> measurements, IMvxTextProvider textProvider)
    {
        // Measurements sharing a serial number collapse to their first entry, so each physical
        // instrument appears once, in first-seen order.
        var measurementChains = measurements.GroupBy(p => p.SerialNumber).Select(g => g.First()).ToList();

        Table table = new Table();
        // Unlike CreateTable, inner and outer borders are both 5 eighths of a point.
        table.AppendChild<TableProperties>(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 5 },
                new BottomBorder { Val = BorderValues.Single, Size = 5 },
                new LeftBorder { Val = BorderValues.Single, Size = 5 },
                new RightBorder { Val = BorderValues.Single, Size = 5 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 5 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 5 })
        ));

        // The module rows read attributes of the Configuration/Frame/Module element. A missing
        // element or attribute shows as an empty cell.
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationFrameModuleType"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Frame/Module", "Type")).ToList()));
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationFrameModuleSerialNumber"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Frame/Module", "SerialNumber")).ToList()));
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationFrameModuleSoftwareType"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Frame/Module", "SoftwareType")).ToList()));
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationFrameModuleSoftwareVersion"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Frame/Module", "SoftwareVersion")).ToList()));
        // The transducer rows read element text rather than attributes, so no attribute name is
        // passed.
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationSignalTransducerType"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Signal/TransducerType")).ToList()));
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationSignalTransducerSerialNumber"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Signal/TransducerSerialNumber")).ToList()));

        // Both Noise and Vibration are here
        if (!measurementChains.All(c => c.IsVibration)) // one or both chains are Noise => include
        {
            // Sound field and windscreen rows appear only when at least one instrument is not a
            // vibration chain. With no instruments, All is true and the rows are left out.
            table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationSignalSoundField"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Signal/SoundField")).ToList()));
            table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationSignalWindscreen"), measurementChains.Select(o => MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Signal/Windscreen")).ToList()));
        }

        // One flag per instrument, aligned by index with measurementChains, saying whether its
        // calibration date parses with current-culture rules.
        var existDateKAL = measurementChains.Select(o => DateTime.TryParse(MeasurementchainSetupParameter(o.Measurementchain, "Configuration/Signal/CalibrationDateTime"), out _)).ToList();

        List<string> hej = new List<string>();
        // Year 1970 is shown as blank. Other dates use the current culture's short date pattern,
        // and unparsable or missing dates give an empty cell.
        for (int i = 0; i < measurementChains.Count; i++)
        {
            if (existDateKAL[i] == true)
            {
                string something = DateTime.Parse(MeasurementchainSetupParameter(measurementChains[i].Measurementchain, "Configuration/Signal/CalibrationDateTime")).Year == 1970 ? "" : DateTime.Parse(MeasurementchainSetupParameter(measurementChains[i].Measurementchain, "Configuration/Signal/CalibrationDateTime")).ToString("d");
                hej.Add(something);
            }
            else            
            {
                hej.Add("");
            }
        }

        // Appended last, so the calibration date is always the bottom row.
        table.Append(CreateInstrumentRow(textProvider.GetText("MainMenuInstrumentInformation", string.Empty, "ConfigurationSignalCalibrationDateTime"), hej));

        return table;
    }

    /// <summary>
    /// Creates one table row: a title cell followed by one cell per item. The font size comes from
    /// the total cell count; for example, 3 instruments give 4 columns and 20 half-points.
    /// </summary>
    private static TableRow CreateInstrumentRow(string title, IEnumerable<string> items)
    {
        TableRow tableRow = new TableRow();

        // Every cell in this row is 2400 twentieths of a point wide with zero margins.
        TableCell cell = new TableCell(
                    new TableCellProperties(
                        new TableCellWidth() { Type = TableWidthUnitValues.Dxa, Width = "2400" },
                        new TableCellVerticalAlignment() { Val = TableVerticalAlignmentValues.Center },
                        new TableCellMargin(
                            new BottomMargin() { Width = "0" },
                            new TopMargin() { Width = "0" },
                            new LeftMargin() { Width = "0" },
                            new RightMargin() { Width = "0" }
                        )));

        // Title text is right-aligned like the value cells.
        cell.Append(new OpenXmlElement[]
        {
            new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Right }
                ),
                new Run(
                    new RunProperties(
                        new FontSize { Val = ColumnToSize[items.Count() + 1] + "" }
                    ),
                    new  Text(title)
                )
            )
        }
        );
        // insert cell into row
        tableRow.Append(cell);


        // measurementchains -> need title and values
        foreach (var item in items)
        {
            // The cell variable is reused for each value cell; each new cell is appended before it
            // is replaced.
            cell = new TableCell(
                        new TableCellProperties(
                            new TableCellWidth() { Type = TableWidthUnitValues.Dxa, Width = "2400" },
                            new TableCellVerticalAlignment() { Val = TableVerticalAlignmentValues.Center },
                            new TableCellMargin(
                                new BottomMargin() { Width = "0" },
                                new TopMargin() { Width = "0" },
                                new LeftMargin() { Width = "0" },
                                new RightMargin() { Width = "0" }
                            )));
            cell.Append(new OpenXmlElement[]
            {
                new Paragraph(
                    new ParagraphProperties(
                        new Justification { Val = JustificationValues.Right }
                    ),
                    new Run(
                        new RunProperties(
                            new FontSize { Val = ColumnToSize[items.Count() + 1] + "" }
                        ),
                        new  Text(item)
                    )
                )
            }
        );
            // insert cell into row
            tableRow.Append(cell);
        }

        return tableRow;
    }

    /// <summary>
    /// Turns tab-separated text into a list of rows of cells. Columns that are empty in every row
    /// after the first are then removed from all rows, so the header row alone does not keep a
    /// column.
    /// </summary>
    private static List<List<string>> PrepareTable(string tableString, bool isToneTable)
    {
        List<List<string>> table = new();

        // Tab-plus-CRLF line ends become plain newlines before splitting. Blank and
        // whitespace-only lines are dropped, so rows are never empty.
        foreach (var row in tableString.Replace("\t\r\n", "\n").Split('\n').Where(s => !string.IsNullOrWhiteSpace(s)).ToList())
        {
            var sub_row = new List<string>();
            if (isToneTable)
            {
                // Tone tables mark in-cell line breaks with "NEWLINE"; they are flattened to ". "
                // because each cell is written as a single run.
                string new_row = row.Replace("NEWLINE", ". ");
                sub_row = new_row.Split('\t').ToList();
            }
            else sub_row = row.Split('\t').ToList();
            table.Add(sub_row);
        }

        // Remove empty columns
        if (table.Count > 0)
        {
            // A single-cell first row is a title. The column width then comes from the second row,
            // and the title row itself is not touched by the removal below.
            if (table[0].Count == 1 && table.Count > 1) // First row is a single title cell
            {
                // One flag per column, set to true as soon as any data row has text in that
                // column. Columns beyond this width are never removed.
                List<bool> columnsToAnalyze = new List<bool>(table[1].Count);

                columnsToAnalyze.AddRange(Enumerable.Repeat(false, table[1].Count));

                // Starts at row 1, so header text never keeps a column alive.
                for (int i = 1; i < table.Count; i++)
                {
                    for (int j = 0; j < table[i].Count; j++)
                    {
                        if (!string.IsNullOrEmpty(table[i][j]) && columnsToAnalyze.Count > j)
                        {
                            columnsToAnalyze[j] = true;
                        }
                    }
                }

                // Walks columns from right to left so RemoveAt doesn't shift the indexes still to
                // be visited. Shorter rows skip indexes they don't have.
                foreach (var row in table)
                {
                    // For example, rows "A\tB\tC", "1\t\t3" and "4\t\t6" flag column 1 as empty,
                    // and every row loses its middle cell, giving "A\tC".
                    for (int j = columnsToAnalyze.Count - 1; j >= 0; j--)
                    {
                        if (j < row.Count && !columnsToAnalyze[j])
                        {
                            row.RemoveAt(j);
                        }
                    }
                }
            }

            else
            {
                // Without a title row, the first row sets the column width and is itself pruned
                // along with the data rows.
                List<bool> columnsToAnalyze = new List<bool>(table[0].Count);

                columnsToAnalyze.AddRange(Enumerable.Repeat(false, table[0].Count));

                // Starts at row 1, so a header-only column is still removed.
                for (int i = 1; i < table.Count; i++)
                {
                    for (int j = 0; j < table[i].Count; j++)
                    {
                        if (!string.IsNullOrEmpty(table[i][j]) && columnsToAnalyze.Count > j)
                        {
                            columnsToAnalyze[j] = true;
                        }
                    }
                }

                foreach (var row in table)
                {
                    for (int j = columnsToAnalyze.Count - 1; j >= 0; j--)
                    {
                        if (j < row.Count && !columnsToAnalyze[j])
                        {
                            // Tone tables with fewer than three rows keep all their columns. The
                            // break ends the loop for the row at its first empty column, so no
                            // cell is removed.
                            if (isToneTable && table.Count < 3) // more columns are allowed for tone with rows < 3 so do not remove
                                break;

                            row.RemoveAt(j);
                        }
                    }
                }
            }
        }

        return table;
    }

    /// <summary>
    /// Reads a setup value from an XML node by a path relative to it, and never returns null.
    /// </summary>
    private static string MeasurementchainSetupParameter(XNode doc, string path, string attribute = "")
    {
        // Path is an XPath expression; only the first matching element is used.
        var element = doc.XPathSelectElement(path);
        if (element == null)
            return "";

        // Value is the concatenated text of the element and its descendants.
        var setup_value = element.Value;

        // When an attribute is named, its value replaces the element text entirely. A missing or
        // empty attribute gives "", never the element text.
        if (!string.IsNullOrEmpty(attribute))
        {
            setup_value = element.Attribute(attribute)?.Value;
            if (string.IsNullOrEmpty(setup_value))
                return "";
        }

        return setup_value;
    }

    /// <summary>
    /// Links template drawings to report image files through the marker "[BK ID Display: ImageN]"
    /// in the drawing XML, where N counts report elements from 1. The matching file's bytes replace
    /// the image part. When the file is missing, the drawing and its part are removed instead.
    /// </summary>
    private static void ReplaceImages(WordprocessingDocument doc, List<(string, string, string)> ReportElements)
    {
        // Collected during the loop and deleted afterwards, so the part list and drawing queries
        // being enumerated don't change.
        var imgParts = new List<DocumentFormat.OpenXml.Packaging.ImagePart>(); // ImageParts to remove
        // Snapshot of the image parts so parts can be deleted later without disturbing this loop.
        var imageParts = doc.MainDocumentPart.ImageParts.ToList();
        // Snapshot of every drawing in the main body.
        var drawings = new List<Drawing>(doc.MainDocumentPart.RootElement.Descendants<Drawing>());
        var draw = new List<Drawing>();
        foreach (var image in imageParts)
        {
            IEnumerable<Drawing> drawing = new List<Drawing>();
            // Chooses how drawings are matched to this part. If any path names a .png, bitmap
            // picture blips are compared. Otherwise, if any path names an .svg or all paths are
            // empty, SVG blips are compared. If neither holds, nothing matches and the part is
            // skipped.
            if (ReportElements.Any(c => c.Item2.Contains(".png")))

            drawing = drawings?.Where(d => d.Descendants<Picture>().Any(p =>
            {
                // The blip's embed id is a relationship id, compared with the id under which the
                // part's first parent holds this image.
                var attribID = (string)p.BlipFill.Blip.Embed;
                return attribID == image.GetParentParts()?.First().GetIdOfPart(image);
            }));

            else if (ReportElements.Any(c => c.Item2.Contains(".svg")) || ReportElements.All(x => x.Item2 == ""))
                drawing = drawings?.Where(d => d.Descendants<SVGBlip>().Any(p =>
                {
                    // Same comparison for SVG blips, which carry their own embed reference.
                    var attribID = p.Embed.Value;
                    return attribID == image.GetParentParts()?.First().GetIdOfPart(image);
                }));

            // Image parts that no drawing references are left as they are.
            if (drawing == null || drawing.Count() == 0)
            {
                continue;
            }
            // Checks every report element's marker against the first drawing that uses this part,
            // so an index links a drawing to ReportElements[i].
            for (int i = 0; i < ReportElements.Count(); i++)
            {
                var something = drawing.First();
                // The marker is searched in the drawing's inner XML, so it may sit in the alt text
                // or any other attribute of the drawing.
                if (something.InnerXml.Contains($"[BK ID Display: Image{i + 1}]"))
                {
                    var path = ReportElements[i].Item2;
                    // An existing file replaces the part's data. The drawing keeps its size and
                    // position, so the new image is scaled into the template's frame.
                    if (File.Exists(path))
                    {
                        using var stream = File.Open(path, FileMode.Open, FileAccess.Read);
                        // The stream is disposed when this block ends, so the file is closed
                        // before CreateReport deletes it.
                        image.FeedData(stream);
                    }
                    else
                    {
                        // A missing file marks the part and every drawing using it for removal.
                        // The draw list keeps each drawing only once.
                        imgParts.Add(image);

                        // add drawings to draw here
                        foreach (var d in drawing)
                        {
                            if (d != null && !draw.Contains(d))
                                draw.Add(d);
                        }
                    }
                }
            }
        }

        // remove all drawings whose image file is missing
        foreach (var d in draw)
            d.Remove();

        // remove all the unused image parts, and all the drawings associated with the image path
        foreach (var imgp in imgParts)
            imgp.GetParentParts().First().DeletePart(imgp);

        // Saves the package after the image changes, before the comment processing in CreateReport
        // edits the body.
        doc.Save();
    }
}
