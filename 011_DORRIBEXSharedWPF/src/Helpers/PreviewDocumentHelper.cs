using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Builds the preview of a generated Word report: as PDF through Word itself, or as a plain
    /// HTML page read from the document. An instance, disposed when its window closes, ends the
    /// Word automation server StartWord started.
    /// </summary>
    public class PreviewDocumentHelper : IDisposable
    {
        private const int WdExportFormatPdf = 17;
        private static int _wordProcessId = -1;

        /// <summary>
        /// Starts Word as an automation server, so later conversions find it running. Returns the
        /// id of the Word process, or an empty string when Word could not be started.
        /// </summary>
        public static string StartWord()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("winword.exe", "/automation") { UseShellExecute = true });
                _wordProcessId = process?.Id ?? -1;
                return process?.Id.ToString() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Ends the Word process StartWord started, if it is still running.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_wordProcessId > 0)
                    Process.GetProcessById(_wordProcessId).Kill();
            }
            catch (Exception)
            {
                // Word has already ended.
            }
            _wordProcessId = -1;
        }

        /// <summary>
        /// Has Word save the document as PDF beside it. Returns the PDF's path, or an empty string
        /// when Word is not there or fails.
        /// </summary>
        public static string ConvertDocumentToPdf(string docPath)
        {
            var wordType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("Word.Application") : null;
            if (wordType == null)
                return string.Empty;
            dynamic word = null;
            try
            {
                word = Activator.CreateInstance(wordType);
                word.Visible = false;
                dynamic document = word.Documents.Open(docPath, false, true);
                var pdfPath = Path.ChangeExtension(docPath, ".pdf");
                document.ExportAsFixedFormat(pdfPath, WdExportFormatPdf);
                document.Close(false);
                return pdfPath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                word?.Quit(false);
            }
        }

        /// <summary>
        /// Writes the document's paragraphs and tables as an HTML page beside it and returns the
        /// page's path.
        /// </summary>
        public static string CreateHTMLPreview(string docPath)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>");
            using (var document = WordprocessingDocument.Open(docPath, false))
            {
                var body = document.MainDocumentPart?.Document?.Body;
                if (body != null)
                {
                    foreach (var element in body.ChildElements)
                    {
                        if (element is Paragraph paragraph)
                            html.Append(ParagraphHtml(paragraph));
                        else if (element is Table table)
                        {
                            html.Append("<table border=\"1\" style=\"border-collapse:collapse\">");
                            foreach (var row in table.Elements<TableRow>())
                            {
                                html.Append("<tr>");
                                foreach (var cell in row.Elements<TableCell>())
                                    html.Append("<td>").Append(string.Concat(cell.Elements<Paragraph>().Select(ParagraphHtml))).Append("</td>");
                                html.Append("</tr>");
                            }
                            html.Append("</table>");
                        }
                    }
                }
            }
            html.Append("</body></html>");
            var htmlPath = Path.ChangeExtension(docPath, ".html");
            File.WriteAllText(htmlPath, html.ToString());
            return htmlPath;
        }

        private static string ParagraphHtml(Paragraph paragraph)
        {
            var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
            var tag = style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) && style.Length > 7 && char.IsDigit(style[7]) ? "h" + style[7] : "p";
            return $"<{tag}>{WebUtility.HtmlEncode(paragraph.InnerText)}</{tag}>";
        }
    }
}
