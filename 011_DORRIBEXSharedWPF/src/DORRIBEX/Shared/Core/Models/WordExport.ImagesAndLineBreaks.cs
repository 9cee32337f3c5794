/*
 * Rewrites a Word package in place: tagged images get their bytes swapped for files the caller
 * supplies, tagged images with no usable file are deleted, and a multi-line value already present
 * in the text is split into lines joined by breaks. Drawings are matched to image parts by
 * comparing each picture's embed relationship id with the part's id in its first parent part. Each
 * drawing's inner XML is searched for tag strings that choose logo, signature or result handling.
 * Removals are gathered during the scan and applied at the end, before the document is saved.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Office2019.Drawing.SVG;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Svg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using Picture = DocumentFormat.OpenXml.Drawing.Pictures.Picture;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;

namespace DORRIBEX.Shared.Core.Models;

public partial class WordExport
{
    /// <summary>
    /// This function will replace the images in the Word document that are tagged to be replaced (result, logo and signature).
    /// For every image part it looks up the drawings that use it and replaces the image with the corresponding file, resizing logo and signature to keep their aspect ratio.
    /// Images that cannot be replaced are removed together with their drawings.
    /// </summary>
    private static void ReplaceImages(WordprocessingDocument doc, string filePng, string fileSvg, string signatureFile, double signatureWidth, double signatureHeight, string logoFile, double logoWidth, double logoHeight,
        bool usingHtml, bool useBitmap)
    {
        // Deletions are collected here and applied only after the scan.
        var imagesToDelete = new List<ImagePart>();
        var imageParts = doc.MainDocumentPart.ImageParts.ToList();
        // Snapshot of every drawing in the main part, searched once for each image part.
        var drawings = new List<Drawing>(doc.MainDocumentPart.RootElement.Descendants<Drawing>());
        var drawingsToDelete = new List<Drawing>();

        // In HTML mode an SVG logo or signature is rendered to a PNG in the temp folder, and the
        // local path is swapped. The later tag checks then treat it as a PNG file.
        if (usingHtml)
        {
            if (!string.IsNullOrWhiteSpace(logoFile) && logoFile.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var svgDocumentLogo = Svg.SvgDocument.Open(logoFile);
                var logoBitmap = svgDocumentLogo.Draw();
                var fileNamePngLogo = Path.GetTempPath() + Guid.NewGuid() + ".png";
                logoBitmap.Save(fileNamePngLogo);
                logoFile = fileNamePngLogo;
                // Records that a temporary PNG now exists for the logo; the signature branch sets
                // its own flag the same way.
                usingTemporaryLogoPngFile = true;
            }

            if (!string.IsNullOrWhiteSpace(signatureFile) && signatureFile.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                var svgDocumentSignature = Svg.SvgDocument.Open(signatureFile);
                var signatureBitmap = svgDocumentSignature.Draw();
                var fileNamePngSignature = Path.GetTempPath() + Guid.NewGuid() + ".png";
                signatureBitmap.Save(fileNamePngSignature);
                signatureFile = fileNamePngSignature;
                usingTemporarySignaturePngFile = true;
            }
        }

        // Only drawings that reference an image part can affect it; parts with no referencing
        // drawing are left unchanged.
        foreach (var image in imageParts)
        {
            var drawingForImage = new List<Drawing>();
            // With an SVG result available, a drawing may point at this part through a plain blip
            // or an SVGBlip, so both kinds are gathered. The logo and signature additions can list
            // a drawing twice, which is harmless because only the first entry and the deletion
            // list, which skips duplicates, are used.
            if (!string.IsNullOrWhiteSpace(fileSvg))
            {
                // Handle plain pictures and SVG first
                drawingForImage = drawings?.Where(d => d.Descendants<Picture>()
                    .Any(p => p.BlipFill.Blip.Embed == image.GetParentParts()?.First().GetIdOfPart(image))).Where(d => !d.Descendants<SVGBlip>().Any()).ToList();
                drawingForImage.AddRange(drawings?.Where(d => d.Descendants<SVGBlip>().Any(p => p.Embed == image.GetParentParts()?.First().GetIdOfPart(image))));

                // Then LogoPng
                if (logoFile != null && !logoFile.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    drawingForImage.AddRange(drawings.Where(d => d.Descendants<Picture>()
                        .Any(p => p.BlipFill.Blip.Embed == image.GetParentParts()?.First().GetIdOfPart(image) && p.InnerXml.Contains("[PRIROLOR ID Display: LogoPng]"))));
                }

                // Last SignaturePng
                if (signatureFile != null && !signatureFile.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    drawingForImage.AddRange(drawings.Where(c => c.Descendants<Picture>()
                        .Any(p => p.BlipFill.Blip.Embed == image.GetParentParts()?.First().GetIdOfPart(image) && p.InnerXml.Contains("[PRIROLOR ID Display: SignaturePng]"))));
                }
            }
            else
            {
                // Without an SVG result, only drawings whose picture blip embeds this part are
                // considered.
                drawingForImage = drawings?.Where(d => d.Descendants<Picture>()
                    .Any(p => p.BlipFill.Blip.Embed == image.GetParentParts()?.First().GetIdOfPart(image))).ToList();
            }

            // Skip images that are not used by any drawing
            drawingForImage.RemoveAll(c => c == null);
            // An image part that no drawing references is skipped and kept.
            if (drawingForImage == null || drawingForImage.Count() == 0)
            {
                continue;
            }

            // Only the first matching drawing decides the handling and is resized. Because
            // FeedData rewrites the shared part, every drawing embedding it shows the new picture.
            var currentDrawing = drawingForImage.First();
            if (currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: SignaturePng]") || currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: LogoPng]") ||
                currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: Signature]") || currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: Logo]"))
            {
                // Either signature tag selects the signature file and size; any other matching tag
                // falls back to the logo.
                var file = currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: Signature]") || currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: SignaturePng]") ? signatureFile : logoFile;
                var width = currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: Signature]") || currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: SignaturePng]") ? signatureWidth : logoWidth;
                var height = currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: Signature]") || currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: SignaturePng]") ? signatureHeight : logoHeight;
                // An SVG file is used only for a tag without "Png", and a non-SVG file only for a
                // tag containing "Png". For example, a PNG logo in a drawing tagged "Logo" goes to
                // the else branch and is deleted.
                if (File.Exists(file) && ((file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) && !currentDrawing.InnerXml.Contains("Png")) || (!file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) && currentDrawing.InnerXml.Contains("Png"))))
                {
                    // Anchored (floating) drawings and inline drawings keep their extent in
                    // different elements; the values are in EMUs.
                    double cx = currentDrawing.Anchor != null ? currentDrawing.Anchor.Extent.Cx : currentDrawing.Inline.Extent.Cx;
                    double cy = currentDrawing.Anchor != null ? currentDrawing.Anchor.Extent.Cy : currentDrawing.Inline.Extent.Cy;
                    // The image is fitted inside the existing box. Only the ratio of width to
                    // height is used, so their units only need to match each other.
                    double currentRatio = cx / cy;
                    double targetRatio = (double)width / (double)height;
                    long newCy = (long)cy;
                    long newCx = (long)cx;
                    // Box 200x100 (ratio 2), target 100x100 (ratio 1): the width becomes 200*1/2 =
                    // 100 and the height stays 100. Box 100x100 with target 200x100 (ratio 2): the
                    // height becomes 100*1/2 = 50.
                    if (targetRatio < currentRatio)
                    {
                        newCx = (long)(cx * targetRatio / currentRatio);
                    }
                    else if (targetRatio > currentRatio)
                    {
                        newCy = (long)(cy * currentRatio / targetRatio);
                    }

                    if (currentDrawing.Anchor != null)
                    {
                        currentDrawing.Anchor.Extent.Cx = newCx;
                        currentDrawing.Anchor.Extent.Cy = newCy;
                    }
                    else
                    {
                        currentDrawing.Inline.Extent.Cx = newCx;
                        currentDrawing.Inline.Extent.Cy = newCy;
                    }
                    // The picture's own shape extents are set to match the drawing extent, so the
                    // frame and the picture agree on size.
                    currentDrawing.Descendants<Picture>().First().ShapeProperties.Transform2D.Extents.Cx = newCx;
                    currentDrawing.Descendants<Picture>().First().ShapeProperties.Transform2D.Extents.Cy = newCy;
                    // FeedData replaces the part's content with the file's bytes.
                    using (var stream = File.Open(file, FileMode.Open, FileAccess.Read))
                    {
                        image.FeedData(stream);
                    }
                }
                else
                {
                    // The part and every drawing using it are queued for removal, with each
                    // drawing added only once.
                    imagesToDelete.Add(image);
                    foreach (var d in drawingForImage)
                    {
                        if (d != null && !drawingsToDelete.Contains(d))
                        {
                            drawingsToDelete.Add(d);
                        }
                    }
                }
            }
            else if (currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: Result]") || currentDrawing.InnerXml.Contains("[PRIROLOR ID Display: ResultSvg]"))
            {
                //Replace with SVG if no bitmap is requested
                if (!useBitmap && File.Exists(fileSvg) && currentDrawing.InnerXml.Contains("ResultSvg"))
                {
                    // The SVG result goes only into a drawing tagged ResultSvg, and only when no
                    // bitmap is requested.
                    using (var stream = File.Open(fileSvg, FileMode.Open, FileAccess.Read))
                    {
                        image.FeedData(stream);
                    }
                }
                //Replace with PNG only supports result PNG when calling html rendering
                else if ((useBitmap || usingHtml) && File.Exists(filePng) && currentDrawing.InnerXml.Contains("Result]"))
                {
                    // "Result]" matches the plain Result tag but not "ResultSvg]". A ResultSvg
                    // drawing that failed the check above therefore ends up deleted.
                    using (var stream = File.Open(filePng, FileMode.Open, FileAccess.Read))
                    {
                        image.FeedData(stream);
                    }
                }
                else
                {
                    // No usable result file for this tag, so the image and its drawings are
                    // dropped.
                    imagesToDelete.Add(image);
                    foreach (var d in drawingForImage)
                    {
                        if (d != null && !drawingsToDelete.Contains(d))
                        {
                            drawingsToDelete.Add(d);
                        }
                    }
                }
            }
        }

        // Drawings marked for deletion are removed before the parts they reference are deleted.
        foreach(var d in drawingsToDelete)
        {
            d.Remove();
        }

        // Each part is deleted from the first parent part, the same one used to look up its
        // relationship id.
        foreach (var i in imagesToDelete)
        {
            i.GetParentParts().First().DeletePart(i);
        }
        // Saves all part replacements and deletions made above back to the package.
        doc.Save();
    }

    /// <summary>
    /// This function replace line breaks with break ins and so overcome replacing the whole string.
    /// </summary>
    private static void ReplaceLineBreak(WordprocessingDocument doc, string text)
    {
        // An empty value must stop here, because every Text element contains the empty string and
        // would be rewritten.
        if (string.IsNullOrEmpty(text))
            return;
        // Environment.NewLine and "\r\n" are both given, so Windows line endings split the value
        // on any platform.
        var placeholders = new[] {System.Environment.NewLine, "\r\n"};
        var textArray = text.ToString().Split(placeholders, StringSplitOptions.None);
        Body body = doc.MainDocumentPart.Document.Body;
        var paragraphs = body.Descendants<Paragraph>();
        foreach (var para in paragraphs)
        {
            foreach (var run in para.Elements<Run>())
            {
                foreach (var t in run.Elements<Text>())
                {
                    // A match is found only when the whole value sits inside a single Text
                    // element; a value spread over several runs is not found.
                    if (t.Text.Contains(text))
                    {
                        var first = true;
                        var i = 0;
                        // The value "A\r\nB\r\nC" turns the Text into "A", then appends a Break
                        // and "B" and a Break and "C" to the end of the same run.
                        foreach (var line in textArray)
                        {
                            // The replacement takes effect on the first pass; the text is gone
                            // after that, so later passes leave t unchanged.
                            t.Text = t.Text.Replace(text, line);
                            if (!first)
                            {
                                run.AppendChild(new Break());
                                run.AppendChild(new Text(line));
                            }

                            first = false;
                            i++;
                            // Writing stops after six lines, so from an eight-line value only the
                            // first six appear.
                            if (i == 6)
                                break;
                        }
                    }
                }
            }
        }
    }
}
