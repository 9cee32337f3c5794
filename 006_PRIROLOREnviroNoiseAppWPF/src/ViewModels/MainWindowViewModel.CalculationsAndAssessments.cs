/*
 * Lets the user reorganise calculations and assessments from a context menu. It can nest one
 * calculation inside another, duplicate a calculation under a new number, start a new assessment
 * from a calculation, or add a calculation to an existing assessment. The context-menu command
 * builds the menu items from the current project and tags each one with a target Calculation, a
 * target Assessment or a header string; the click handlers dispatch on that tag. A change is
 * refused with a warning when it would bring into an assessment a calculation using a measurement
 * whose AllowAssessments is false. Measurements are matched by the last segment of their folder
 * path against the calculation's MeasurementGuids. Selecting an assessment pushes it into the
 * assessment child view models and switches the main tab.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using Cheesebaron.MvxPlugins.DeviceInfo;
using DevExpress.Mvvm;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OxyPlot;
using FontWeights = System.Windows.FontWeights;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using DORRIBEX.Shared.Core.Models.Settings;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        // Calculations cannot be moved (nested) into calculations of other types (Analysis|Excess).
        // They also cannot be moved into Assessments.
        //
        //  MenuHeader                - Marks the start for Calculations|Assessments|...
        //      MenuItem
        //          DataContext
        //          SignalList.Tag    - 'this' Calculation|Assessment to be extended
        //
        private void CalculationPartContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var sourceCalculation = SelectedCalculation; // The one to be inserted into another one (the selected item at the header context menu).

            // The sender's Tag decides the action; the as casts yield null for tags of another
            // type, so control falls through to the string-tag checks.
            MenuItem menuItem = (sender as MenuItem);
            var targetCalculation = (menuItem?.Tag as Calculation);

            // A Calculation tag needs a selected source as well; without one nothing happens,
            // because a Calculation tag never matches the string checks below.
            if (sourceCalculation != null && targetCalculation != null)
            {
                // Refused only when both hold: the target already belongs to some assessment, and
                // the source draws on a measurement not allowed in assessments. Example: target ID
                // 3 appears in an assessment's CalculationParts and the source lists folder name
                // "M1", whose measurement has AllowAssessments false, so the warning shows and
                // nothing moves.
                if (_projectService.CurrentProject.Assessments.Any(a => a.CalculationParts.Contains(targetCalculation.ID)) &&
                    _projectService.CurrentProject.Measurements.Any(m => sourceCalculation.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments))
                {
                    EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "AssessmentLicenseRequired"), _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                else
                {
                    // The flag keeps the source off root-level listings; the context menu, for
                    // instance, only offers calculations where it is false.
                    sourceCalculation.IsPartOfAnotherCalculation = true;
                    targetCalculation.Add(sourceCalculation);

                    // Reactivate the orphaned calculations at root level. Only necessary in case a calculation with parts was moved in another.
                    if (sourceCalculation == SelectedVisibleCalculation)
                    {
                        // Only a source that had parts needs this: clearing its part list below
                        // would leave those parts with no parent unless another calculation still
                        // refers to them.
                        if (sourceCalculation.CalculationParts.Any())
                        {
                            // ToList fixes the orphan set before the source's part list is
                            // cleared, so the later Clear cannot change what was collected.
                            var orphanedPartIds = sourceCalculation.CalculationParts.Where(partId => !IsReferencedByAnyOtherCalculation(partId, sourceCalculation)).ToList();
                            // Example: source parts [7, 8, 9], where 8 is still referenced
                            // elsewhere, give orphans [7, 9]; 7 becomes a root calculation and 9
                            // is added to 7's parts.
                            if (orphanedPartIds.Any())
                            {
                                // Promote the first to a root calculation and re-link the rest as its parts.
                                var first = _projectService.CurrentProject.Calculations.First(c => c.ID == orphanedPartIds.First());
                                // First throws InvalidOperationException when no project
                                // calculation has that ID, so every part ID is expected to resolve
                                // to a calculation.
                                first.IsPartOfAnotherCalculation = false;
                                // Skip(1) avoids adding the promoted calculation to its own part
                                // list.
                                foreach (var id in orphanedPartIds.Skip(1))
                                    first.CalculationParts.Add(id);
                            }

                            // Cleared whenever the source had parts, orphaned or not; parts still
                            // referenced elsewhere stay reachable through their other parents.
                            sourceCalculation.CalculationParts.Clear();
                        }
                    }
                    else
                    {
                        // The source is not the visible calculation here, so it is treated as one
                        // of its parts and detached from it, because it now lives under the
                        // target.
                        SelectedVisibleCalculation.CalculationParts.Remove(sourceCalculation.ID);
                    }

                    // Clearing the selection after the tree changed means no view keeps showing a
                    // calculation whose position has changed.
                    SelectedVisibleCalculation = null;

                    RaisePropertyChanged(nameof(Calculations)); // Reset the calculation list.
                    // Both lists are raised because the nesting change affects the full list and
                    // the visible list.
                    RaisePropertyChanged(nameof(VisibleCalculations));
                }
            }
            else if ((menuItem?.Tag as string) == "CreateNewCalculation")
            {
                // The bold "Calculations" header carries this tag, so clicking it duplicates the
                // selected calculation rather than nesting it.
                if (sourceCalculation != null)
                {
                    // The new number is one above the highest existing Number, e.g. 2, 5 and 4
                    // give 6; an empty project gives 1.
                    var nextNumber = (_projectService.CurrentProject.Calculations.Count > 0 ? _projectService.CurrentProject.Calculations.Max(c => c.Number) : 0) + 1;
                    var copyCount = 1;
                    var baseName = sourceCalculation.Name;
                    // Names are made unique by a counted suffix: with "Road (1)" already taken,
                    // the loop moves on to "Road (2)".
                    var uniqueName = $"{baseName} ({copyCount})";
                    while (_projectService.CurrentProject.Calculations.Any(c => c.Name == uniqueName))
                        uniqueName = $"{baseName} ({++copyCount})";

                    // MeasurementGuids and MarkerSetup get new lists, so adding or removing
                    // entries on the copy leaves the source's lists unchanged; the other
                    // properties are assigned directly from the source.
                    var newCalculation = new Calculation
                    {
                        Name = uniqueName,
                        Number = nextNumber,
                        Color = sourceCalculation.Color,
                        FFTSpectrum = sourceCalculation.FFTSpectrum,
                        MeasurementGuids = sourceCalculation.MeasurementGuids?.ToList(),
                        CalculationType = sourceCalculation.CalculationType,
                        CalculationSetup = sourceCalculation.CalculationSetup,
                        SpectrumParameterName = sourceCalculation.SpectrumParameterName,
                        Penalty = sourceCalculation.Penalty,
                        ZoomEndTime = sourceCalculation.ZoomEndTime,
                        ZoomStartTime = sourceCalculation.ZoomStartTime,
                        SelectedImpulseStartTime = sourceCalculation.SelectedImpulseStartTime,
                        FastLogging = sourceCalculation.FastLogging,
                        AnalysisResult = sourceCalculation.AnalysisResult,
                        TonesOverTime = sourceCalculation.TonesOverTime,
                        Frequencies = sourceCalculation.Frequencies,
                        IsPartOfAnotherCalculation = false,
                        MarkerSetup = new List<MarkerDefinition>(sourceCalculation.MarkerSetup),
                        BackgroundLevel = sourceCalculation.BackgroundLevel,
                        BackgroundSumMethod = sourceCalculation.BackgroundSumMethod,
                        SpecificLevel = sourceCalculation.SpecificLevel,
                        StatusColor = sourceCalculation.StatusColor,
                        StatusText = sourceCalculation.StatusText,
                        Duration = sourceCalculation.Duration
                    };
                    // Markers are looked up by name in the new list, so they point at its entries;
                    // when no name matches the result is null.
                    newCalculation.Marker = newCalculation.MarkerSetup.FirstOrDefault(m => m.Name == sourceCalculation.MarkerName);
                    newCalculation.ResidualMarker = newCalculation.MarkerSetup.FirstOrDefault(m => m.Name == sourceCalculation.ResidualMarkerName);

                    _projectService.CurrentProject.Calculations.Add(newCalculation);
                    // Marking the project dirty records the added calculation as an unsaved
                    // change.
                    _projectService.CurrentProject.IsDirty = true;

                    // Copy the permanent marker folder for this calc
                    CopyDirectory(CalculationMarkerStore.GetCalculationFolder(_projectService.CurrentProject, sourceCalculation), CalculationMarkerStore.GetCalculationFolder(_projectService.CurrentProject, newCalculation));

                    // Raising both properties lets the bound lists pick up the new calculation.
                    RaisePropertyChanged(nameof(Calculations));
                    RaisePropertyChanged(nameof(VisibleCalculations));
                }
            }
        }

        /// <summary>
        /// Recreates the source folder tree under target, keeping relative paths and overwriting
        /// same-named files. If the source folder does not exist, enumeration throws
        /// DirectoryNotFoundException.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            // The target is created even when the source is empty, so it always exists after a
            // successful call.
            Directory.CreateDirectory(target);
            // Directories are created before any file is copied, so every destination folder
            // exists when File.Copy runs.
            foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
            // Overwrite is true, so files already in the target are replaced rather than raising
            // IOException.
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), true);
        }

        /// <summary>
        /// Created on first access and cached in the field, so the same command instance is bound
        /// every time; its parameter is ignored.
        /// </summary>
        public ICommand CalculationContextMenuOpeningCommand => _calculationContextMenuOpeningCommand ?? (_calculationContextMenuOpeningCommand = new MvxCommand<object>(
                                                                                                               e =>
                                                                                                               {
                                                                                                                   var selectedCalc = SelectedVisibleCalculation;

                                                                                                                   // With no selected calculation the menu list is not
                                                                                                                   // rebuilt, and the previous
                                                                                                                   // InsertIntoCalculationList stays bound.
                                                                                                                   if (selectedCalc != null)
                                                                                                                   {
                                                                                                                       // Collect Calculations and Assessments active to which the selected calculation could be moved to.
                                                                                                                       //
                                                                                                                       //  Calculations and Assessments are separated by a menu item. so user
                                                                                                                       //  get a better understanding what target there are moving to.
                                                                                                                       //
                                                                                                                       //  Menu
                                                                                                                       //      header            - 'Calculations'
                                                                                                                       //      <target>+
                                                                                                                       //          header        - name of calculation
                                                                                                                       //      header            - 'Assessment'
                                                                                                                       //      <target>+
                                                                                                                       //          header        - name of project
                                                                                                                       var insertIntoCalculationList = new List<MenuItem>();

                                                                                                                       #region Create calculations

                                                                                                                       // Calculations header
                                                                                                                       var calculationsHeaderMenuItem = new MenuItem
                                                                                                                                                        {
                                                                                                                                                            Header     = _textProvider.GetText("", "", "Calculations"),
                                                                                                                                                            Tag        = "CreateNewCalculation",
                                                                                                                                                            IsCheckable = false,
                                                                                                                                                            FontWeight = FontWeights.Bold,
                                                                                                                                                        };

                                                                                                                       // The header uses the same handler as the targets;
                                                                                                                       // its string tag sends the click to the duplicate
                                                                                                                       // branch.
                                                                                                                       calculationsHeaderMenuItem.Click += CalculationContextMenuItem_Click;
                                                                                                                       insertIntoCalculationList.Add(calculationsHeaderMenuItem);

                                                                                                                       // Individual calculations
                                                                                                                       foreach (var calculation in _projectService.CurrentProject.Calculations.Where(c => !c.IsPartOfAnotherCalculation))
                                                                                                                       {
                                                                                                                           // The selected calculation is skipped so it is never
                                                                                                                           // offered as a target for nesting into itself.
                                                                                                                           if (calculation == selectedCalc)
                                                                                                                               continue;

                                                                                                                           var calculationMenuItem = new MenuItem();
                                                                                                                           // Header shows ID then name, e.g. "4 Road".
                                                                                                                           calculationMenuItem.Header = $"{calculation.ID} {calculation.Name}";
                                                                                                                           calculationMenuItem.Tag = calculation;
                                                                                                                           // Incompatible targets are still listed but
                                                                                                                           // disabled; the compatibility rule is
                                                                                                                           // Calculation.AreCalculationsCompatible, given the
                                                                                                                           // whole calculation list.
                                                                                                                           calculationMenuItem.IsEnabled = Calculation.AreCalculationsCompatible(calculation, selectedCalc, _projectService.CurrentProject.Calculations);
                                                                                                                           calculationMenuItem.IsCheckable = false;
                                                                                                                           calculationMenuItem.Click += CalculationContextMenuItem_Click;
                                                                                                                           insertIntoCalculationList.Add(calculationMenuItem);
                                                                                                                       }

                                                                                                                       #endregion

                                                                                                                       #region Create Assessments

                                                                                                                       // Assessments header
                                                                                                                       var assessmentsHeaderMenuItem = new MenuItem
                                                                                                                                                       {
                                                                                                                                                           Header     = _textProvider.GetText("", "", "Assessments"),
                                                                                                                                                           Tag        = "CreateNewAssessment",
                                                                                                                                                           IsCheckable = false,
                                                                                                                                                           FontWeight = FontWeights.Bold,
                                                                                                                                                       };

                                                                                                                       // The header's "CreateNewAssessment" tag makes a
                                                                                                                       // click start a new assessment from the selection.
                                                                                                                       assessmentsHeaderMenuItem.Click += CalculationContextMenuItem_Click;
                                                                                                                       insertIntoCalculationList.Add(assessmentsHeaderMenuItem);

                                                                                                                       // Individual assessments.
                                                                                                                       foreach (var assessment in _projectService.CurrentProject.Assessments)
                                                                                                                       {
                                                                                                                           // Assessment items are tagged with the Assessment
                                                                                                                           // itself, which the handler's final else branch
                                                                                                                           // picks up.
                                                                                                                           var assessmentMenuItem = new MenuItem();
                                                                                                                           assessmentMenuItem.Header = $"{assessment.ID} {assessment.Name}";
                                                                                                                           assessmentMenuItem.Tag = assessment;
                                                                                                                           assessmentMenuItem.IsEnabled = !assessment.CalculationParts.Contains(selectedCalc.ID); // Cannot insert into *this* Assessment.
                                                                                                                           assessmentMenuItem.IsCheckable = false;
                                                                                                                           assessmentMenuItem.Click += CalculationContextMenuItem_Click;
                                                                                                                           insertIntoCalculationList.Add(assessmentMenuItem);
                                                                                                                       }

                                                                                                                       #endregion

                                                                                                                       // The list is assigned whole, so the binding sees
                                                                                                                       // one property change rather than individual
                                                                                                                       // additions.
                                                                                                                       InsertIntoCalculationList = insertIntoCalculationList;
                                                                                                                       // Both headers are always added, so the count is at
                                                                                                                       // least 2 and this is true whenever the list is
                                                                                                                       // rebuilt.
                                                                                                                       AnyCalculationList        = insertIntoCalculationList.Count > 0;
                                                                                                                   }
                                                                                                               }));

        // Targets are Calculations and Assessments.
        //      This even ends in a tree when an Assessment is getting inserted into another Assessment.
        private void CalculationContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // This handler takes SelectedVisibleCalculation as the source, whereas
            // CalculationPartContextMenuItem_Click takes SelectedCalculation.
            var sourceCalculation = SelectedVisibleCalculation; // The one to be inserted into another one (the selected item at the header context menu).

            MenuItem menuItem         = (sender as MenuItem);
            var      targetCalculation = (menuItem?.Tag as Calculation);

            // The same tag dispatch as the part handler: a Calculation tag means nest, the string
            // tags mean create, and anything else is tried as an Assessment.
            if (sourceCalculation != null && targetCalculation != null)
            {
                // The same rule as the part handler: the target already belongs to an assessment
                // and the source uses a measurement not allowed in assessments.
                if (_projectService.CurrentProject.Assessments.Any(a => a.CalculationParts.Contains(targetCalculation.ID)) &&
                    _projectService.CurrentProject.Measurements.Any(m => sourceCalculation.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments))
                {
                    EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "AssessmentLicenseRequired"), _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                }
                else
                {
                    targetCalculation.Add(sourceCalculation);
                    // The source's own parts are lifted into the target's list. Example: source
                    // parts [7, 8] moved into a target with parts [2] leave the target listing 2,
                    // 7 and 8 besides whatever Add records, and the source with none.
                    foreach (var p in sourceCalculation.CalculationParts)
                        targetCalculation.CalculationParts.Add(p);
                    // Clearing follows the copy loop, so the loop reads the full list before it is
                    // emptied.
                    sourceCalculation.CalculationParts.Clear();

                    // The selection is cleared because the moved calculation is no longer where
                    // the view showed it.
                    SelectedVisibleCalculation = null;

                    RaisePropertyChanged(nameof(Calculations)); // Reset the calculation list.
                    RaisePropertyChanged(nameof(VisibleCalculations));
                }
            }
            else if ((menuItem?.Tag as string) == "CreateNewCalculation")
            {
                if (sourceCalculation != null)
                {
                    // Numbering as in the part handler: highest Number plus one, or 1 for an empty
                    // project.
                    var nextNumber = (_projectService.CurrentProject.Calculations.Count > 0 ? _projectService.CurrentProject.Calculations.Max(c => c.Number) : 0) + 1;
                    var copyCount = 1;
                    var baseName = sourceCalculation.Name;
                    // Suffix search as in the part handler, e.g. "Road (1)" taken gives "Road
                    // (2)".
                    var uniqueName = $"{baseName} ({copyCount})";
                    while (_projectService.CurrentProject.Calculations.Any(c => c.Name == uniqueName))
                        uniqueName = $"{baseName} ({++copyCount})";

                    // Unlike the part handler, this copy also gets its own list of the source's
                    // CalculationParts IDs, so the duplicate keeps the same nested parts.
                    var newCalculation = new Calculation
                    {
                        Name = uniqueName,
                        Number = nextNumber,
                        Color = sourceCalculation.Color,
                        FFTSpectrum = sourceCalculation.FFTSpectrum,
                        MeasurementGuids = sourceCalculation.MeasurementGuids?.ToList(),
                        CalculationType = sourceCalculation.CalculationType,
                        CalculationSetup = sourceCalculation.CalculationSetup,
                        SpectrumParameterName = sourceCalculation.SpectrumParameterName,
                        Penalty = sourceCalculation.Penalty,
                        ZoomEndTime = sourceCalculation.ZoomEndTime,
                        ZoomStartTime = sourceCalculation.ZoomStartTime,
                        SelectedImpulseStartTime = sourceCalculation.SelectedImpulseStartTime,
                        FastLogging = sourceCalculation.FastLogging,
                        AnalysisResult = sourceCalculation.AnalysisResult,
                        TonesOverTime = sourceCalculation.TonesOverTime,
                        Frequencies = sourceCalculation.Frequencies,
                        CalculationParts = sourceCalculation.CalculationParts.ToList(),
                        IsPartOfAnotherCalculation = false,
                        MarkerSetup = new List<MarkerDefinition>(sourceCalculation.MarkerSetup),
                        BackgroundLevel = sourceCalculation.BackgroundLevel,
                        BackgroundSumMethod = sourceCalculation.BackgroundSumMethod,
                        SpecificLevel = sourceCalculation.SpecificLevel,
                        StatusColor = sourceCalculation.StatusColor,
                        StatusText = sourceCalculation.StatusText,
                        Duration = sourceCalculation.Duration
                    };
                    // Marker and residual marker are matched by name in the copied setup and
                    // become null when the name is absent.
                    newCalculation.Marker = newCalculation.MarkerSetup.FirstOrDefault(m => m.Name == sourceCalculation.MarkerName);
                    newCalculation.ResidualMarker = newCalculation.MarkerSetup.FirstOrDefault(m => m.Name == sourceCalculation.ResidualMarkerName);

                    _projectService.CurrentProject.Calculations.Add(newCalculation);
                    // The project is marked dirty before the folder copy, so the new calculation
                    // is already recorded if CopyDirectory throws.
                    _projectService.CurrentProject.IsDirty = true;
                    // The copy's marker folder is filled from the source's, so persisted marker
                    // data follows the duplicate.
                    CopyDirectory(CalculationMarkerStore.GetCalculationFolder(_projectService.CurrentProject, sourceCalculation), CalculationMarkerStore.GetCalculationFolder(_projectService.CurrentProject, newCalculation));

                    RaisePropertyChanged(nameof(Calculations));
                    RaisePropertyChanged(nameof(VisibleCalculations));
                }
            }
            else if ((menuItem?.Tag as string) == "CreateNewAssessment")
            {
                // A new assessment needs a selected calculation; without one the header click does
                // nothing.
                if (sourceCalculation != null)
                {
                    // This first check looks only at the service's SelectedMeasurements, not at
                    // every measurement in the project.
                    if (_projectService.SelectedMeasurements.Any(m => sourceCalculation.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder))  && !m.AllowAssessments))
                    {
                        EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "AssessmentLicenseRequired"), _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    }
                    else if (sourceCalculation.CalculationParts.Any(part => _projectService.CurrentProject.Calculations.FirstOrDefault(c => c.ID == part) != null &&
                        _projectService.CurrentProject.Measurements.Any(m => _projectService.CurrentProject.Calculations.First(c => c.ID == part).MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments)))
                    {
                        // The second check covers nested parts: a part ID that resolves to a
                        // calculation using a disallowed project measurement blocks creation. The
                        // FirstOrDefault guard skips unresolvable IDs, so the following First
                        // cannot throw.
                        EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "AssessmentLicenseRequired"), _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    }
                    else
                    {
                        // The assessment takes the source's name and the next free Number (highest
                        // plus one, or 1 for none), with fresh default settings.
                        var newAssessment = new Assessment
                        {
                            Name = sourceCalculation.Name,
                            Number = (_projectService.CurrentProject.Assessments.Count > 0 ? _projectService.CurrentProject.Assessments.Max(c => c.Number) : 0) + 1,
                            AssessmentSettings = new AssessmentSettings()
                        };
                        // The calculation is added to the assessment before the assessment joins
                        // the project collection, so observers see it already populated.
                        newAssessment.Add(sourceCalculation);

                        _projectService.CurrentProject.Assessments.Add(newAssessment);

                        // Only Assessments is raised; the calculation lists are left as they were.
                        RaisePropertyChanged(nameof(Assessments));
                    }
                }
            }
            else // Into an existing assessment
            {
                // Reached for any tag that is neither a Calculation nor a known string; a tag that
                // is not an Assessment yields null and the click is ignored.
                var targetAssessment = (menuItem?.Tag as Assessment);

                if (targetAssessment != null)
                {
                    if (sourceCalculation != null)
                    {
                        // Checked against all project measurements here, unlike the new-assessment
                        // branch, which uses SelectedMeasurements.
                        if (_projectService.CurrentProject.Measurements.Any(m => sourceCalculation.MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments))
                        {
                            EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "AssessmentLicenseRequired"), _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                            // The early return leaves the assessment untouched when the source
                            // itself is blocked.
                            return;
                        }
                        // Same nested-part check as the new-assessment branch; FirstOrDefault
                        // filters out part IDs with no matching calculation before First runs.
                        if (sourceCalculation.CalculationParts.Any(part => _projectService.CurrentProject.Calculations.FirstOrDefault(c => c.ID == part) != null &&
                            _projectService.CurrentProject.Measurements.Any(m => _projectService.CurrentProject.Calculations.First(c => c.ID == part).MeasurementGuids.Contains(Path.GetFileName(m.MeasurementFolder)) && !m.AllowAssessments)))
                        {
                            EnvMessageBox.Show(MainWindow.TheMainWindow, _textProvider.GetText("", "", "AssessmentLicenseRequired"), _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                            return;
                        }

                        // Reached only when neither the source nor any resolvable part uses a
                        // measurement that disallows assessments.
                        targetAssessment.Add(sourceCalculation);
                    }
                }
            }
        }

        /// <summary>
        /// Bound list of context-menu items, rebuilt by CalculationContextMenuOpeningCommand.
        /// </summary>
        public List<MenuItem> InsertIntoCalculationList
        {
            get { return _insertIntoCalculationList; }
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the stored one.
            set { SetProperty(ref _insertIntoCalculationList, value); }
        }

        /// <summary>
        /// Tells the view whether the menu list has entries.
        /// </summary>
        public bool AnyCalculationList
        {
            get { return _anyCalculationList; }
            set { SetProperty(ref _anyCalculationList, value); }
        }

        // Assessments.

        public MvxObservableCollection<Assessment> Assessments => _projectService.CurrentProject.Assessments;

        /// <summary>
        /// The selection lives on the current project rather than in this view model, so reading it
        /// reflects the project's state.
        /// </summary>
        public Assessment SelectedAssessment
        {
            get => _projectService.CurrentProject.SelectedAssessment;
            set
            {
                // The profile reset and the notification run only on a real change; the rest of
                // the setter runs on every assignment, even the same value.
                if (value != _projectService.CurrentProject.SelectedAssessment)
                {
                    // Profile searching is turned off and the main profile's escape command runs
                    // before the selection switches, so no pending profile interaction carries
                    // over.
                    _plotService.ProfileSearchType = SearchTypes.None;
                    MeasurementViewModel.MainProfileViewModel.EscapeClickedCommand.Execute(null);
                    _projectService.CurrentProject.SelectedAssessment = value;
                    RaisePropertyChanged(nameof(SelectedAssessment));
                }
                
                // Selecting an assessment clears the visible calculation, so only one kind of item
                // is selected at a time.
                if (value != null)
                {
                    SelectedVisibleCalculation = null;

                    // Settings are created on first selection, so the child view models never
                    // receive an assessment with null settings.
                    if (value.AssessmentSettings == null)
                        value.AssessmentSettings = new AssessmentSettings();
                }
                
                // All four child view models get the value, including null, which is how they are
                // cleared when the selection is removed.
                AssessmentSettingsViewModel.Assessment         = value;
                AssessmentCalculationsViewModel.Assessment     = value;

                AssessmentSummaryViewModel.Assessment = value;
                AssessmentProfileViewModel.Assessment = value;
                
                // The settings panel shows only while an assessment is selected.
                ShowAssessmentSettings = value != null;
                // The tab follows the selection: Assessments mode with an assessment, Measurements
                // mode without one.
                InitializeTabTask(value != null ? MainViewModes.Assessments : MainViewModes.Measurements, false, !IsEmpty);
            }
        }

        /// <summary>
        /// Refreshes the measurement selection and the tab for the current assessment without
        /// reassigning SelectedAssessment, so the setter's profile reset and child updates do not
        /// run again.
        /// </summary>
        public void ReselectAssessment()
        {
            MeasurementViewModel.SelectionChanged();
            InitializeTabTask(SelectedAssessment != null ? MainViewModes.Assessments : MainViewModes.Measurements, false, !IsEmpty);
        }
    }
}
