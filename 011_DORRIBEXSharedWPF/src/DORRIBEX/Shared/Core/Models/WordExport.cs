/*
 * Fills a Word report template in place for one partition of a project. It first builds a keyed
 * set of report values (`domains`) from the project and partition, then opens the .docx at
 * `filePath`, sets the package title, replaces images and optionally adds summary tables. Next it
 * walks every Word comment, whose text names a placeholder with a "[PRIROLOR ID Text: …(Value)]",
 * "(Name)]" or "[PRIROLOR ID Table: …]" marker, and writes the matching value into the commented
 * text. It then strips the comments, their range markers and references. Finally it deletes the
 * temporary image files. Two static flags carry state from the image step to that final cleanup.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MvvmCross;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Models;
using System.IO;
using System;
using System.Linq;
using System.Collections.Generic;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System.Xml.Serialization;
using System.Xml.XPath;
using MvvmCross.Localization;
using System.Runtime.Versioning;
using System.Linq.Expressions;
using System.Security.AccessControl;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class WordExport
    {
        /// <summary>
        /// Static, so all calls of CreateReport share this flag; it is cleared at the start of each
        /// call and read only in the cleanup at the end, where together with `usingHtml` it decides
        /// whether `logoFile` is deleted.
        /// </summary>
        private static bool usingTemporaryLogoPngFile;
        /// <summary>
        /// Same shared-flag pattern as the logo flag, deciding at the end whether `signatureFile`
        /// is deleted.
        /// </summary>
        private static bool usingTemporarySignaturePngFile;

        /// <summary>
        /// `filePath` must name an existing .docx template, which is edited and saved in place.
        /// `PartitionResultItems` and `BckSpectrums` may be null: the summary tables are then
        /// skipped and a null spectrum set is passed on to the table builders.
        /// </summary>
        public static void CreateReport(IProject project, Partition partition, string filePath, MvvmCross.Localization.IMvxTextProvider textProvider,
            string filePng, string fileSvg, bool useImperialUnits, int nrDecimals, string defaultSignature, string defaultTestInstitute, string signatureFile,
            double signatureWidth, double signatureHeight, string logoFile, double logoWidth, double logoHeight, int currentPageNr, int totalPageNr,
            bool isGeoOrTest, bool useBitmap, bool isASTMTemplate = false, List<PartitionResultItemWrapper> PartitionResultItems = null, BckSpectrumsWrapper BckSpectrums = null, bool usingHtml = false)
        {
            // Both flags are reset here, before ReplaceImages runs, so a value left over from an
            // earlier report cannot cause this call to delete the logo or signature file.
            usingTemporaryLogoPngFile = false;
            usingTemporarySignaturePngFile = false;

            // `domains` is the single lookup table for the whole placeholder pass below. The two
            // following calls add texts and the measurement data to this object, and the
            // instrumentation call receives it too, all before the document is opened, so every
            // value must be in place at this point.
            var domains = CalculateDomainParameters(project, partition, textProvider, useImperialUnits);
            // The signature flag is derived from the path: an empty or null `signatureFile` is
            // passed as true.
            AddUserDefinedTexts(project, partition, domains, textProvider, defaultSignature, defaultTestInstitute,
                string.IsNullOrEmpty(signatureFile), useImperialUnits, currentPageNr, totalPageNr, BckSpectrums);
            AddInstrumentationTable(project, partition, domains, textProvider);
            AddMeasurementTable(project, partition, domains, textProvider, BckSpectrums, nrDecimals);

            string measurementTitle;
            using (WordprocessingDocument doc = WordprocessingDocument.Open(filePath, true))
            {
                // The title comes from the localized "MeasurementType" domain entry, or stays
                // empty when that entry is absent, in which case the package properties are left
                // untouched.
                measurementTitle = domains.ContainsKey(GetLocalDomainDataName("MeasurementType")) ? domains[GetLocalDomainDataName("MeasurementType")].ToString() : string.Empty;
                if (doc.PackageProperties != null && !string.IsNullOrEmpty(measurementTitle))
                {
                    // A literal backslash-n sequence in the stored value marks a line split, so
                    // "Airborne\nField" becomes the title "Airborne. Field".
                    doc.PackageProperties.Title = measurementTitle.Replace("\\n", ". ");
                    // Only when a title is written, the last-modified-by property is cleared as
                    // well.
                    doc.PackageProperties.LastModifiedBy = string.Empty;
                }

                // Images are replaced before the comment pass, and any summary tables are added
                // after them.
                ReplaceImages(doc, filePng, fileSvg, signatureFile, signatureWidth, signatureHeight, logoFile, logoWidth, logoHeight, usingHtml, useBitmap);
                if (PartitionResultItems != null)
                    AddSummeryTables(project, domains, textProvider, PartitionResultItems, doc);

                // The comments part may be absent; then the whole placeholder pass and the comment
                // cleanup are skipped.
                var commentsPart = doc.MainDocumentPart.WordprocessingCommentsPart;
                var body = doc.MainDocumentPart.Document.Body;

                // For the ASTM template a section-properties element with fixed margins is
                // appended at the end of the body. The margin values are in twentieths of a point,
                // as WordprocessingML defines them.
                if (isASTMTemplate)
                {
                    var sectionProperties = new SectionProperties();
                    var pageMargin = new PageMargin()
                    {
                        Top = 851,
                        Right = 284,
                        Bottom = 680,
                        Left = 284,
                        Header = 709,
                        Footer = 794,
                        Gutter = 0
                    };
                    sectionProperties.Append(pageMargin);
                    body.Append(sectionProperties);
                }

                // Only top-level tables are captured, and they are captured now, so tables
                // inserted later in the pass are not in this list. The nested-row removal for
                // follow-up exceptions searches only inside cells of these tables.
                var tables = body.Elements<Table>().ToList();

                if (commentsPart != null && commentsPart.Comments != null)
                {
                    var comments = commentsPart.Comments.Elements<Comment>().ToList();
                    // `commentIds` is lazy over the copied list, so it still yields every id after
                    // the comments themselves are removed from the part. The marker cleanup after
                    // the loop relies on this.
                    var commentIds = comments.Select(r => r.Id.Value);

                    // Loop through all the comments
                    foreach (var comment in comments)
                    {

                        // Reset author
                        comment.Author = "";

                        // Find the linked comment range start and end elements
                        var commentRangeStart = doc.MainDocumentPart.Document.Descendants<CommentRangeStart>().FirstOrDefault(c => c.Id.Value == comment.Id.Value);
                        // Only the first start and end marker carrying the comment's id are used.
                        // A comment missing either marker is only cleared of its author and then
                        // removed.
                        var commentRangeEnd = doc.MainDocumentPart.Document.Descendants<CommentRangeEnd>().FirstOrDefault(c => c.Id.Value == comment.Id.Value);

                        if (commentRangeStart != null && commentRangeEnd != null)
                        {
                            // Stays true unless the end marker is found in the start marker's
                            // paragraph. The second pass below therefore runs when the range ends
                            // in another paragraph, or when the start marker's parent is not a
                            // paragraph.
                            var withinSameParagraph = true;
                            // Get the parent paragraph
                            var paragraph = commentRangeStart.Parent as Paragraph;

                            if (paragraph != null)
                            {
                                bool isWithinRange = false;
                                // Only the first run in the range that has a Text element receives
                                // the value; every later run in the range is blanked. A run
                                // without text does not use up this first slot.
                                bool sawFirstRun = true;

                                // Iterate through the paragraph's child elements
                                foreach (var child in paragraph.ChildElements)
                                {
                                    // Check if we are within the comment range
                                    if (child == commentRangeStart) isWithinRange = true;

                                    if (child == commentRangeEnd)
                                    {
                                        withinSameParagraph = false; // We reached the paragraph element containing the Range End element, no need to iterate further
                                        break;
                                    }

                                    // If we are within the range and the child is a Run
                                    if (isWithinRange && child is Run run)
                                    {
                                        // The comment id is re-parsed for each first run; the
                                        // paragraph walk stops at the end marker, so runs after it
                                        // are never touched.
                                        if (sawFirstRun)
                                        {
                                            // Iterate through the run's child elements
                                            if (run.Elements<Text>().Any())
                                            {
                                                // Found the text that needs to be replaced.
                                                var textChild = run.Elements<Text>().First();

                                                // The id is everything after the "[PRIROLOR ID Text:
                                                // " marker up to the end of the comment text; if the
                                                // marker is absent, IndexOf returns -1 and the
                                                // substring starts at offset 18, giving a truncated
                                                // comment text rather than an exception.
                                                var id_from_comment = comment.InnerText.Substring(comment.InnerText.IndexOf("[PRIROLOR ID Text: ") + "[PRIROLOR ID Text: ".Length);
                                                if (id_from_comment.Contains("(Value)]"))
                                                {
                                                    id_from_comment = id_from_comment.Replace("(Value)]", "");
                                                    if (domains.Contains(id_from_comment) && domains[id_from_comment] is List<OpenXmlElement> varList)
                                                    {
                                                        textChild.Text = "";
                                                        // Element lists are appended at the end of the
                                                        // paragraph instead of at the placeholder run, after
                                                        // blanking the placeholder text; a copy of a table is
                                                        // inserted after the paragraph.
                                                        paragraph.Append(varList.AsEnumerable());
                                                    }
                                                    else if (domains.Contains(id_from_comment) && domains[id_from_comment] is Table tblk)
                                                    {
                                                        textChild.Text = "";
                                                        paragraph.InsertAfterSelf(tblk.CloneNode(true));
                                                    }                                                           
                                                    else if (id_from_comment.Equals("Single result extra parameter 1"))
                                                    {
                                                        // Under the NORDTEST TA standard, extra parameter 1
                                                        // is shown only when a DnTA single value exists. A
                                                        // missing domain value then prints as a single
                                                        // space.
                                                        if (project.AppSetup.Standard == SuppStd.STD_1996_2014_NORDTEST_TA && project.SingleValues.Any(x => x.Key.Name.Equals("DnTA")))
                                                            textChild.Text = domains.Contains(id_from_comment) ? domains[id_from_comment].ToString() : " ";
                                                        else if ((project.AppSetup.Standard == SuppStd.STD_SP_2025 || project.AppSetup.Standard == SuppStd.STD_SP_2018) && project.SingleValues.Any(x => 
                                                            x.Key.Name.Equals("DnTA") || x.Key.Name.Equals("DnTAk") ||  x.Key.Name.Equals("L_nTA") || x.Key.Name.Equals("GAk2006")))
                                                        {
                                                            // Under SP 2018 or 2025, parameter 2 is joined to
                                                            // parameter 1. For example, values "X" and "Y" give
                                                            // "X,   Y". If parameter 2 is missing, equals " " or
                                                            // contains "NaN", a single space is appended
                                                            // instead.
                                                            textChild.Text = (domains.Contains(id_from_comment)? domains[id_from_comment].ToString() : " ") + 
                                                                (domains.Contains("Single result extra parameter 2") && !domains["Single result extra parameter 2"].ToString().Contains("NaN")
                                                                    && domains["Single result extra parameter 2"].ToString() != " " ? ",   " + domains["Single result extra parameter 2"].ToString() : " ");                                                                
                                                        }
                                                        else textChild.Text = "";
                                                    }
                                                    else
                                                    {
                                                        // Get spectrum to be report on follow exceptions
                                                        if ((id_from_comment.Contains("NumberL1Positions") && !domains.Contains(id_from_comment) ||
                                                            (id_from_comment.Contains("FollowingException") && !domains.Contains(id_from_comment))))
                                                        {
                                                            foreach (var table in tables)
                                                            {
                                                                foreach (var row in table.Elements<TableRow>())
                                                                {
                                                                    foreach (var cell in row.Elements<TableCell>())
                                                                    {
                                                                        foreach (var table2 in cell.Elements<Table>())
                                                                        {
                                                                            foreach (var row2 in table2.Elements<TableRow>())
                                                                            {
                                                                                if ((row2.InnerText.Contains("(L1):6") && id_from_comment.Contains("NumberL1Positions")) ||
                                                                                (row2.InnerText.Contains("following exceptions") && id_from_comment.Contains("FollowingException")))
                                                                                {
                                                                                    table2.RemoveChild(row2);
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }


                                                        // A missing value prints as a single space. A value
                                                        // containing a literal backslash-n keeps only the
                                                        // text before it here, so "Room A\nFloor 2" writes
                                                        // "Room A"; the rest is written in the paragraph
                                                        // where the range ends.
                                                        var repVal = domains.Contains(id_from_comment) ? domains[id_from_comment].ToString() : " ";
                                                        if (repVal.Contains("\\n")) textChild.Text = repVal.Substring(0, repVal.IndexOf("\\n"));
                                                        else textChild.Text = repVal;
                                                    }
                                                }
                                                else if (id_from_comment.Contains("(Name)]"))
                                                {
                                                    id_from_comment = id_from_comment.Replace("(Name)]", "");
                                                    // A SummaryResult label is always written.
                                                    if (id_from_comment.Contains("SummaryResult"))
                                                        textChild.Text = textProvider.GetText("", "", "ReportTextSummaryResult");
                                                    else
                                                        textChild.Text = domains.Contains(id_from_comment) ? textProvider.GetText("", "", $"ReportText{CheckForRoomTexts(id_from_comment)}") + ":" : "";
                                                }
                                                else if (comment.InnerText.Contains("[PRIROLOR ID Table: "))
                                                {
                                                    // Table placeholders are found in and re-read from the
                                                    // comment text after the "[PRIROLOR ID Table: " marker,
                                                    // because the Text-marker substring above does not
                                                    // start at the id. For example, "Result(1,500)]" leaves
                                                    // "500" as the frequency to match.
                                                    id_from_comment = comment.InnerText.Substring(comment.InnerText.IndexOf("[PRIROLOR ID Table: ") + "[PRIROLOR ID Table: ".Length);

                                                    // Only the "Result(1,<frequency>)]" form is handled;
                                                    // any other table id leaves the run's text as it is.
                                                    if (id_from_comment.Contains("Result(1,"))
                                                    {
                                                        var frequency = id_from_comment.Replace("Result(1,", "").Replace(")]", "");
                                                        // The first result whose parameter name is not
                                                        // "ShiftedRefCurve" supplies the values; its band
                                                        // values are indexed like the axis bands.
                                                        var result = project.Results?.Values?.FirstOrDefault(v => v.ParameterName != "ShiftedRefCurve");
                                                        // With no usable result the placeholder is blanked.
                                                        // When a result exists but the frequency does not
                                                        // parse or no band matches, the run keeps its
                                                        // template text.
                                                        if (result?.Values != null)
                                                        {
                                                            if (int.TryParse(frequency, out int freqToFind))
                                                            {
                                                                AxisDescriptor axisDesc = result.AxisDescriptor;
                                                                for (int index = 0; index < axisDesc.NoOfBands; index++)
                                                                {
                                                                    // The axis label for each band is turned into a
                                                                    // number in hertz by dropping "Hz" and turning a "k"
                                                                    // suffix into a factor of 1000. If the label were
                                                                    // "1.25kHz", it would become 1.25 × 1000 = 1250.
                                                                    string toParse = AxisDescriptor.FrequencyFromDescriptors(
                                                                        index, axisDesc.FirstValue, axisDesc.Delta).Replace("Hz", "");
                                                                    int multi = 1;
                                                                    if (toParse.Contains("k")) { multi = 1000; toParse = toParse.Replace("k", ""); }
                                                                    // The label is parsed with the invariant culture
                                                                    // first and with the current culture as a fallback,
                                                                    // so both "1.25" and a comma-decimal label can be
                                                                    // read.
                                                                    if (double.TryParse(toParse, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double bandFreq) || double.TryParse(toParse, out bandFreq))
                                                                    {
                                                                        bandFreq = multi * bandFreq;
                                                                        // The comparison is exact against an integer, so
                                                                        // only bands whose frequency is a whole number of
                                                                        // hertz can match. A requested 1250 matches the
                                                                        // 1.25k band; a 31.5 Hz band can never match.
                                                                        if (bandFreq == freqToFind)
                                                                        {
                                                                            // The band value is formatted with one decimal, so
                                                                            // 52.37 becomes "52.4", and is passed with the band
                                                                            // index to AddBackgroundIndication, whose result is
                                                                            // written.
                                                                            textChild.Text = AddBackgroundIndication(project, result.Values[index].ToString("f1"), index);
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            textChild.Text = "";
                                                        }
                                                    }
                                                }
                                                sawFirstRun = false;
                                            }
                                        }
                                        else
                                        {
                                            // Later runs in the same range are blanked, so a
                                            // placeholder split across several runs leaves only
                                            // the written value.
                                            if (run.Elements<Text>().Any())
                                            {
                                                var textChild = run.Elements<Text>().First();
                                                textChild.Text = "";
                                            }
                                        }
                                    }
                                }
                            }
                            if (withinSameParagraph)
                            {
                                // Get the parent paragraph
                                var paragraph2 = commentRangeEnd.Parent as Paragraph;

                                if (paragraph2 != null)
                                {
                                    bool sawFirstRun = true;

                                    // Iterate through the paragraph's child elements
                                    foreach (var child in paragraph2.ChildElements)
                                    {
                                        // Check if we are within the comment range
                                        if (child == commentRangeEnd)
                                        {
                                            break;
                                        }

                                        // If we are within the range and the child is a Run
                                        if (child is Run run)
                                        {
                                            if (sawFirstRun)
                                            {
                                                // Iterate through the run's child elements
                                                if (run.Elements<Text>().Any())
                                                {
                                                    // Found the text that needs to be replaced.
                                                    var textChild = run.Elements<Text>().First();

                                                    var id_from_comment = comment.InnerText.Substring(comment.InnerText.IndexOf("[PRIROLOR ID Text: ") + "[PRIROLOR ID Text: ".Length);
                                                    if (id_from_comment.Contains("(Value)]"))
                                                    {
                                                        id_from_comment = id_from_comment.Replace("(Value)]", "");
                                                        // A missing value is replaced by "!" plus the
                                                        // current text. That yields a continuation only if
                                                        // the template text itself holds a literal
                                                        // backslash-n; otherwise the run is blanked.
                                                        var defVal = domains.Contains(id_from_comment) ? domains[id_from_comment].ToString() : "!" + textChild.Text;
                                                        // The text after the literal backslash-n, which is
                                                        // two characters (hence the +2), continues here, so
                                                        // "Room A\nFloor 2" writes "Floor 2". A value with
                                                        // no split blanks this run, because the first
                                                        // paragraph already holds it in full.
                                                        if (defVal.Contains("\\n")) textChild.Text = defVal.Substring(defVal.IndexOf("\\n") + 2);
                                                        else textChild.Text = "";

                                                    }
                                                    else
                                                        textChild.Text = "";

                                                    // As in the first pass, only the first run with text
                                                    // receives the continuation and later runs are
                                                    // cleared.
                                                    sawFirstRun = false;
                                                }
                                            }
                                            else
                                            {
                                                if (run.Elements<Text>().Any())
                                                {
                                                    var textChild = run.Elements<Text>().First();
                                                    textChild.Text = "";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Remove the comment from the package
                        commentsPart.Comments.RemoveChild(comment);
                    }

                    // Save the comments
                    doc.MainDocumentPart.WordprocessingCommentsPart.Comments.Save();

                    // Markers are collected into a list before removal, because removing elements
                    // while enumerating Descendants would change the tree during the enumeration.
                    // Only ids from the comments just processed are removed.
                    var commentRangesStart = doc.MainDocumentPart.Document.Descendants<CommentRangeStart>().Where(c => commentIds.Contains(c.Id.Value)).ToList();
                    foreach (var commentRange in commentRangesStart)
                    {
                        commentRange.Parent.RemoveChild(commentRange);
                    }

                    // End markers are removed the same way, by id.
                    var commentRangesEnd = doc.MainDocumentPart.Document.Descendants<CommentRangeEnd>().Where(c => commentIds.Contains(c.Id.Value)).ToList();
                    foreach (var commentRange in commentRangesEnd)
                    {
                        commentRange.Parent.RemoveChild(commentRange);
                    }

                    // The comment reference runs that show the comment marks are removed last, by
                    // the same ids.
                    var commentReferences = doc.MainDocumentPart.Document.Descendants<CommentReference>().Where(c => commentIds.Contains(c.Id.Value)).ToList();
                    foreach (var commentRange in commentReferences)
                    {
                        commentRange.Parent.RemoveChild(commentRange);
                    }

                    // ReplaceLineBreak runs after all placeholder text is written. It is given the
                    // room, common-surface-area and description texts, each guarded where the
                    // shown code checks for null.
                    if (partition.ReceiverRoom != null)
                        ReplaceLineBreak(doc, partition.ReceiverRoom.AdditionalInformation);
                    if (partition.SourceRoom != null)
                        ReplaceLineBreak(doc, partition.SourceRoom.AdditionalInformation);
                    ReplaceLineBreak(doc, partition.ReportSettingsCommonSurfaceAreaInformation);
                    if (partition.ReportSettingsDescription == null || partition.ReportSettingsDescription == string.Empty) return;
                    ReplaceLineBreak(doc, partition.ReportSettingsDescription);
                    // The main document is saved explicitly after the comments part was saved
                    // above.
                    doc.MainDocumentPart.Document.Save();
                }
            }
            // The cleanup is best effort: any failure while deleting is swallowed, so the report
            // still counts as produced. The SVG and PNG are kept when `isGeoOrTest` is set. The
            // logo and signature files are deleted only for HTML output, and only when their
            // shared flags were set during this call.
            try
            {
                if (File.Exists(fileSvg) && !isGeoOrTest) File.Delete(fileSvg);
                if (File.Exists(filePng) && !isGeoOrTest) File.Delete(filePng);
                if (usingHtml && usingTemporaryLogoPngFile) File.Delete(logoFile);
                if (usingHtml && usingTemporarySignaturePngFile) File.Delete(signatureFile);
            }
            catch { }
        }
    }
}
