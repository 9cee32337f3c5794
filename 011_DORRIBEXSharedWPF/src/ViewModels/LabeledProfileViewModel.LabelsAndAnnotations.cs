/*
 * Keeps the labelled profile plot in step with the project's selected measurements and handles
 * user interaction with the measurement labels and annotation boxes drawn on it. On a selection
 * change, all labels and annotations are cleared and rebuilt, and each annotation box the plot
 * model returns gets its mouse and touch handlers. Dragging an annotation moves its profile time,
 * clamped to its measurement's span, and tells the plot service on each move and once more on
 * release. A shared drag flag tells the release handlers whether a move happened in between.
 * Clicking a label narrows the range on a single click, or makes that measurement the sole
 * selection on a double click.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.WebBrowser;
using OxyPlot;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using OxyPlot.Axes;
using Path = System.IO.Path;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.ViewModels;
using OxyPlot.Wpf;

namespace DORRIBEX.Shared.WPF.ViewModels
{
	public partial class LabeledProfileViewModel : BaseProfileViewModel
	{
		private void ProjectServiceOnSelectedMeasurementsChanged(object sender, EventArgs eventArgs)
		{
			// Both collections are emptied before re-adding, so a measurement dropped from the
			// selection leaves nothing behind and a kept one is not drawn twice.
			LabeledProfilePlotModel.ClearMeasurementLabels();
            LabeledProfilePlotModel.ClearMeasurementAnnotations();
            foreach (var measurement in ProjectService.SelectedMeasurements)
                {
                    // MeasurementLabelBoxClicked splits its string sender into serial number, name
                    // and start time with the matching DecomposeMeasurementLabelKey, so the two
                    // key helpers must stay in step.
                    var measurementKey = OxyPlotExtensions.ComposeMeasurementLabelKey(measurement);

                    // The label text is the measurement name, a carriage return, then the short
                    // date and long time of its start.
                    LabeledProfilePlotModel.AddMeasurementLabel(
                                    measurementKey, 
                                    measurement.Name, 
                                    measurement.StartDateTimeOffset.DateTime, 
                        out var measurementLabel, 
                                    $"{measurement.MeasurementName}\r{measurement.StartDateTimeOffset.DateTime.ToShortDateString()} {measurement.StartDateTimeOffset.DateTime.ToLongTimeString()}");

                    // The plot model may return no label, so the click handler is only attached
                    // when one comes back.
                    if (measurementLabel != null)
                        measurementLabel.BoxClicked += MeasurementLabelBoxClicked;

                    foreach (var ann in measurement.AnnotationsMetadata)
                    {
						LabeledProfilePlotModel.AddMeasurementAnnotation(
						   measurement,
						   ann,
						   out var annot);
	
						if (annot != null)
						{
							annot.AnnotationClicked += AnnotationBoxClicked;
							annot.AnnotationMoved += AnnotationBoxMoved;
							annot.AnnotationReleased += AnnotationBoxReleased;
                            annot.AnnotationTouchedStarted += AnnotationBoxTouched;
                            annot.AnnotationTouchedDelta += AnnotationBoxTouchedDelta;
                            annot.AnnotationTouchedCompleted += AnnotationBoxTouchedCompleted;

                        }

						// The hook runs for every annotation, even when no box was returned for
						// it.
						AddAnnotationToProfile(ann);
                    }
                }
            // The flag is recomputed from the new selection's distinct serial numbers.
            IsMultiDeviceMeasurements = IsMultiMeasurements();
            // Passing false redraws the plot without asking OxyPlot to update its series data.
            LabeledProfilePlotModel.InvalidatePlot(false);
        }

		protected virtual void AnnotationBoxClicked(object sender, OxyMouseDownEventArgs oxyMouseDownEventArgs)
		{
			// Only a (AnnotationType, string) tuple sender is handled. Its second item is the
			// annotation's file path, which the move handlers use as the lookup key.
			if (!(sender is ValueTuple<AnnotationType, string> annotation))
				return;
			AnnotationClicked = true;
			// A click count of 2 is passed on as the double-click flag of the message.
			ShowAnnotationMessage.PublishShowAnnotationMessage(this, oxyMouseDownEventArgs.ClickCount == 2, annotation);
            // Marking the event handled keeps the plot from also processing the press.
            oxyMouseDownEventArgs.Handled = true;
        }

		protected virtual void AnnotationBoxMoved(object sender, OxyMouseEventArgs args)
        {
            if (!(sender is ValueTuple<AnnotationType, string>))
                return;
            var annotation = ((AnnotationType, string))sender;
            // Only the X coordinate is used. It is mapped from screen to data space and read as a
            // date, so vertical drag movement is ignored.
            var dragPoint = PlotModel.InverseTransform(args.Position);
            var dragDate = DateTimeAxis.ToDateTime(dragPoint.X);
			// Set so the release handler knows that a drag happened, not just a click.
			_annotationWasDragged = true;
			MoveAnnotation(annotation.Item2, dragDate);
            args.Handled = true;
        }

		protected virtual void AnnotationBoxReleased(object sender, OxyMouseEventArgs args)
		{
            if (!(sender is ValueTuple<AnnotationType, string>))
                return;
            // A press and release with no move in between reports no completion.
            if (!_annotationWasDragged)
			{
				args.Handled = true;
				return;
			}
            // The flag is reset before reporting, so the next press starts clean.
            _annotationWasDragged = false;
            var annotation = ((AnnotationType, string))sender;
			var dragPoint = PlotModel.InverseTransform(args.Position);
			var dragDate = DateTimeAxis.ToDateTime(dragPoint.X);
			// The completion date is taken from the release position itself, not from the last
			// value MoveAnnotation stored.
			_plotService.AnnotationMoveWasCompleted(annotation.Item2, dragDate);
            args.Handled = true;
        }

        protected virtual void AnnotationBoxTouched(object sender, OxyTouchEventArgs args)
        {
            if (!(sender is ValueTuple<AnnotationType, string> annotation))
                return;
            AnnotationClicked = true;
            // this will not work if we get double tap
            ShowAnnotationMessage.PublishShowAnnotationMessage(this, false, annotation);
            args.Handled = true;
        }

        /// <summary>
        /// This is the touch counterpart of AnnotationBoxMoved and follows the same steps.
        /// </summary>
        protected virtual void AnnotationBoxTouchedDelta(object sender, OxyTouchEventArgs args)
        {
            if (!(sender is ValueTuple<AnnotationType, string>))
                return;
            var annotation = ((AnnotationType, string))sender;
            var dragPoint = PlotModel.InverseTransform(args.Position);
            var dragDate = DateTimeAxis.ToDateTime(dragPoint.X);
            _annotationWasDragged = true;
            MoveAnnotation(annotation.Item2, dragDate);
            args.Handled = true;
        }

        /// <summary>
        /// This is the touch counterpart of AnnotationBoxReleased and follows the same steps.
        /// </summary>
        protected virtual void AnnotationBoxTouchedCompleted(object sender, OxyTouchEventArgs args)
        {
            if (!(sender is ValueTuple<AnnotationType, string>))
                return;
            if (!_annotationWasDragged)
            {
                args.Handled = true;
                return;
            }
            _annotationWasDragged = false;
            var annotation = ((AnnotationType, string))sender;
            var dragPoint = PlotModel.InverseTransform(args.Position);
            var dragDate = DateTimeAxis.ToDateTime(dragPoint.X);
            _plotService.AnnotationMoveWasCompleted(annotation.Item2, dragDate);
            args.Handled = true;
        }

		
		/// <summary>
		/// The first selected measurement with an annotation whose File equals the path exactly is
		/// used. The date is then clamped to that measurement's span: for a measurement from 10:00
		/// to 10:30, a drag to 10:45 stores 10:30 and a drag to 09:50 stores 10:00.
		/// </summary>
		private void MoveAnnotation(string annotPath, DateTime dragDate)
		{
			Annotation annotation = null;
			Measurement annotationMeasurement = null;
			foreach (var measurement in _projectService.SelectedMeasurements)
			{
				var annot = measurement.AnnotationsMetadata.FirstOrDefault(annot => annot.File == annotPath);
				if (annot == null)
					continue;

				annotation = annot;
				annotationMeasurement = measurement;
				break;
			}

			// With an unknown path, nothing is changed and the project is not marked dirty.
			if (annotation == null)
				return;
			if (dragDate < annotationMeasurement.StartDateTimeOffset.DateTime)
				dragDate = annotationMeasurement.StartDateTimeOffset.DateTime;
			else if (dragDate > annotationMeasurement.EndDateTimeOffset.DateTime)
				dragDate = annotationMeasurement.EndDateTimeOffset.DateTime;
			annotation.ProfileTime = dragDate;
			
			// The plot service is notified, and the project is then flagged as having unsaved
			// changes.
			_plotService.AnnotationWasMoved(annotPath, dragDate);

            ProjectService.CurrentProject.IsDirty = true;
        }

		/// <summary>
		/// Looks up the drawn box by path and moves it to the new date. The plot is redrawn even
		/// when no box matches.
		/// </summary>
		private void UpdateAnnotationTime(object sender, AnnotationMovedEventArgs args)
		{
			var profileAnnotation = LabeledProfilePlotModel.FindProfileAnnotationByPath(args.AnnotPath);
			if (profileAnnotation != null)
				profileAnnotation.UpdatePosition(args.DragDate);
			LabeledProfilePlotModel.InvalidatePlot(false);
		}


		protected void AnnotationAddedToMeasurement(object sender, AnnotationAddedToMeasuremnetEventArgs args)
		{
			foreach (var measurement in _projectService.SelectedMeasurements)
			{
				// Only file names are compared, not full paths, so the same file in another
				// directory still matches. The first matching measurement wins, and the method
				// returns after it.
				var annotation = measurement.AnnotationsMetadata.FirstOrDefault(x => Path.GetFileName(x.File) == Path.GetFileName(args.AnnotPath));
				if (annotation != null)
				{

					LabeledProfilePlotModel.AddMeasurementAnnotation(
						measurement,
						annotation,
						out var annot);

					if (annot != null)
					{
						annot.AnnotationClicked += AnnotationBoxClicked;
						annot.AnnotationMoved += AnnotationBoxMoved;
						annot.AnnotationReleased += AnnotationBoxReleased;
						annot.AnnotationTouchedStarted += AnnotationBoxTouched;
                        annot.AnnotationTouchedDelta += AnnotationBoxTouchedDelta;
                        annot.AnnotationTouchedCompleted += AnnotationBoxTouchedCompleted;
                    }

					AddAnnotationToProfile(annotation);
					// The range is reset to the start of the measurement that owns the new
					// annotation.
					_plotService.RemoveRangeAndSetStartAndEnd(measurement.StartDateTimeOffset.DateTime, false);
					PlotModel.InvalidatePlot(false);
					return;
				}
			}
		}

		protected virtual void MeasurementLabelBoxClicked(object sender, OxyMouseDownEventArgs oxyMouseDownEventArgs)
		{
			// This flag is also set for label clicks, not only annotation clicks.
			AnnotationClicked = true;


			var (serial, name, starTime) = OxyPlotExtensions.DecomposeMeasurementLabelKey((string) sender);

			// All three key parts must match. A label whose measurement has since left the
			// selection does nothing.
			var clickedMeasurement = ProjectService.SelectedMeasurements.FirstOrDefault(x => x.Name == name && x.SerialNumber == serial && x.StartDateTimeOffset.DateTime == starTime);

			if (clickedMeasurement == null)
				return;

			if (oxyMouseDownEventArgs.ClickCount == 2)
				TriggerDoubleClick(clickedMeasurement);
			else
				TriggerSingleClick(clickedMeasurement);
		}

		private void TriggerSingleClick(Measurement clickedMeasurement)
		{
			// A single click narrows the overview to the measurement's span and leaves the
			// selection as it is.
			PlotService.SetOverviewRange(clickedMeasurement.StartDateTimeOffset.DateTime, clickedMeasurement.EndDateTimeOffset.DateTime);
			_messenger.Publish(new SelectedMeasurementRangeMessage(this, clickedMeasurement));
		}

		private void TriggerDoubleClick(Measurement clickedMeasurement)
		{
			// A double click replaces the whole selection with the clicked measurement before
			// announcing it. Here the messenger is resolved from the IoC container rather than
			// taken from the field.
			ProjectService.SelectedMeasurements.Clear();
			ProjectService.SelectedMeasurements.Add(clickedMeasurement);

			var messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
			messenger.Publish(new SelectedMeasurementMessage(this, clickedMeasurement));
			PlotService.RemoveRangeAndSetStartAndEnd(clickedMeasurement.StartDateTimeOffset.DateTime);
		}


		protected override void DoubleTap(object eventArgs)
		{
			// The Y axis is autoscaled only when the double tap lands on it. Other events and
			// positions are ignored.
			if (eventArgs is OxyMouseEventArgs args &&
			    PlotModel.IsYAxisHit(args.Position))
				PlotModel.AutoScaleYAxis();
		}

		private void AnnotationSelected(AnnotationSelectedMessage message)
		{
			LabeledProfilePlotModel.SelectProfilAnnotation(message.AnnotationPath);
			PlotModel.InvalidatePlot(false);
		}

		private void ClickAnalyze(ClickAnalyzeMessage message)
		{
			// Only a MainProfileViewModel instance runs a search, and only when the message is
			// neither cancelled nor done. Tonality runs the FFT tone search, and every other
			// search type runs the fast impulsivity search.
			if (this is MainProfileViewModel && !message.Cancel && !message.Done)
			{
					if (PlotService.ProfileSearchType == SearchTypes.Tonality)
						DoFFTToneSearch();
					else
						DoFastImpulsivitySearch();
			}
		}


		private void AnnotationDeselected(AnnotationDeselectedMessage message)
		{
			LabeledProfilePlotModel.DeselectProfileAnnotation(message.AnnotationPath);
			PlotModel.InvalidatePlot(false);
		}

		private void CopyPlotSVG()
		{
			LabeledProfilePlotModel.SvgCopyAnnotations(PlotModel);
		}

		public virtual BitmapSource ExportPlotModel(int width, int height)
		{
			return LabeledProfilePlotModel.ExportBitmap(PlotModel, width, height);
		}

		public virtual string ExportSvgPlotModel(int width, int height)
		{
			return LabeledProfilePlotModel.ExportSvg(PlotModel, width, height);
		}

		/// <summary>
		/// Empty here, so annotations are only drawn on the plot unless a subclass overrides this.
		/// </summary>
		protected virtual void AddAnnotationToProfile(Annotation annot)
		{
		}
		/// <summary>
		/// Raising the change for "LocalizableString" makes bindings re-read the translated texts.
		/// </summary>
		private void OnLocalizationChanged(object sender, EventArgs args) => RaisePropertyChanged("LocalizableString");



		private bool IsMultiMeasurements()
		{
			// A measurement without an instrument gives a null serial, which counts as its own
			// value. Serials A, A and null give 2 distinct values, so the result is true.
			var measurementSerialNumbers = ProjectService.SelectedMeasurements.Select(x => x.InstrumentName?.SerialNumber).Distinct();
			return measurementSerialNumbers.Count() > 1;
		}

		private bool IsNotPlaying() => PlotService.IsPlaying == false;

	}
}
