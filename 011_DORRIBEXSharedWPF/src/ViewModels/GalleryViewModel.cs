/*
 * Shows photo and video annotations one at a time, drawn from the project's selected measurements
 * and from unattached annotations, with wrap-around paging, plus zoom, pan and rotation for
 * photos. ReloadAnnotations rebuilds SelectedAnnotations. The navigation commands and
 * ShowAnnotationChanged then pick an entry from that list through SelectedIndex. ChangeMedia
 * builds the status text and times for the chosen entry and hands its file to SetPhoto or
 * SetVideo. Those methods set CurrentPath, whose setter and the IsExpanded override keep the base
 * class's annotation selection in step with what is shown. Photos get EXIF-based rotation, and any
 * non-zero rotation is written back into the file as a JPEG.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Rotation = System.Windows.Media.Imaging.Rotation;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class GalleryViewModel : BaseAnnotationSideBarViewModel
    {
        #region Enums

        /// <summary>
        /// The numeric values are added straight to SelectedIndex in ChangeMedia, so Previous steps
        /// back one entry, Next steps forward one, and None shows the current index again.
        /// </summary>
        protected enum MediaDirection
        {
            Previous = -1,
            None = 0,
            Next = 1
        }

        #endregion

        #region Fields

        private MediaType _currentMediaType;
        private ImageSource _currentImage;
        private bool _isCut;
        private double _zoomY;
        private double _zoomX;
        private double _zoomFactor;
        private Point _startPanPoint;
        private Point _originPanPoint;
        private Cursor _imageCursor;
        /// <summary>
        /// Quarter-turn steps indexed through CalculateIndex, so one step left of Rotate0 wraps
        /// round to Rotate270.
        /// </summary>
        private readonly List<Rotation> _rotations;
        private int _rotationIndex;
        private string _currentPath;
        private string _statusIndicator;
        /// <summary>
        /// Entries shown in the gallery, each paired with the label shown in parentheses in
        /// StatusIndicator; rebuilt by ReloadAnnotations, pruned by RemovedAnnotations and indexed
        /// by SelectedIndex.
        /// </summary>
        protected readonly List<(Annotation Annotation, string tooltip)> SelectedAnnotations;
        private ICommand _nextMediaCommand;
        private ICommand _previousMediaCommand;
        protected int SelectedIndex;
        private const float DefaultZoomFactor = 1f;
        private ICommand _rotatePhotoLeftCommand;
        private ICommand _rotatePhotoRightCommand;
        private ICommand _zoomPhotoCommand;
        private ICommand _unzoomPhotoCommand;
        private BKMediaElementMode _videoPlayerMode;
        private readonly IHelpService _helpService;
        private readonly IUnattachedAnnotationService _unattachedAnnotationService;
        private DateTime _creationDate;
        private DateTime _profileTime;
        private Point _renderTransformOrigin;
        private ICommand _clickHelpCommand;
        private string _currentVideo = string.Empty;

        #endregion

        #region Constructors

        public GalleryViewModel(IProjectService projectService, IProgramSettings programSettings, ICopyPasteService copyPasteService,
            IMvxMessenger mvxMessenger, ISaveAndLoad saveAndLoad, IHelpService helpService, IUnattachedAnnotationService unattachedAnnotationService, IPlotService plotService)
            : base(programSettings, copyPasteService, mvxMessenger, saveAndLoad, projectService, plotService, unattachedAnnotationService)
        {
            projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;

            SelectedIndex = 0;
            SelectedAnnotations = new List<(Annotation, string)>();
            _rotations = new List<Rotation>
            {
                Rotation.Rotate0,
                Rotation.Rotate90,
                Rotation.Rotate180,
                Rotation.Rotate270
            };
            _rotationIndex = 0;
            ZoomFactor = DefaultZoomFactor;
            // SelectedAnnotations must exist before this call; with the list still empty,
            // ChangeMedia takes its no-media path and blanks every displayed value.
            ChangeMedia(MediaDirection.None);
            _helpService = helpService;
            _unattachedAnnotationService = unattachedAnnotationService;
            // The service is optional here; only when it is present does a change in its
            // collection trigger a reload.
            if (_unattachedAnnotationService != null)
                _unattachedAnnotationService.CollectionChanged += UnattachedAnnotationServiceCollectionChanged;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Handles CollectionChanged of the _unattachedAnnotationService object.
        /// </summary>
        private void UnattachedAnnotationServiceCollectionChanged(object sender, EventArgs e)
        {
            // Reloads only while a project is open and active, and runs the reload on the UI
            // thread because it updates bound properties.
            if (ProjectService.CurrentProject != null && ProjectService.CurrentProject.Active)
                InvokeOnMainThread(() => ReloadAnnotations(sender, e), true);
        }

        /// <summary>
        /// Jumps to the photo or video whose file matches the message: that entry's position
        /// becomes SelectedIndex, the status text and times are rebuilt as in ChangeMedia, and the
        /// panel is expanded. Files not in SelectedAnnotations are ignored.
        /// </summary>
        protected override void ShowAnnotationChanged(ShowAnnotationMessage message)
        {
            base.ShowAnnotationChanged(message);
            (AnnotationType type, string file) = message.Annotation;
            if (type != AnnotationType.Photo && type != AnnotationType.Video)
                return;
            var selectedAnnotation = SelectedAnnotations.Where(x => x.Annotation.File.Equals(file)).ToList();
            if (!selectedAnnotation.Any())
                return;
            SelectedIndex = SelectedAnnotations.IndexOf(selectedAnnotation.First());
            // Example: the third of five entries gives "3/5 (label)", and the display time is
            // appended on a second line below.
            StatusIndicator = $"{SelectedIndex + 1}/{SelectedAnnotations.Count} ({selectedAnnotation.First().tooltip})";
            SetAnnotationTimes(selectedAnnotation.First().Annotation);
            StatusIndicator += $"\n{DisplayTime}";
            if (type == AnnotationType.Video)
                SetVideo(file);
            else if (type == AnnotationType.Photo || type == AnnotationType.Panoramic)
            {
                IReadOnlyList<MetadataExtractor.Directory> directories = ImageMetadataReader.ReadMetadata(file);
                ExifIfd0Directory exif = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
                Rotation rotation = Rotation.Rotate0;
                if (exif != null && exif.TryGetInt32(ExifIfd0Directory.TagOrientation, out int orientation))
                {
                    // EXIF orientation 6 maps to Rotate90, 3 to Rotate180 and 8 to Rotate270; any
                    // other value, or a missing tag, leaves Rotate0.
                    rotation = orientation switch
                    {
                        6 => Rotation.Rotate90,
                        3 => Rotation.Rotate180,
                        8 => Rotation.Rotate270,
                        _ => Rotation.Rotate0
                    };
                }
                SetPhoto(file, rotation);
            }
            // Through the IsExpanded override this also marks CurrentPath as selected in the base
            // class.
            IsExpanded = true;
        }

        #endregion

        #region PropertiesActions

        public ImageSource CurrentImage
        {
            get => _currentImage;
            set => SetProperty(ref _currentImage, value);
        }

        public string CurrentVideo
        {
            get => _currentVideo;
            set => SetProperty(ref _currentVideo, value);
        }

        public string StatusIndicator
        {
            get => _statusIndicator;
            set => SetProperty(ref _statusIndicator, value);
        }

        public DateTime CreationDate
        {
            get => _creationDate;
            set => SetProperty(ref _creationDate, value);
        }

        public DateTime ProfileTime
        {
            get => _profileTime;
            // A value equal to CreationDate once both are cut to whole seconds is stored as
            // DateTime.MinValue, meaning no profile time; e.g. 10:00:05.3 against a creation date
            // of 10:00:05.9 is dropped. The comparison uses the current CreationDate, so that must
            // be set first.
            set
            {
                //Quickfix to handle any existing data where annotations have been modified
                var newValue = TruncateToSeconds(value) == TruncateToSeconds(CreationDate) ? DateTime.MinValue : value;
                SetProperty(ref _profileTime, newValue);
                RaisePropertyChanged(nameof(HasProfileTime));
            }
        }

        /// <summary>
        /// True only when a profile time is stored and it differs from CreationDate at one-second
        /// precision.
        /// </summary>
        public bool HasProfileTime => _profileTime != DateTime.MinValue &&
                                      TruncateToSeconds(_profileTime) != TruncateToSeconds(_creationDate);

        /// <summary>
        /// Shown in StatusIndicator; falls back to the creation date when there is no separate
        /// profile time.
        /// </summary>
        public DateTime DisplayTime => HasProfileTime ? _profileTime : _creationDate;

        /// <summary>
        /// Drops the sub-second ticks, e.g. 12:00:05.750 becomes 12:00:05; MinValue is returned
        /// unchanged.
        /// </summary>
        private static DateTime TruncateToSeconds(DateTime value) =>
            value == DateTime.MinValue ? value : value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));

        /// <summary>
        /// Looks up localized text for the key from the text provider held in the IoC container,
        /// passing empty namespace and type names.
        /// </summary>
        private static string GetText(string key) => MvvmCross.Mvx.IoCProvider!.Resolve<MvvmCross.Localization.IMvxTextProvider>().GetText(string.Empty, string.Empty, key);

        /// <summary>
        /// CreationDate is assigned before ProfileTime because the ProfileTime setter compares
        /// against it; a profile time equal to Time is passed on as MinValue.
        /// </summary>
        private void SetAnnotationTimes(Annotation annotation)
        {
            CreationDate = annotation.Time;
            ProfileTime = annotation.Time != annotation.ProfileTime ? annotation.ProfileTime : DateTime.MinValue;
        }
        public double RotationAngle
        {
            get => _rotationAngle;
            set => SetProperty(ref _rotationAngle, value);
        }

        /// <summary>
        /// Set by SetVideo from the video's rotation metadata; it holds 90 until the first video is
        /// shown.
        /// </summary>
        private double _rotationAngle = 90;

        public BKMediaElementMode VideoPlayerMode
        {
            get => _videoPlayerMode;
            set => SetProperty(ref _videoPlayerMode, value);
        }

        public double ZoomFactor
        {
            get => _zoomFactor;
            set => SetProperty(ref _zoomFactor, value);
        }

        public double ZoomX
        {
            get => _zoomX;
            set => SetProperty(ref _zoomX, value);
        }

        public double ZoomY
        {
            get => _zoomY;
            set => SetProperty(ref _zoomY, value);
        }

        public Cursor ImageCursor
        {
            get => _imageCursor;
            set => SetProperty(ref _imageCursor, value);
        }

        public bool IsCut
        {
            get => _isCut;
            set => SetProperty(ref _isCut, value);
        }

        /// <summary>
        /// Expanding the panel marks the current media as selected in the base class and collapsing
        /// deselects it, so the selection follows the panel's visibility.
        /// </summary>
        public override bool IsExpanded
        {
            get => base.IsExpanded;
            set
            {
                base.IsExpanded = value;
                if (value)
                    AnnotationSelected(CurrentPath);
                else
                    AnnotationDeselected(CurrentPath);
            }
        }

        protected virtual void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // A change in the selected measurements changes which annotations belong in the
            // gallery, so the whole list is rebuilt.
            ReloadAnnotations(sender, e);
        }

        /// <summary>
        /// An addition of any type triggers a full rebuild.
        /// </summary>
        protected override void AddedAnnotations(object sender, AnnotationType e)
        {
            ReloadAnnotations(sender, null);
        }

        /// <summary>Reloads the gallery after annotations of the given type changed outside it.</summary>
        public void UpdateAnnotations(AnnotationType type) => AddedAnnotations(this, type);

        /// <summary>
        /// Only photo and video removals touch the gallery. Every entry with that file is removed
        /// and the current index is shown again on the UI thread. If SelectedIndex now points past
        /// the end, CalculateIndex wraps it, e.g. index 4 in a list now holding 4 entries becomes
        /// 0.
        /// </summary>
        protected override void RemovedAnnotations(object sender, (AnnotationType type, string file) e)
        {
            base.RemovedAnnotations(sender, e);

            if (e.Item1 != AnnotationType.Photo && e.Item1 != AnnotationType.Video)
                return;
            SelectedAnnotations.RemoveAll(a => a.Annotation.File == e.Item2);
            InvokeOnMainThread(() => ChangeMedia(MediaDirection.None), true);
        }

        public MediaType CurrentMediaType
        {
            get => _currentMediaType;
            set => SetProperty(ref _currentMediaType, value);
        }

        /// <summary>
        /// Commands are created on first access and the same instance is returned afterwards;
        /// navigation wraps round at both ends of the list.
        /// </summary>
        public ICommand NextMediaCommand =>
            _nextMediaCommand ??= new CommandHandler(() => ChangeMedia(MediaDirection.Next), true);

        public ICommand PreviousMediaCommand =>
            _previousMediaCommand ??= new CommandHandler(() => ChangeMedia(MediaDirection.Previous), true);

        public string CurrentPath
        {
            get => _currentPath;
            // The previous path is deselected before the new one is stored, and the new one is
            // selected only while the panel is expanded; setting the empty string, as ChangeMedia
            // does, therefore just clears the selection. AnyMedia is raised because it derives
            // from this value.
            set
            {
                AnnotationDeselected(_currentPath);
                if (IsExpanded)
                    AnnotationSelected(value);
                SetProperty(ref _currentPath, value);
                RaisePropertyChanged(nameof(AnyMedia));
            }
        }

        public bool AnyMedia => !string.IsNullOrEmpty(CurrentPath);

        /// <summary>
        /// Moves SelectedIndex by the given direction with wrap-around and shows that entry. When
        /// no video, photo or panoramic entry is left, it blanks the image, video, path, status and
        /// times. Entries of other types are skipped by recursing in the same direction (None
        /// becomes Next) with the supported-media check off, since it has already passed.
        /// </summary>
        protected void ChangeMedia(MediaDirection direction, bool checkSupportedMedia = true)
        {
            IsCut = false;
            if (checkSupportedMedia && !HasAnySupportedMedia())
            {
                CurrentImage = null;
                CurrentVideo = null;
                CurrentMediaType = MediaType.Empty;

                CurrentPath = string.Empty;
                StatusIndicator = null;
                CreationDate = DateTime.MinValue;
                ProfileTime = DateTime.MinValue;
                return;
            }

            // Example: with 3 entries, index 2 plus Next gives CalculateIndex(3, 3) = 0, and index
            // 0 plus Previous gives CalculateIndex(-1, 3) = 2.
            SelectedIndex = CalculateIndex(SelectedIndex + (int)direction, SelectedAnnotations.Count);
            var selectedAnnotation = SelectedAnnotations[SelectedIndex];
            StatusIndicator = $"{SelectedIndex + 1}/{SelectedAnnotations.Count} ({selectedAnnotation.tooltip})";
            SetAnnotationTimes(selectedAnnotation.Annotation);
            StatusIndicator += $"\n{DisplayTime}";

            // Clearing the video and path first deselects the previous media; SetPhoto or SetVideo
            // set them again. If the file is gone, the entry is deleted through the base class and
            // nothing is shown.
            CurrentVideo = string.Empty;
            CurrentPath = string.Empty;
            if (!File.Exists(selectedAnnotation.Annotation.File))
            {
                DeleteAnnotation(selectedAnnotation.Annotation.File);
                return;
            }

            if (selectedAnnotation.Annotation.Type == AnnotationType.Photo ||
                selectedAnnotation.Annotation.Type == AnnotationType.Panoramic)
            {
                // Uses the same EXIF orientation mapping as ShowAnnotationChanged before handing
                // the photo to SetPhoto.
                IReadOnlyList<MetadataExtractor.Directory> directories =
                    ImageMetadataReader.ReadMetadata(selectedAnnotation.Annotation.File);
                ExifIfd0Directory exif = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
                Rotation rotation = Rotation.Rotate0;
                if (exif != null && exif.TryGetInt32(ExifIfd0Directory.TagOrientation, out int orientation))
                {
                    rotation = orientation switch
                    {
                        6 => Rotation.Rotate90,
                        3 => Rotation.Rotate180,
                        8 => Rotation.Rotate270,
                        _ => Rotation.Rotate0
                    };
                }
                SetPhoto(selectedAnnotation.Annotation.File, rotation);
            }
            else if (selectedAnnotation.Annotation.Type == AnnotationType.Video)
                SetVideo(selectedAnnotation.Annotation.File);
            else
                ChangeMedia(direction == MediaDirection.None ? MediaDirection.Next : direction, false);
        }


        /// <summary>
        /// Resets the zoom and the rotation step, loads the bitmap with the requested rotation and
        /// publishes it as a photo.
        /// </summary>
        private void SetPhoto(string path, Rotation rotation = Rotation.Rotate0)
        {
            ResetPhotoTransform();
            var image = new BitmapImage();
            CurrentPath = path;
            // The step counter restarts at 0 because a non-zero rotation is saved into the file
            // below, so each RotateLeft or RotateRight turns one quarter step from the image on
            // disk.
            _rotationIndex = 0;
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, which lets the same path be overwritten
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.Rotation = rotation;
            image.EndInit();

            // If rotation is applied, save the image to file
            if (rotation != Rotation.Rotate0)
            {
                // A rotated image is written back over the original path as a JPEG at quality 100;
                // write errors are ignored and the rotated bitmap is still shown.
                try
                {
                    // Create a new JPEG to save
                    var encoder = new JpegBitmapEncoder { QualityLevel = 100 };
                    encoder.Frames.Add(BitmapFrame.Create(image));

                    // FileMode.Create truncates the existing file, so its contents are replaced in
                    // place.
                    using (var stream = new FileStream(path, FileMode.Create))
                    {
                        encoder.Save(stream);
                    }
                }
                catch (Exception)
                {
                }
            }

            CurrentImage = image;
            CurrentMediaType = MediaType.Photo;
        }

        /// <summary>
        /// Zero offsets with a factor of 1 is the unzoomed state that every new photo and every
        /// zoom below 1 returns to.
        /// </summary>
        private void ResetPhotoTransform()
        {
            ZoomX = 0;
            ZoomY = 0;
            ZoomFactor = DefaultZoomFactor;
        }

        /// <summary>
        /// Zooms on the presented photo with mouse delta provided by scroll wheel.
        /// </summary>
        /// <param name="delta">The amount that scroll wheel has been scrolled since the last check</param>
        /// <param name="relativePosition">The amount of pixels from left and upper border.</param>
        public void ZoomPhoto(float delta, Point relativePosition)
        {
            // The wheel delta is scaled by 1/1000, so a standard notch of 120 adds 0.12 to the
            // factor.
            var newZoomFactor = ZoomFactor + delta / 1000.0f;
            Console.WriteLine(relativePosition);
            // The content point under the cursor is computed with the old factor and offsets, then
            // the offsets are chosen so it stays under the cursor at the new factor. Example:
            // factor 1, ZoomX 0, X 100, delta 120 gives factor 1.12, zoomedX 100, and ZoomX = 100
            // − 112 = −12.
            var zoomedX = relativePosition.X * ZoomFactor + ZoomX;
            var zoomedY = relativePosition.Y * ZoomFactor + ZoomY;
            // Zooming below 1 snaps back to the unzoomed state instead of shrinking the photo.
            if (newZoomFactor < 1.0)
            {
                ResetPhotoTransform();
            }
            else
            {
                ZoomFactor = newZoomFactor;
                ZoomX = zoomedX - relativePosition.X * ZoomFactor;
                ZoomY = zoomedY - relativePosition.Y * ZoomFactor;
            }
        }

        /// <summary>
        /// Zooms on the presented photo with percentages.
        /// </summary>
        /// <param name="delta">The percentage of the zoomming.</param>
        private void ZoomPhoto(double delta)
        {
            // Keeps the centre in place: each offset moves by half of the image's growth, e.g.
            // delta 0.2 on an image 500 wide grows it by 100 and shifts ZoomX by −50. ImageWidth
            // and ImageHeight must be set beforehand.
            var newZoomFactor = ZoomFactor + delta;
            if (newZoomFactor < 1.0)
            {
                ResetPhotoTransform();
            }
            else
            {
                ZoomFactor = newZoomFactor;
                ZoomX -= delta / 2 * ImageWidth;
                ZoomY -= delta / 2 * ImageHeight;
            }
        }

        /// <summary>
        /// Panning starts only while zoomed in; the stored offsets and pointer position are what
        /// PanPhoto measures against, so this must run first.
        /// </summary>
        public void StartPhotoPan(Point startPanPoint)
        {
            if (ZoomFactor > 1.0)
            {
                ImageCursor = Cursors.Hand;
                _originPanPoint = new Point(ZoomX, ZoomY);
                _startPanPoint = startPanPoint;
            }
        }

        public void EndPhotoPan()
        {
            ImageCursor = Cursors.Arrow;
        }

        public void PanPhoto(Point position)
        {
            if (ZoomFactor > 1.0)
            {
                // The new offsets are the stored ones plus the pointer's movement since
                // StartPhotoPan, e.g. start (50, 50), pointer (70, 40) and origin (−10, 0) give
                // (10, −10).
                var delta = _startPanPoint - position;
                ZoomX = _originPanPoint.X - delta.X;
                ZoomY = _originPanPoint.Y - delta.Y;
            }
        }

        public Point RenderTransformOrigin
        {
            get => _renderTransformOrigin;
            set => SetProperty(ref _renderTransformOrigin, value);
        }

        /// <summary>
        /// Plain properties without change notification; read only by the percentage zoom.
        /// </summary>
        public double ImageWidth { get; set; }

        public double ImageHeight { get; set; }

        public ICommand RotatePhotoLeftCommand =>
            _rotatePhotoLeftCommand ??= new CommandHandler(RotateLeft, true);

        public ICommand RotatePhotoRightCommand =>
            _rotatePhotoRightCommand ??= new CommandHandler(RotateRight, true);

        /// <summary>
        /// Each press zooms in or out by 0.2 of the original size around the image centre.
        /// </summary>
        public ICommand ZoomPhotoCommand =>
            _zoomPhotoCommand ??= new CommandHandler(() => ZoomPhoto(0.2), true);

        public ICommand UnzoomPhotoCommand =>
            _unzoomPhotoCommand ??= new CommandHandler(() => ZoomPhoto(-0.2), true);

        private void SetVideo(string path)
        {
            CurrentVideo = path;
            CurrentPath = path;
            VideoPlayerMode = BKMediaElementMode.Video;
            CurrentMediaType = MediaType.Video;
            // Takes the first tag named "Rotation" in any metadata directory and reads its
            // description as a number, or uses 0 when there is none.
            IReadOnlyList<MetadataExtractor.Directory> directories = ImageMetadataReader.ReadMetadata(path);
            var rotationTag = directories.SelectMany(c => c.Tags).Where(a => a.Name == "Rotation");
            var angle = rotationTag.Any() ? Convert.ToDouble(rotationTag.First().Description) : 0;
            // Negates the angle and wraps it into 0–360, e.g. 90 becomes 270 and 0 stays 0.
            RotationAngle = ((-angle % 360) + 360) % 360;
        }

        private void RotateLeft()
        {
            // From a freshly loaded photo, −1 wraps to index 3, so Rotate270 is applied and saved;
            // SetPhoto then resets the counter to 0.
            _rotationIndex--;
            SetPhoto(_currentPath, _rotations[CalculateIndex(_rotationIndex, _rotations.Count)]);
        }

        private void RotateRight()
        {
            _rotationIndex++;
            SetPhoto(_currentPath, _rotations[CalculateIndex(_rotationIndex, _rotations.Count)]);
        }

        /// <summary>
        /// True when at least one entry is a video, photo or panoramic; ChangeMedia relies on this
        /// so it never indexes an empty list.
        /// </summary>
        private bool HasAnySupportedMedia() => SelectedAnnotations.Any(annot =>
                (annot.Annotation.Type == AnnotationType.Video || annot.Annotation.Type == AnnotationType.Photo ||
                annot.Annotation.Type == AnnotationType.Panoramic));

        /// <summary>
        /// Drops references to the image and video and marks the media type empty; the path and
        /// status text are left as they are.
        /// </summary>
        public void ReleaseResources()
        {
            CurrentImage = null;
            CurrentVideo = string.Empty;
            CurrentMediaType = MediaType.Empty;
        }

        /// <summary>
        /// Wraps any integer into 0..elementCount−1. C#'s % keeps the sign of the left operand, so
        /// −1 % 4 is −1, and adding 4 before the second % gives 3. elementCount must be positive.
        /// </summary>
        private static int CalculateIndex(int currentIndex, int elementCount)
        {
            // Fix negative numbers on modular arithmetic
            return (currentIndex % elementCount + elementCount) % elementCount;
        }

        /// <summary>
        /// Every receiver clears its own flag first and only the view model passed as e is marked,
        /// so this instance ends up true only when it is e.
        /// </summary>
        protected override void VisualizeAnnotationCutted(object sender, object e)
        {
            IsCut = false;
            if (!(e is GalleryViewModel viewModel))
                return;
            viewModel.IsCut = true;
        }

        /// <summary>
        /// Rebuilds the list. Each selected measurement contributes its photos and videos, ordered
        /// by Time and labelled with the measurement name. Unattached photos and videos follow,
        /// plus unattached panoramics whose file exists, labelled "Unattached". An out-of-range
        /// SelectedIndex restarts at 0 before the entry is shown again.
        /// </summary>
        protected override void ReloadAnnotations(object sender, EventArgs e = null)
        {
            base.ReloadAnnotations(sender, e);
            SelectedAnnotations.Clear();
            foreach (Measurement selectedMeasurement in ProjectService.SelectedMeasurements)
            {
                IOrderedEnumerable<Annotation> annotations = from a in selectedMeasurement.AnnotationsMetadata
                                                             where a.Type == AnnotationType.Video ||
                                                                   a.Type == AnnotationType.Photo
                                                             orderby a.Time
                                                             select a;
                SelectedAnnotations.AddRange(
                    annotations.Select(annotation => (annotation, selectedMeasurement.Name)).ToList());
            }

            var unattachedAnnotations = _unattachedAnnotationService.UnattachedAnnotationCollection.Where(x =>
                            (x.Type == AnnotationType.Photo || x.Type == AnnotationType.Video) || (x.Type==AnnotationType.Panoramic && File.Exists(x.File)));
            SelectedAnnotations.AddRange(unattachedAnnotations.Select(annotation => (annotation, "Unattached")).ToList());

            if (SelectedIndex >= SelectedAnnotations.Count)
                SelectedIndex = 0;

            ChangeMedia(MediaDirection.None);
        }

        /// <summary>
        /// Acts only when the sender is a gallery view model, and deletes the media that sender
        /// currently shows, which may belong to another instance.
        /// </summary>
        protected override void DeleteAnnotation(object sender)
        {
            if (!(sender is GalleryViewModel vm))
                return;
            DeleteAnnotation(vm.CurrentPath);
        }

        /// <summary>
        /// Like DeleteAnnotation, resets the time of the media shown by the sending gallery view
        /// model.
        /// </summary>
        protected override void ResetAnnotationTime(object sender)
        {
            if (!(sender is GalleryViewModel vm))
                return;
            ResetAnnotationTime(vm.CurrentPath);
        }
        #endregion
        /// <summary>
        /// Created on first access; opens the gallery help topic.
        /// </summary>
        public ICommand ClickHelpCommand => _clickHelpCommand ??= new MvxCommand(() => { _helpService.ShowHelp(HelpIdEnums.ENP_gallery_tab); });
    }
}
