/*
 * Builds two right-click menus and a few marker actions for the main profile view. One action
 * creates a new measurement from the selected marker in enviro mode. It copies the source
 * measurement files into a fresh temp folder, generates audio and down-sampled data for the marker
 * interval, and then imports the result, all on a background task behind a progress dialog.
 * AddParametersToContextMenu gathers broadband and spectral parameters from the selected
 * measurements into checkable items under RightClickItems, either at the top level or grouped
 * under a report-period submenu. Spectral parameters get one item per octave or third-octave band,
 * plus a Cursor item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Comparers;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using File = System.IO.File;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {


        private void CreateMeasurementClicked()
        {
            // TryResolve leaves either service null if it is not registered, and both are used
            // later without a check.
            Mvx.IoCProvider.TryResolve(out IProgressService progressReporter);
            Mvx.IoCProvider.TryResolve(out IMvxTextProvider textProvider);

            // Nothing happens without a selected marker, so the marker is safe to read from here
            // on, including inside the task.
            if (PlotService.SelectedMarker == null) return;

            // First throws if no measurement in the current project owns the selected marker.
            var baseMeasurement = ProjectService.CurrentProject.Measurements.First(m =>
                m.Markers.Contains(PlotService.SelectedMarker));

            // Loaded CIC measurements and single measurements are excluded, and the action is
            // available only in enviro mode.
            if (baseMeasurement.IsloadedCICMeasurement || baseMeasurement.IsSingle || !IsEnviro)
                return;

            ExternalAudioTools.EnsureFFmpeg();
            // A new GUID folder name means each run writes into its own empty folder, so copies
            // never collide with an earlier run.
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string measFilesFolder = Path.Combine(tempDir, "MeasurementFiles");
            Directory.CreateDirectory(measFilesFolder);

            // The copying and calculation run off the UI thread, while ShowProgressDialog below is
            // called on the calling thread. The task ends the dialog through
            // progressReporter.Close on both success and failure.
            Task.Run(() =>
            {
              try
              {
                // Source files are read from the MeasurementFiles subfolder of the base
                // measurement.
                string originalFolder = Path.Combine(baseMeasurement.MeasurementFolder, "MeasurementFiles");
                var filesInOriginalFolder = Directory.GetFiles(originalFolder);

                // Each optional XML file is copied only if one is present. The ".total.peltavel" file
                // below has no such check; if it is missing, File.Copy fails and the catch below
                // closes the dialog and shows the error.
                if (filesInOriginalFolder.FirstOrDefault(f => f.EndsWith("system.xml")) != null)
                    File.Copy(filesInOriginalFolder.FirstOrDefault(f => f.EndsWith("system.xml")) ??
                              string.Empty,
                        Path.Combine(measFilesFolder, "system.xml"));
                if (filesInOriginalFolder.FirstOrDefault(f => f.EndsWith("setup.xml")) != null)
                    File.Copy(filesInOriginalFolder.FirstOrDefault(f => f.EndsWith("setup.xml")) ??
                              string.Empty,
                        Path.Combine(measFilesFolder, "setup.xml"));

                if (filesInOriginalFolder.FirstOrDefault(f => f.EndsWith("metadata.xml")) != null)
                    File.Copy(
                        filesInOriginalFolder.FirstOrDefault(f => f.EndsWith("metadata.xml")) ??
                        string.Empty,
                        Path.Combine(measFilesFolder, "metadata.xml"));

                // The new file name carries the marker start time, for example
                // "2021_03_04_13_05_09.base.total.peltavel", so files made from different markers do
                // not clash.
                File.Copy(filesInOriginalFolder.FirstOrDefault(f => f.EndsWith(".total.peltavel")),
                    Path.Combine(measFilesFolder,
                        PlotService.SelectedMarker.StartTime.ToString("yyyy_MM_dd_HH_mm_ss") +
                        ".base.total.peltavel"));

                // The new marker copies only the start and end of the selected marker, and it is
                // always a PredefinedInterval whatever the source marker's type.
                var marker = new Marker
                {
                    StartDateTimeOffset = PlotService.SelectedMarker.StartDateTimeOffset,
                    EndDateTimeOffset = PlotService.SelectedMarker.EndDateTimeOffset,
                    MarkerType = BKMarkerType.PredefinedInterval
                };
                // The marker is calculated against the base measurement before audio and totals
                // are derived from it.
                MarkerCalculation.CalculateMarker(marker, baseMeasurement, false, true);

                var player = new AudioPlayerFFplayBased();

                // The result is kept, and it decides later whether the information message is
                // shown.
                var success = player.GenerateAudioFilesFromMarker(filesInOriginalFolder, measFilesFolder, marker,
                    progressReporter);

                // A cancel request stops the work here, and again after down-sampling, before
                // anything is imported.
                if (progressReporter.IsCancelling) return;

                // The dialog switches to the parameter-report stage and its progress resets to 0.
                progressReporter.Report(0, ProgressDialogType.ParameterReport);

                var generateDownSample = new GenerateDownSampledRecordings();

                // Down-sampled recordings cover only the marker's start-to-end interval and are
                // written into the temp folder.
                generateDownSample.GenerateDownSampledDataFromInterval(baseMeasurement, marker.StartTime, marker.EndTime,
                    measFilesFolder);

                if (progressReporter.IsCancelling) return;

                var (bufferTotals, upperLowerResultValues) =
                    MarkerCalculation.CalculateTotalsFromMarker(marker, baseMeasurement);

                // Totals whose key contains "$" are dropped before import. For example, a key
                // "LAeq$x" would be removed while "LAeq" stays.
                bufferTotals = bufferTotals.Where(x => !x.Key.Contains("$")).ToDictionary(x => x.Key, x => x.Value);

                // The copied and generated files in the temp folder are handed over together with
                // the chain, the interval times, the elapsed time and the filtered totals.
                var import2250 = new Import2250Data(measFilesFolder, baseMeasurement.Measurementchain.ToString(),
                    marker.StartTime,
                    marker.EndTime, marker.ElapsedTime, baseMeasurement, bufferTotals, upperLowerResultValues);

                // The progress dialog is closed before any message box, so the two never stand on
                // top of each other.
                progressReporter.Close();

                // The 24-bit WAV message appears only when audio generation reported success. A
                // false result ends silently.
                if (success)
                    EnvMessageBox.Show(textProvider.GetText("Content", "Connections",
                            "24bitWavFiles"),
                        textProvider.GetText("Content", "Connections",
                            "24bitWavFilesTitle"),
                        MessageBoxButton.OK, BKMessageBoxIcons.Information);
              }
              catch (Exception ex)
              {
                // Any exception in the steps above, such as a missing ".total.peltavel" file,
                // closes the dialog and shows the exception text.
                progressReporter.Close();
                EnvMessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, BKMessageBoxIcons.Information);
              }
            });

            progressReporter.ShowProgressDialog(ProgressDialogType.CreatingTotalMeasurement, "");
        }

        /// <summary>
        /// Opens the display settings as a modal dialog owned by the main window.
        /// </summary>
        public void ChangeDisplayColor()
        {
            // The main window comes from the progress service, and the cast yields null if it is
            // not a Window.
            var window = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;

            // Settings are reloaded first, so the dialog shows the stored values rather than
            // leftover edits.
            DisplaySettingsViewModel.LoadSettings();
            var displaySettings = new DisplaySettingsView(DisplaySettingsViewModel)
            {
                Owner = window,
                ShowInTaskbar = false,
                TabValue = TextProvider.GetText("Content", "Settings", "Broadband")
            };
            // ShowDialog blocks until the settings window closes.
            displaySettings.ShowDialog();
        }

        /// <summary>
        /// Builds a localized title for adding a marker, with a second line naming the marker
        /// function for four known marker types.
        /// </summary>
        private string ShortCutTitleText(Marker marker)
        {
            // Other marker types keep this empty string, so their title is a single line.
            var markerType = string.Empty;

            switch (marker.MarkerType)
            {
                case BKMarkerType.LeqSound:
                    // The text key is the enum name plus "Sound", so LeqSound looks up
                    // "LeqSoundSound".
                    markerType = "\n" + TextProvider.GetText("Content", "Trends", "Function") + ": " + TextProvider.GetText("Content", "Trends", BKMarkerType.LeqSound + "Sound");
                    break;
                case BKMarkerType.RegisteredSound:
                    markerType = "\n" + TextProvider.GetText("Content", "Trends", "Function") + ": " + TextProvider.GetText("Content", "Trends", BKMarkerType.RegisteredSound + "Sound");
                    break;
                case BKMarkerType.SignalToNoise:
                    markerType = "\n" + TextProvider.GetText("Content", "Trends", "Function") + ": " + TextProvider.GetText("Content", "Trends", BKMarkerType.SignalToNoise + "Sound");
                    break;
                case BKMarkerType.PredefinedInterval:
                    // Unlike the cases above, PredefinedInterval is looked up by its bare enum
                    // name, with no "Sound" suffix.
                    markerType = "\n" + TextProvider.GetText("Content", "Trends", "Function") + ": " + TextProvider.GetText("Content", "Trends", BKMarkerType.PredefinedInterval.ToString());
                    break;
            }


            // For a LeqSound marker named "M1" the result reads: AddMarker text, ": 'M1'", a
            // newline, the Function text, ": " and the LeqSoundSound text.
            return TextProvider.GetText("Content", "Trends", "AddMarker") + ": '" + marker.Name + "'" + markerType;
        }

        public ContextMenu? ContextMenu { get; set; }

        /// <summary>
        /// A period of TimeSpan.Zero fills RightClickItems directly. Any other period reads report
        /// data whose base period equals it and nests everything under one period submenu. Items
        /// are only added here, never cleared.
        /// </summary>
        private void AddParametersToContextMenu(TimeSpan period)
        {
            RightClickItemViewModel? periodMenu = null;

            // The header shows the period in TimeSpan form, for example "(00:05:00)" for five
            // minutes.
            if (period != TimeSpan.Zero)
            {
                periodMenu = new RightClickItemViewModel
                {
                    Header = GetText("PostProcessingParameterTypesReportPeriod")
                             + " (" + period + ")", StaysOpenOnClick = true
                };
            }

            var converter = new FrequencyIndexConverter("", "k", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            // In enviro mode only measurements with a valid signature take part; the same filter also applies
            // to the lookups of spectral names later on.
            var measurements = IsEnviro ? ProjectService.SelectedMeasurements.Where(m => m.Signature == SignatureCheck.Ok) : ProjectService.SelectedMeasurements;
            // The comparer matches parameters by name, and the loop below also rejects any
            // parameter whose LocalName matches one already added.
            var bbs = new HashSet<ParameterConfiguration>(new ParameterNameComparer());
            var octavesNames = new HashSet<string>();
            var octaves = new List<string>();
            var thirdNames = new HashSet<string>();
            var third = new List<string>();

            foreach (var measurement in measurements)
            {
                // The broadband keys of the last data request for this measurement take priority.
                // The totals are the fallback when there is no request or no entry for this
                // measurement. Outside enviro mode, weather parameters are filtered out.
                var bItems = PlotService.LastDataRequest?.Data
                    .FirstOrDefault(d => d.Measurement == measurement)?
                    .BroadbandBuffer?.Keys.Where(bb => IsEnviro || !GeneralHelper.IsWeatherParameter(bb));

                bItems ??= measurement.BroadbandBufferTotal.Keys
                    .Where(bb => IsEnviro || !GeneralHelper.IsWeatherParameter(bb));

                IEnumerable<ParameterConfiguration>? items = bItems;
                if (period != TimeSpan.Zero)
                {
                    // With a period set, the report data for that period replaces the keys found
                    // above entirely. The measurement is skipped when no report data matches.
                    items = measurement.ReportData?.Data?.FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == period)?.BroadbandBuffer?.Keys;
                }

                if (items == null)
                    continue;

                // Names ending in "_lower" or "_upper" are excluded, so only the main value of
                // each parameter gets a menu item.
                foreach (var key in items.Where(k => !k.Name.EndsWith("_lower") && !k.Name.EndsWith("_upper")))
                    if (!bbs.Any(b => b.LocalName == key.LocalName))
                        bbs.Add(key);

                // Spectral keys come from the fast spectrum data of the last request when it
                // logged SpectrumFastAW, and from the measurement totals otherwise.
                var keys = PlotService.LastDataRequest?.LoggedData == LoggedData.SpectrumFastAW
                    ? PlotService.LastDataRequest?.Data.FirstOrDefault(d => d.Measurement == measurement && d.SpectrumBuffer.Count > 0)?.SpectrumBuffer?.Keys
                    : measurement.SpectrumBufferTotal.Keys;

                if (period != TimeSpan.Zero)
                    keys = measurement.ReportData.Data
                        .FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == period)?.SpectrumBuffer?.Keys;


                // Measurements without spectral keys still contribute their broadband parameters,
                // which were gathered above.
                if (keys is not { Count: > 0 })
                {
                    continue;
                }


                if (PlotService.LastDataRequest?.LoggedData == LoggedData.SpectrumFastAW)
                    _graphColorSettings.InitilizeNewFastGraphSettings(items, keys);

                // Each key's spectrum is resolved from the same source its key came from: fast
                // data, period report data or totals.
                foreach (var parameter in keys.Where(k => !k.Name.EndsWith("_lower") && !k.Name.EndsWith("_upper")))
                {
                    var spectrum = PlotService.LastDataRequest?.LoggedData == LoggedData.SpectrumFastAW
                        ? PlotService.LastDataRequest.Data
                            .First(d => d.Measurement == measurement && d.SpectrumBuffer.Count > 0).SpectrumBuffer?[parameter]
                            ?.FirstOrDefault()
                        : period != TimeSpan.Zero
                            ? measurement.ReportData?.Data
                                .FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == period)
                                ?.SpectrumBuffer[parameter]?.FirstOrDefault()
                            : measurement.SpectrumBufferTotal[parameter];

                    // A null spectrum or an unsupported delta stops the scan of this measurement's
                    // remaining spectral keys, not just the current one.
                    if (spectrum == null)
                        break;

                    var delta = spectrum.AxisDescriptor.Delta;
                    HashSet<string>? names;
                    List<string>? n;

                    // A delta of 1 files the parameter under full octaves and a delta of 3 under
                    // third octaves. Each group has its own name set and band-label list.
                    if (delta == 1)
                    {
                        names = octavesNames;
                        n = octaves;
                    }
                    else if (delta == 3)
                    {
                        names = thirdNames;
                        n = third;
                    }
                    else
                    {
                        break;
                    }

                    names.Add(parameter.Name);


                    // Each band list is rebuilt only when a spectrum has more bands than the list
                    // holds. If one measurement has 10 octave bands and the next has 11, the list
                    // becomes 11 labels, and a later 10-band spectrum leaves it unchanged.
                    if (n.Count >= spectrum.AxisDescriptor.NoOfBands)
                        continue;

                    n.Clear();

                    for (int i = 0; i < spectrum.AxisDescriptor.NoOfBands; i++)
                    {
                        // Band indexes run from the axis FirstValue upward. For FirstValue 5 and 3
                        // bands, indexes 5, 6 and 7 are converted into labels and suffixed with
                        // "Hz".
                        var index = spectrum.AxisDescriptor.FirstValue + i;

                        var freq = converter.Get
                        (
                            spectrum.AxisDescriptor.Delta,
                            index
                        );

                        n.Add(freq + "Hz");
                    }
                }
            }

            var acousticalParams = bbs.ToList();

            // Broadband items appear in the order set by ParameterConfigurationSorter, not in the
            // order the measurements supplied them.
            acousticalParams.Sort(new ParameterConfigurationSorter());

            foreach (var parameter in acousticalParams)
            {
                var bbMenu = new ParameterMenuItem()
                {
                    Header = parameter.LocalName,
                    ParameterName = parameter.Name,
                    IsChecked = PlotModel.SeriesExists(parameter.Name) || BroadbandCollection.Any(b => b.ParameterName == parameter.Name),
                    StaysOpenOnClick = true,
                    Period = period,
                    WeightingType = parameter.Weighting
                };

                // A name counts as a post-processing parameter if it contains "$" or "Mov". It
                // also counts if its last nine characters, minus the final one, parse as a
                // TimeSpan. For a name such as "LAeq(00:05:00)", Substring(5, 8) gives "00:05:00",
                // which parses.
                if ((parameter.Name.Length > 10 &&
                     TimeSpan.TryParse(parameter.Name.Substring(parameter.Name.Length - 9, 8), out TimeSpan _)) ||
                    parameter.Name.Contains("$") || parameter.Name.Contains("Mov"))
                    bbMenu.IsPostParameter = true;

                bbMenu.MenuCheckedChanged += BBMenuItemOnMenuCheckedChanged;
                if (periodMenu != null)
                    periodMenu.MenuItems.Add(bbMenu);
                else
                    RightClickItems.Add(bbMenu);
            }

            // When nothing is checked yet, the first top-level item is checked, so at least one
            // entry starts selected.
            if (RightClickItems.Count > 0 && !RightClickItems.Any(x => x.IsChecked))
                RightClickItems[0].IsChecked = true;

            // Each tuple pairs a submenu header with its bandwidth code (1 or 3), the parameter
            // names found for it and its band labels.
            var thirdButtons = new List<(string, int, HashSet<string>, List<string>)>
            {
                (this["FullOctavesContextMenu"], 1, octavesNames, octaves),
                (this["ThirdOctavesContextMenu"], 3, thirdNames, third)
            };

            foreach (var (name, bw, set, bands) in thirdButtons)
            {
                // A group without parameters gets no submenu.
                if (!set.Any())
                {
                    continue;
                }

                var cpb = new RightClickItemViewModel { Header = name, StaysOpenOnClick = true };

                foreach (var parameter in set)
                {
                    // The raw parameter name is the fallback header, and the default weighting the
                    // fallback weighting, when no measurement supplies the parameter's details.
                    var localName = parameter;
                    var weightingType = default(AcousticalWeightingType);

                    // The first measurement that has the parameter, from the same source as
                    // before, supplies its local name and weighting.
                    foreach (var meas in measurements)
                    {
                        var keys = PlotService.LastDataRequest?.LoggedData == LoggedData.SpectrumFastAW
                            ? PlotService.LastDataRequest?.Data.FirstOrDefault(d => d.Measurement == meas && d.SpectrumBuffer.Count > 0)?.SpectrumBuffer?.Keys
                            : meas.SpectrumBufferTotal.Keys;

                        var spectralParam = keys?.FirstOrDefault(p => p.Name.Equals(parameter));
                        if (period != TimeSpan.Zero)
                            spectralParam = meas.ReportData?.Data?
                                .FirstOrDefault(d => d.IndexMap.BasePeriodTime.TimeSpan == period)?.SpectrumBuffer?.Keys?.FirstOrDefault(p => p.Name.Equals(parameter));

                        if (spectralParam == null)
                            continue;

                        localName = spectralParam.LocalName;
                        weightingType = spectralParam.Weighting;
                        break;
                    }

                    var menu = new ParameterMenuItem
                    {
                        Header = localName,
                        ParameterName = parameter,
                        StaysOpenOnClick = true,
                        Period = period
                    };

                    // A weighting is set on the item only when one was found, so items without one
                    // keep ParameterMenuItem's own default.
                    if (weightingType != default(AcousticalWeightingType))
                        menu.WeightingType = weightingType;

                    // Band items are numbered from 0 in label order, and the Cursor item takes the
                    // next number. With 11 bands, the Cursor index is 11.
                    var index = 0;

                    foreach (var s in bands)
                    {
                        var item = new FrequencyMenuItem
                        {
                            Header = s,
                            LocalName = s,
                            Index = index++,
                            Bandwidth = bw,
                            Parameter = menu,
                            IsChecked = CPBItemChecked(bw, s, parameter),
                            StaysOpenOnClick = true
                        };

                        item.MenuCheckedChanged += FrequencyMenuCheckedChanged;
                        menu.MenuItems.Add(item);
                    }

                    // The Header stays the fixed text "Cursor" because CPBItemChecked is asked
                    // about "Cursor". Only LocalName is localized.
                    var allItem = new FrequencyMenuItem
                    {
                        Header = "Cursor",
                        LocalName = TextProvider.GetText("Content", "Trends", "Cursor"),
                        Index = menu.MenuItems.Count,
                        Bandwidth = bw,
                        Parameter = menu,
                        IsChecked = CPBItemChecked(bw, "Cursor", parameter),
                        StaysOpenOnClick = true
                    };
                    allItem.MenuCheckedChanged += FrequencyMenuCheckedChanged;
                    menu.MenuItems.Add(allItem);

                    cpb.MenuItems.Add(menu);
                }

                // With a period, the spectral submenus nest under the period menu beside its
                // broadband items.
                if (periodMenu != null)
                {
                    periodMenu.MenuItems.Add(cpb);
                }
                else
                    RightClickItems.Add(cpb);
            }

            // The period menu is added only if it collected at least one item, so an empty period
            // submenu never appears.
            if (periodMenu != null && periodMenu.MenuItems.Count > 0)
            {
                RightClickItems.Add(periodMenu);
            }
        }
    }
}
