/*
 * Places one marker on a time-based OxyPlot chart: a teal vertical line on the "dBAxis" axis and a
 * 20 x 20 icon beside its top. The icon is an embedded SVG rendered to PNG. Which file is used
 * depends on the annotation type, the Selected flag and dark mode. Note markers also show the text
 * of their note file as a tooltip. Mouse and touch events of the icon are raised again through
 * this class's own events, with the (AnnotationType, file path) tuple as sender, so subscribers
 * cast the sender to that tuple.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using Microsoft.ApplicationInsights;
using MvvmCross;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using Svg;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Drawing;

namespace DORRIBEX.Shared.WPF.Models;

public class ProfileAnnotation
{
    public LineAnnotation LineAnnotation { get; }
    public ImageAnnotation ImageAnnotation { get; }
    public string Id { get; }
    public string AnnotationPath { get; }
    /// <summary>
    /// Chooses the icon family and whether a tooltip is read. It is assigned before the first
    /// SetImageSVGAndTooltip call in the constructor.
    /// </summary>
    private readonly AnnotationType _annotationType;
    private bool _selected;
    /// <summary>
    /// Press position of the current gesture. It becomes null once a drag starts or the button is
    /// released, and from then on every move is forwarded.
    /// </summary>
    private ScreenPoint? _mouseDownPosition;
    /// <summary>
    /// Distance in screen units that a move must reach from the press point before it counts as a
    /// drag. For example, a move 0.6 units away is ignored and one 1.0 away is forwarded.
    /// </summary>
    private const double DragThreshold = 1.0;
    /// <summary>
    /// True from a right-button press until the next release. While it is set, moves are not
    /// forwarded as drags.
    /// </summary>
    private bool _isRightClickEvent;

    public bool Selected
    {
        get
        {
            return _selected;
        }
        set
        {
            // Every assignment re-renders the icon, even one of the same value, because selected
            // icons come from separate "...Selected.svg" files.
            _selected = value;
            SetImageSVGAndTooltip();
        }
    }

    public event EventHandler<OxyMouseDownEventArgs> AnnotationClicked;
    public event EventHandler<OxyMouseEventArgs> AnnotationMoved;
    public event EventHandler<OxyMouseEventArgs> AnnotationReleased;
    public event EventHandler<OxyTouchEventArgs> AnnotationTouchedStarted;
    public event EventHandler<OxyTouchEventArgs> AnnotationTouchedDelta;
    public event EventHandler<OxyTouchEventArgs> AnnotationTouchedCompleted;

    /// <summary>
    ///     Constructor for class ProfileAnnotation
    /// </summary>
    /// <param name="id">unique ID of the annotation</param>
    /// <param name="annotationType"> The type of this annotation</param>
    /// <param name="annotationFile"> The file name of the file associated with this annotation</param>
    /// <param name="x">The x coordinate  where to place this annotation</param>
    /// <param name="y">The y coordinate  where to place this annotation</param>
    /// <param name="iconxvalue">The x coordinate where to place the annotation with an offset </param>
    public ProfileAnnotation(string id, AnnotationType annotationType, string annotationFile, double x, double y, double iconxvalue)
    {
        // Re-renders the icon whenever the theme mode changes, so an unselected marker switches
        // between its normal and "Gray" file.
        ProgramSettings.Instance.ThemeModeChanged += (s, e) => {
            SetImageSVGAndTooltip();
        };
        Id = id;
        AnnotationPath = annotationFile;

        //Vertical annotation with round image in top
        LineAnnotation = new LineAnnotation()
        {
            Type = LineAnnotationType.Vertical,
            X = x,
            Color = BKColors.Teal.ToOxyColor(),
            LineStyle = LineStyle.Solid,
            StrokeThickness = 1,
            YAxisKey = "dBAxis"
        };

        // The icon's left edge sits at iconxvalue and its top at y, both in data units. Its size
        // stays at 20 screen units whatever the zoom.
        ImageAnnotation = new BkImageAnnotation
        {
            X = new PlotLength(iconxvalue, PlotLengthUnit.Data),
            Y = new PlotLength(y, PlotLengthUnit.Data),
            Height = new PlotLength(20, PlotLengthUnit.ScreenUnits),
            Width = new PlotLength(20, PlotLengthUnit.ScreenUnits),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0.5,
            YAxisKey = "dBAxis"
        };

        // The type must be stored before this call, because the icon lookup switches on it.
        _annotationType = annotationType;
        SetImageSVGAndTooltip();

        ImageAnnotation.MouseDown += (sender, args) =>
        {
            // Right click => remove()
            // left click => select() + unselect others
            if (args.ChangedButton == OxyMouseButton.Right)
                _isRightClickEvent = true;

            _mouseDownPosition = args.Position;
            // The press position is stored before subscribers run, so it is in place for the move
            // events that follow.
            AnnotationClicked?.Invoke((annotationType, annotationFile), args);
        };
        ImageAnnotation.MouseMove += (sender, args) =>
        {
            // Moves still within DragThreshold of the press point are dropped, and so is every
            // move during a right-click gesture.
            if ((_mouseDownPosition.HasValue &&
                args.Position.DistanceTo(_mouseDownPosition.Value) < DragThreshold) ||
                _isRightClickEvent)
                return;
            // Clearing the press point makes later moves skip the distance test for the rest of
            // the drag.
            _mouseDownPosition = null;
            AnnotationMoved?.Invoke((annotationType, annotationFile), args);
        };
        ImageAnnotation.MouseUp += (sender, args) =>
        {
            // A release ends both the right-click state and the drag state before subscribers are
            // told.
            _isRightClickEvent = false;
            _mouseDownPosition = null;
            AnnotationReleased?.Invoke((annotationType, annotationFile), args);
        };
        ImageAnnotation.TouchStarted += (sender, args) => AnnotationTouchedStarted?.Invoke((annotationType, annotationFile), args);
        ImageAnnotation.TouchDelta += (sender, args) => AnnotationTouchedDelta?.Invoke((annotationType, annotationFile), args);
        ImageAnnotation.TouchCompleted += (sender, args) => AnnotationTouchedCompleted?.Invoke((annotationType, annotationFile), args);
    }

    /// <summary>
    /// Reads the embedded resource "DORRIBEX.Shared.WPF.Resources.Svg." + fileName and rasterises
    /// it with the Svg library. It stamps the bitmap at 150 dpi and re-encodes it as PNG bytes,
    /// which is the form OxyImage receives here. As a side effect it records fileName as the
    /// annotation's ImageName.
    /// </summary>
    public static OxyImage GetImageSVG(string fileName, BkImageAnnotation ImageAnnotation)
    {
        OxyImage _image;
        var assembly = Assembly.GetExecutingAssembly();
        var resourceStream = assembly.GetManifestResourceStream(
            "DORRIBEX.Shared.WPF.Resources.Svg." + fileName);

        var svgDocument = SvgDocument.Open<SvgDocument>(resourceStream);
        svgDocument.ShapeRendering = SvgShapeRendering.Auto;
        var bitmap = svgDocument.Draw();
        var svgInBytes = Encoding.UTF8.GetBytes(svgDocument.ToString());

        //WORKAROUND
        using (MemoryStream ms = new MemoryStream())
        {
            bitmap.SetResolution(150, 150);
#pragma warning disable CA1416 // Validate platform compatibility
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
#pragma warning restore CA1416 // Validate platform compatibility
            svgInBytes = ms.ToArray();
            _image = new OxyImage(svgInBytes);
        }

        ImageAnnotation.ImageName = fileName;

        return _image;
    }

    private static string ReadNote(string filePath)
    {
        // A missing note file gives an empty tooltip instead of an exception.
        return File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
    }

    public void RefreshThemeIcon()
    {
        SetImageSVGAndTooltip();
    }

    private void SetImageSVGAndTooltip()
    {
        OxyImage _image;
        string tooltip = "";
        // Dark mode picks the "Gray" variant, but only for unselected icons. For example, a
        // selected note always uses noteSelected.svg, while an unselected note in dark mode uses
        // noteGray.svg.
        var suffix = BKApp.IsInDarkMode ? "Gray" : "";

        switch (_annotationType)
        {
            case AnnotationType.Picture:
                _image = Selected ? GetImageSVG("cameraSelected.svg", (BkImageAnnotation)ImageAnnotation) : GetImageSVG("camera" + suffix + ".svg", (BkImageAnnotation)ImageAnnotation);
                break;
            case AnnotationType.SmartPhoneVideo:
                _image = Selected ? GetImageSVG("videoSelected.svg", (BkImageAnnotation)ImageAnnotation) : GetImageSVG("video" + suffix + ".svg", (BkImageAnnotation)ImageAnnotation);
                break;
            case AnnotationType.Note:
                _image = Selected ? GetImageSVG("noteSelected.svg", (BkImageAnnotation)ImageAnnotation) : GetImageSVG("note" + suffix + ".svg", (BkImageAnnotation)ImageAnnotation);
                // Only notes get a tooltip, and the text is read from disk again on every refresh,
                // including theme changes.
                tooltip = ReadNote(AnnotationPath) ?? "";
                break;
            case AnnotationType.LiveSound:
                _image = Selected ? GetImageSVG("voiceSelected.svg", (BkImageAnnotation)ImageAnnotation) : GetImageSVG("voice" + suffix + ".svg", (BkImageAnnotation)ImageAnnotation);
                break;
            // Any other type falls back to the camera icons.
            default:
                _image = Selected ? GetImageSVG("cameraSelected.svg", (BkImageAnnotation)ImageAnnotation) : GetImageSVG("camera" + suffix + ".svg", (BkImageAnnotation)ImageAnnotation);
                break;
        }
        ImageAnnotation.ImageSource = _image;
        ImageAnnotation.ToolTip = tooltip;
    }

    /// <summary>
    ///     UpdatePosition
    /// </summary>
    /// <param name="newTime">this is the new datetime of the annotation</param>
    public void UpdatePosition(DateTime newTime)
    {
        // The time is turned into OxyPlot's numeric date value and moves the line and the icon
        // together. The icon's left edge now sits on the line, so the offset given as iconxvalue
        // in the constructor is not kept.
        var newLocation = DateTimeAxis.ToDouble(newTime);
        LineAnnotation.X = newLocation;
        ImageAnnotation.X = new PlotLength(newLocation, PlotLengthUnit.Data);
    }
}
