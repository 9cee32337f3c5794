/*
 * Converts a delimited table string into a Word (OpenXml) table for the report export. CreateTable
 * gets rows of cell strings from PrepareTable, then builds each row cell by cell. A row countdown
 * and a first-cell flag decide which rows and cells are bold and get vertical padding. Three
 * layouts are chosen by flags: result summary (bordered, fixed-height rows, optional embedded PNG
 * images), background noise (wider first column, Arial) and the default. In the non-summary
 * layouts, cells starting with "#" become shaded colour swatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DORRIBEX.LanguageResources;
using BorderValues = DocumentFormat.OpenXml.Wordprocessing.BorderValues;
using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using FileMode = System.IO.FileMode;
using ParagraphProperties = DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace DORRIBEX.Shared.Core.Models
{
	public partial class WordExport
	{
		private static DocumentFormat.OpenXml.Wordprocessing.Table CreateTable(string tableString, bool isResultSummary = false,
			WordprocessingDocument doc = null, bool isBackGroundNoise = false, bool isSPC = false)
		{
			Table table = new Table();
			TableProperties tableProp;
			// Result summary tables get thin single borders on every edge and between cells; all
			// other layouts are borderless.
			if (isResultSummary)
			{
				tableProp = new TableProperties(new TableBorders(
					new TopBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 2 },
					new BottomBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 2 },
					new LeftBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 2 },
					new RightBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 2 },
					new InsideHorizontalBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 2 },
					new InsideVerticalBorder { Val = new EnumValue<BorderValues>(BorderValues.Single), Size = 2 }));
			}
			else
			{
				tableProp = new TableProperties(new TableBorders(
					new TopBorder { Val = new EnumValue<BorderValues>(BorderValues.None), Size = 0 },
					new BottomBorder { Val = new EnumValue<BorderValues>(BorderValues.None), Size = 0 },
					new LeftBorder { Val = new EnumValue<BorderValues>(BorderValues.None), Size = 0 },
					new RightBorder { Val = new EnumValue<BorderValues>(BorderValues.None), Size = 0 },
					new InsideHorizontalBorder { Val = new EnumValue<BorderValues>(BorderValues.None), Size = 0 },
					new InsideVerticalBorder { Val = new EnumValue<BorderValues>(BorderValues.None), Size = 0 }));
			}

			table.AppendChild(tableProp);
			var tableData = PrepareTable(tableString, isResultSummary);
			// Counts down once per row. With the default start of 2, the first two rows are bold
			// and rows from the second onward get top and bottom padding. Starting at 1 (summary
			// or SPC) makes only the first row bold and pads every row.
			int count = 2;
			if (isResultSummary || isSPC) count = 1;
			foreach (var tableArray in tableData)
			{
				TableRow tableRow;

				// The whole condition is true only for result summary tables. Their rows get an
				// exact height of 400 twips (20 pt).
				if (count <= 0 && isResultSummary || isResultSummary)
				{
					tableRow = new TableRow(new TableRowProperties(new TableRowHeight
						{ HeightType = HeightRuleValues.Exact, Val = Convert.ToUInt32("400") }));
				}
				else
				{
					tableRow = new TableRow();
				}

				if (isResultSummary)
				{
					bool old = (tableData.IndexOf(tableArray) == 0);
					if (old)
					{
						foreach (var item in tableArray)
						{
							item.Replace(" ", "\n");

						}
					}
				}
				// At most 20 cells per row are emitted; extra cells are dropped.
				var list = tableArray.Take(Math.Min(20, tableArray.Count)).ToList();
				bool firstRow = true;
				// In the default and background-noise layouts, the first cell of each row is
				// treated as a header: wider and always bold.
				if (isResultSummary || isSPC) firstRow = false;
				// Picture index passed to CreateImage; it restarts at 0 on every row and only
				// advances when an image is inserted.
				UInt32Value i = 0;
				foreach (var item in list)
				{
					var cellContent = item.Trim();
					bool isColor = false;
					TableCell cell = new TableCell();
					Paragraph paragraph = new Paragraph(new ParagraphProperties(new Justification() { Val = JustificationValues.Center }));
					Run run = new Run();
					if (!isResultSummary)
					{
						if (isBackGroundNoise)
						{
							// Widths are in twentieths of a point: 1200 for the first column and
							// 650 for the rest.
							TableCellProperties tableCellProperties = new TableCellProperties(new TableCellWidth
								{ Type = TableWidthUnitValues.Dxa, Width = firstRow ? "1200" : "650" },
								new TableCellVerticalAlignment() { Val = TableVerticalAlignmentValues.Center },
								new TableCellMargin(new BottomMargin() { Width = count <= 1 ? "100" : "0" }, new TopMargin() { Width = count <= 1 ? "100" : "0" }, new LeftMargin() { Width = "40" }, new RightMargin() { Width = "40" })); ;
							// A cell beginning with "#" becomes a colour swatch. Characters 3 to 8
							// form the six-character fill, so "#xx123456" gives fill "123456".
							// Content shorter than nine characters makes Substring throw.
							isColor = !string.IsNullOrEmpty(cellContent) &&
									  cellContent.StartsWith("#",
										  StringComparison.InvariantCultureIgnoreCase);
							if (isColor)
							{
								tableCellProperties.AddChild(new Shading
								{
									Color = "auto",                     // Font color
									Fill = cellContent.Substring(3, 6), // Cell background color
									Val = ShadingPatternValues.Clear    // Pattern type
								}, true);
								// The text is cleared, so the swatch shows only its background
								// colour.
								cellContent = "";
							}

							cell.Append(tableCellProperties);
						}
						else
						{
							// Same swatch handling as for background noise, but with a narrower
							// first column (950), 35-twip padding and no side margins.
							TableCellProperties tableCellProperties = new TableCellProperties(new TableCellWidth
								{ Type = TableWidthUnitValues.Dxa, Width = firstRow ? "950" : "650" },
								new TableCellVerticalAlignment() { Val = TableVerticalAlignmentValues.Center },
								new TableCellMargin(new BottomMargin() { Width = count <= 1 ? "35" : "0" }, new TopMargin() { Width = count <= 1 ? "35" : "0" }, new LeftMargin() { Width = "0" }, new RightMargin() { Width = "0" })); ;
							isColor = !string.IsNullOrEmpty(cellContent) &&
									  cellContent.StartsWith("#",
										  StringComparison.InvariantCultureIgnoreCase);
							if (isColor)
							{
								tableCellProperties.AddChild(new Shading
								{
									Color = "auto",                     // Font color
									Fill = cellContent.Substring(3, 6), // Cell background color
									Val = ShadingPatternValues.Clear    // Pattern type
								}, true);
								cellContent = "";
							}

							cell.Append(tableCellProperties);
						}

					}
					else
					{
						TableCellProperties tableCellProperties =
							new TableCellProperties(new TableCellVerticalAlignment() { Val = TableVerticalAlignmentValues.Center });
						tableCellProperties.Append(new TableCellMargin(new BottomMargin() { Type = TableWidthUnitValues.Dxa, Width = "0" }, new TopMargin() { Type = TableWidthUnitValues.Dxa, Width = "0" }, new LeftMargin() { Type = TableWidthUnitValues.Dxa, Width = "100" }, new RightMargin() { Type = TableWidthUnitValues.Dxa, Width = "100" }));
						cell.Append(tableCellProperties);
					}

					if (isResultSummary && item.Contains(".png") && doc != null)
					{
						string imgId = string.Empty;
						// The untrimmed item with its last character removed is used as the file
						// path. The file must exist, or the FileStream constructor throws.
						string imgName = item.Remove(item.Length - 1);
						var imagePart = doc.MainDocumentPart.AddImagePart(ImagePartType.Png);
						using (var fileStream = new FileStream(imgName, FileMode.Open))
						{
							imagePart.FeedData(fileStream);
						}

						imgId = doc.MainDocumentPart.GetIdOfPart(imagePart);
						if (!string.IsNullOrWhiteSpace(imgId))
						{
							// 914400 EMU is one inch, so each image is 152400 EMU square, a sixth
							// of an inch.
							int emuWidth = (int)Math.Round(914400m / 6);
							int emuHeight = (int)Math.Round(914400m / 6);

							var element = CreateImage(imgId, i, emuWidth, emuHeight);
							run.Append(element);
							// The carriage return after each image stacks several images in one
							// cell vertically within the same run.
							run.Append(new Text("\r"));
							i++;
						}
					}
					else
					{

						var textElem = new Text(cellContent);
						RunProperties runProperties = new RunProperties();
						// Font size is in half-points, so "19" is 9.5 pt.
						FontSize fontSize = new FontSize() { Val = "19" };
						if (isBackGroundNoise)
						{
							RunFonts runFonts = new RunFonts() { Ascii = "Arial" };
							runProperties.Append(runFonts);
						}

						runProperties.Append(fontSize);
						// Bold applies to a row's first (header) cell and to every cell while the
						// row countdown is still positive.
						runProperties.Bold = new Bold()
						{
							Val = OnOffValue.FromBoolean(firstRow || count > 0)
						};
						run.Append(runProperties);
						run.Append(textElem);
					}

					paragraph.Append(run);
					cell.Append(paragraph);
					tableRow.Append(cell);
					// Only the first cell of each row can carry the header width and bold.
					firstRow = false;
				}

				count--;
				table.Append(tableRow);
			}

			return table;

		}
	}
}
