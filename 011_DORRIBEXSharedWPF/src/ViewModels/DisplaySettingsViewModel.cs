/*
 * Backs the display settings panel, where users recolour the profile, spectrum and post-processing
 * graphs and choose line style and width. LoadSettings reads the setting dictionaries from
 * IGraphColorSettings and turns them into bindable sources: DataTables exposed as DataViews for
 * the colour grids, and a collection of LineStyleSettingItem for line styles. MouseUpCommand opens
 * a colour dialog for the clicked row, writes the colour into that dictionary entry, saves it,
 * rebuilds the table and raises the matching event. UpdateLineStyle and UpdateLineWidth do the
 * same for line items, and ResetDisplaySettingsCommand resets only the tab named by
 * SelectedTabTask. Until LoadSettings runs, the tables are null and the dictionaries are empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class DisplaySettingsViewModel : BaseViewModel
{
    #region Private Properties

    /// <summary>
    /// Each Generate method replaces these tables with new instances, so nothing keeps a reference
    /// to an older table.
    /// </summary>
    private DataTable? _profileDataTable;
    private DataTable? _spectrumDataTable;
    private DataTable? _postProcessingDataTable;
    /// <summary>
    /// Bound to the grid selection. MouseUpCommand reads column 0 of this row to find the clicked
    /// setting again.
    /// </summary>
    private DataRowView? _selectedRow;
    private string _localizableString;
    /// <summary>
    /// Holds the tab header text in the current language. ResetDisplaySettings compares it with
    /// this["..."], so it must match the localized header exactly.
    /// </summary>
    private string? _selectedTabTask;
    private string _title;
    private ICommand _resetDisplaySettingsCommand;
    private readonly IMvxTextProvider _textProvider;
    private readonly IGraphColorSettings _graphColorSettings;
    private readonly IAppDetails _appDetails;
    private Brush _appColor;
    private ICommand _autoGeneratingColumnCommand;
    private ICommand _mouseUpCommand;

    #endregion

    #region Events

    /// <summary>
    /// The string argument is "Reset" after a reset, or the changed setting's Name after a colour
    /// change.
    /// </summary>
    public event EventHandler<string>? ProfileChanged;
    public event EventHandler<string>? SpectrumChanged;
    /// <summary>
    /// The argument is "Reset" or the post-processing dictionary key.
    /// </summary>
    public event EventHandler<string>? PostProcessingChanged;
    /// <summary>
    /// The argument is "Reset" or the line style dictionary key.
    /// </summary>
    public event EventHandler<string>? LineStyleChanged;

    #endregion

    #region Public Properties

    /// <summary>
    /// Returns the DefaultView of whichever table is current. Because the tables are replaced, the
    /// Generate methods raise a change for these properties so bound grids pick up the new view.
    /// </summary>
    public DataView? ProfileColors => _profileDataTable?.DefaultView;

    public DataView? SpectrumColors => _spectrumDataTable?.DefaultView;

    public DataView? PostProcessingColors => _postProcessingDataTable?.DefaultView;

    public DataRowView? SelectedRow
    {
        get => _selectedRow;
        set
        {
            SetProperty(ref _selectedRow, value);
        }
    }

    public string LocalizableString
    {
        get => _localizableString;
        set => SetProperty(ref _localizableString, value);
    }

    public string? SelectedTabTask
    {
        get => _selectedTabTask;
        set
        {
            SetProperty(ref _selectedTabTask, value);
        }
    }

    /// <summary>
    /// Position i of this list is the display label for LineStyleReference[i]. Both lists have ten
    /// entries, and the combo box index is used to index both.
    /// </summary>
    public List<string> LineSelectionStyles { get; set; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public ObservableCollection<string> PanelItems
    {
        get => _panelItems;
        set => SetProperty(ref _panelItems, value);
    }

    /// <summary>
    /// Model that holds the plot values across the DisplaySettingsView and LineStyleSettingsView.
    /// Note that the model is updated via the GraphViewModel.
    /// Set in GraphViewModel.SetDefaultPlotModel()
    /// </summary>
    public BKProfilePlotModel? PlotModel { get; internal set; }

    /// <summary>
    /// Replaced with a new collection on every GenerateLineStyleTable call.
    /// </summary>
    public MvxObservableCollection<LineStyleSettingItem>? LineStylesItems { get; set; }

    #endregion

    #region Private/Internal Properties

    /// <summary>
    /// Holds references taken from _graphColorSettings. The commands change the values inside these
    /// entries and then hand the same entry to the save methods.
    /// </summary>
    private Dictionary<string, GraphSettingsParameter> _profileGraphItems = new();

    private Dictionary<string, GraphSettingsParameter> _spectrumGraphItems = new();

    /// <summary>
    /// Stays empty unless the application is Verifier, because only then does LoadSettings read
    /// these colours.
    /// </summary>
    private Dictionary<string, GraphSettings> _postProcessingGraphItems = new();

    private Dictionary<string, GraphSettings> _lineStyleItems = new();

    /// <summary>
    /// Field initializers run before the constructor body, so PanelItems is non-null when the
    /// constructor fills it.
    /// </summary>
    private ObservableCollection<string> _panelItems = new MvxObservableCollection<string>();

    /// <summary>
    /// The order must match LineSelectionStyles. GenerateLineStyleTable turns a style into an index
    /// with IndexOf, and UpdateLineStyle turns an index back into a style.
    /// </summary>
    public List<LineStyle> LineStyleReference = new List<LineStyle> { LineStyle.Solid, LineStyle.Dash, LineStyle.Dot, LineStyle.DashDot, LineStyle.DashDashDot, LineStyle.DashDotDot, LineStyle.DashDashDotDot, LineStyle.LongDash, LineStyle.LongDashDot, LineStyle.LongDashDotDot };

    #endregion

    public DisplaySettingsViewModel(IProgramSettings programSettings, IMvxTextProvider provider, IGraphColorSettings graphColorSettings, IAppDetails appDetails) : base(provider)
    {
        _textProvider = provider;
        _graphColorSettings = graphColorSettings;
        _appDetails = appDetails;

        // Default panel colour. The Verifier branch below replaces it.
        AppColor = new SolidColorBrush(Color.FromRgb(61, 79, 78));

        // Only the first label is localized. The others draw the dash pattern of the matching
        // LineStyleReference entry.
        LineSelectionStyles = new List<string>
        {
            this["Solid"], "-------", "............", "-.-.-.-.-.", "--.--.--.", "-..-..-..-..", "--..--..--..", "–––––– ", "–.–.–.–.", "–..–..–.."
        };

        Title = this["DisplaySettings"];

        // The tabs are built in the same order as in ProgramSettings_LanguageChanged, which
        // rebuilds them in the new language.
        PanelItems.Clear();
        PanelItems.Add(this["Broadband"]);
        PanelItems.Add(this["Spectrum"]);

        // Only Verifier can use ProfilePostProcessing
        if (_appDetails.BkApplication == BkApplication.Verifier)
        {
            PanelItems.Add(this["PostProcessing"]);
            AppColor = new SolidColorBrush(Color.FromRgb(112, 130, 62));
        }
        
        PanelItems.Add(this["LineStyle"]);

        // Language changes rebuild the title and tab headers through
        // ProgramSettings_LanguageChanged.
        programSettings.LanguageChanged += ProgramSettings_LanguageChanged;
    }

    /// <summary>
    /// Prepares the service's settings, selects the first tab and rebuilds every table from the
    /// service's current dictionaries. It runs again if the data must be reloaded.
    /// </summary>
    public void LoadSettings()
    {
        // Must run before the dictionaries are read below, so they reflect the freshly initialised
        // settings.
        _graphColorSettings.InitilizeNewGraphSettings();

        SelectedTabTask = this["Broadband"];

        // The ProfileGraphItems dictionary provides (key/value) pairs such as (Hori,[color]) for the profile graphs
        _profileGraphItems = _graphColorSettings.ProfileGraphColors;
        // The SpectrumGraphItems dictionary provides (key/value) pairs such as (F100,[color]) for the spectrum graphs
        _spectrumGraphItems = _graphColorSettings.SpectrumGraphColors;
        // The PostProcessingGraphItems dictionary provides (key/value) pairs such as (ProfilePostProcessingParameter1,[color]) for the post processing parameter graphs
        if (_appDetails.BkApplication == BkApplication.Verifier) _postProcessingGraphItems = _graphColorSettings.PostProcessingGraphColors;
        // For line styles, each GraphSettings entry stores the style name in DefaultValue and the
        // width in Value. See GenerateLineStyleTable.
        _lineStyleItems = _graphColorSettings.LineGraphStyles;

        GenerateProfileTable();
        GenerateSpectrumTable();
        // The post-processing table is built only for Verifier, matching the tab list built in the
        // constructor.
        if (_appDetails.BkApplication == BkApplication.Verifier) GeneratePostProcessingTable();
        GenerateLineStyleTable();
    }

    public ICommand ResetDisplaySettingsCommand
    {
        // Created on first access and reused after that. A value set through the setter replaces
        // it.
        get => _resetDisplaySettingsCommand ?? (_resetDisplaySettingsCommand = new MvxCommand(ResetDisplaySettings));
        set => _resetDisplaySettingsCommand = value;
    }

    public Brush AppColor
    {
        get => _appColor;
        set => SetProperty(ref _appColor, value);
    }

    public ICommand AutoGeneratingColumnCommand
    {
        get
        {
            // Only DataGridAutoGeneratingColumnEventArgs is accepted; any other argument returns
            // straight away.
            return _autoGeneratingColumnCommand ?? (_autoGeneratingColumnCommand = new MvxCommand<object>(e =>
            {
                var args = e as DataGridAutoGeneratingColumnEventArgs;
                if (args == null) return;

            }));
        }
    }

    /// <summary>
    /// Builds the two-column Name/Color table for the broadband tab. Unlike the other Generate
    /// methods, it runs the work through InvokeOnMainThread.
    /// </summary>
    private void GenerateProfileTable()
    {
        InvokeOnMainThread(() =>
        {
            // Clear binded colors upfront to force full re-render of the datatable
            _profileDataTable = new DataTable();
            _profileDataTable.Clear();
            _profileDataTable.Columns.Clear();
            _profileDataTable.Rows.Clear();

            // Add the columns to the table
            _profileDataTable.Columns.Add(new DataColumn
            {
                DataType = typeof(string),
                Caption = this["Name"],
                ColumnName = "Name"
            });
            _profileDataTable.Columns.Add(new DataColumn
            {
                DataType = typeof(string),
                Caption = this["Color"],
                ColumnName = "Color"
            });

            // Workaround to avoid obj passed to this method to be null
            if (_profileGraphItems == null) return;

            // Iterate thought the table rows
            foreach (KeyValuePair<string, GraphSettingsParameter> pair in _profileGraphItems)
            {
                // Keys containing "LN" are shown as the raw key. Other entries show LocalName with
                // "Amb. " removed, so "Amb. Hori" displays as "Hori". The colour is the user value
                // if set, otherwise the default, normalised through ToColor and ToOxyColor to a
                // string. MouseUpCommand reverses this naming rule to find the entry again.
                _profileDataTable.Rows.Add(new object[]
                {
                    // Make a distinction between the Hori/Vert and Amb. Hori/Amb. Vert so the display names are unique, else the table keys (display names) overlap
                    pair.Key.Contains("LN") ? pair.Key : pair.Value.GraphConfigurationSetting.LocalName.Replace("Amb. ", ""),
                    string.IsNullOrWhiteSpace(pair.Value.GraphSetting.Value) ? pair.Value.GraphSetting.DefaultValue.ToColor().ToOxyColor().ToString() : pair.Value.GraphSetting.Value.ToColor().ToOxyColor().ToString()
                });
            }

            // Raise Changed event
            RaisePropertyChanged(() => ProfileColors);
        });
    }

    /// <summary>
    /// Builds the spectrum table. Its name column holds a SpectralNameItem, which carries the
    /// display text together with the configuration Name that MouseUpCommand matches on.
    /// </summary>
    private void GenerateSpectrumTable()
    {
        // Clear binded colors upfront to force full re-render of the datatable
        _spectrumDataTable = new DataTable();
        _spectrumDataTable.Clear();
        _spectrumDataTable.Columns.Clear();
        _spectrumDataTable.Rows.Clear();

        // Add the columns to the table
        _spectrumDataTable.Columns.Add(new DataColumn
        {
            DataType = typeof(SpectralNameItem),
            Caption = this["Name"],
            ColumnName = "LocalName"
        });
        _spectrumDataTable.Columns.Add(new DataColumn
        {
            DataType = typeof(string),
            Caption = this["Color"],
            ColumnName = "Color"
        });

        // Workaround to avoid obj passed to this method to be null
        if (_spectrumGraphItems == null) return;

        // Iterate thought the table rows
        foreach (KeyValuePair<string, GraphSettingsParameter> pair in _spectrumGraphItems)
        {
            // For "LN" keys, the display text is the key with "CPB" removed. Otherwise it is
            // LocalName. The colour is chosen as in the profile table.
            _spectrumDataTable.Rows.Add(new object[]
            {
                // Make a distinction between the Hori/Vert and Amb. Hori/Amb. Vert so the display names are unique, else the table keys (display names) overlap
                pair.Key.Contains("LN") ? new SpectralNameItem(pair.Key.Replace("CPB",""), pair.Value.GraphConfigurationSetting.Name) : new SpectralNameItem(pair.Value.GraphConfigurationSetting.LocalName, pair.Value.GraphConfigurationSetting.Name),
                string.IsNullOrWhiteSpace(pair.Value.GraphSetting.Value) ? pair.Value.GraphSetting.DefaultValue.ToColor().ToOxyColor().ToString() : pair.Value.GraphSetting.Value.ToColor().ToOxyColor().ToString()
            });
        }

        // Raise Changed event
        RaisePropertyChanged(() => SpectrumColors);
    }

    /// <summary>
    /// Builds the post-processing table. Besides Name and Color, it has a CurrentParameter column
    /// filled from PlotModel's PostProcessingParameterOrder.
    /// </summary>
    private void GeneratePostProcessingTable()
    {
        // Clear binded colors upfront to force full re-render of the datatable
        _postProcessingDataTable = new DataTable();
        _postProcessingDataTable.Clear();
        _postProcessingDataTable.Columns.Clear();
        _postProcessingDataTable.Rows.Clear();

        // Add the columns to the table
        _postProcessingDataTable.Columns.Add(new DataColumn
        {
            DataType = typeof(string),
            Caption = this["Name"],
            ColumnName = "Name"
        });
        _postProcessingDataTable.Columns.Add(new DataColumn
        {
            DataType = typeof(string),
            Caption = this["Color"],
            ColumnName = "Color"
        });
        _postProcessingDataTable.Columns.Add(new DataColumn
        {
            DataType = typeof(string),
            Caption = this["CurrentParameter"],
            ColumnName = "CurrentParameter"
        });

        // Workaround to avoid obj passed to this method to be null
        if (_postProcessingGraphItems == null) return;

        // Counts the rows that have taken an entry from PostProcessingParameterOrder. It only
        // advances while below 9.
        var i = 0;
        // Iterate thought the table rows
        foreach (KeyValuePair<string, GraphSettings> pair in _postProcessingGraphItems)
        {
            // Turns a key such as "Parameter1" into "Parameter 1". MouseUpCommand removes the
            // space again to find the key.
            var data = new object?[]
            {
                pair.Key.Replace("Parameter", "Parameter "), // Make the PostProcessing parameters look nice
                string.IsNullOrWhiteSpace(pair.Value.Value) ? pair.Value.DefaultValue.ToColor().ToOxyColor().ToString() : pair.Value.Value.ToColor().ToOxyColor().ToString(),
                null
            };

            // Without a PlotModel, the CurrentParameter cell stays null.
            if (PlotModel != null)
            {
                // The dictionary only contains 9 paramater names
                if (i < 9)
                {
                    // When the order has no entry at index i, the cell is empty. For example, with
                    // 3 entries, the fifth row (i = 4) gets an empty string.
                    string text = PlotModel.PostProcessingParameterOrder.Count() <= i ? string.Empty : PlotModel.PostProcessingParameterOrder.Values.ElementAt(i).ToString();
                    data[2] = text.Replace("CPB", "").Replace("2nd", "");
                    i++;
                }
                else
                {
                    // Parameters with index > 8 only exist when exporting to xla
                    var remainingParams = string.Join(", ", PlotModel.PostProcessingParameterOrder.Values.Where((p, index) => index > 8));
                    // Every row after the ninth gets the same comma-separated list of all order
                    // values from index 9 onward.
                    data[2] = remainingParams;
                }
            }
            _postProcessingDataTable.Rows.Add(data);
        }
        // Raises a change for PostProcessingColors because the table instance was replaced.
        RaisePropertyChanged(() => PostProcessingColors);
    }

    /// <summary>
    /// Rebuilds LineStylesItems from _lineStyleItems, with one item per entry. It returns without
    /// changing anything if the dictionary is null.
    /// </summary>
    private void GenerateLineStyleTable()
    {
        // Workaround to avoid obj passed to this method to be null
        if (_lineStyleItems == null) return;

        LineStylesItems = new();

        // The width options offered in each combo box. Combo index 0 means width 1 and index 1
        // means width 2.
        var widths = new List<int>() { 1, 2, };

        // Iterate thought the table rows
        foreach (KeyValuePair<string, GraphSettings> pair in _lineStyleItems)
        {
            // Style is parsed from DefaultValue and Width from Value, so int.Parse throws if Value
            // is not an integer. A style missing from LineStyleReference gives a SelectedIndex of
            // -1.
            var item = new LineStyleSettingItem
            {
                Name = pair.Key,
                Style = Converter.ToEnum<LineStyle>(pair.Value.DefaultValue),
                Width = int.Parse(pair.Value.Value),
                LineStyles = LineSelectionStyles,
                LineWidths = widths
            };
            // Set item's selected index in comboxes to be currently displayed selected value
            item.SelectedIndex = LineStyleReference.IndexOf(item.Style);
            // A width of -1 maps to index 0; any other width maps to width minus one. For example,
            // width 2 gives index 1.
            item.SelectedWidthIndex = item.Width == -1 ? 0 : item.Width - 1;

            LineStylesItems.Add(item);
        }
        // Raises a change because LineStylesItems now refers to a new collection.
        RaisePropertyChanged(() => LineStylesItems);
    }

    /// <summary>
    /// Maps the chosen combo index back through LineStyleReference, so index 2 stores "Dot" in
    /// DefaultValue. It then saves the entry and raises LineStyleChanged with the key.
    /// </summary>
    public void UpdateLineStyle(LineStyleSettingItem item)
    {
        // Names not in the dictionary are ignored, so nothing is saved and no event is raised.
        if (_lineStyleItems.ContainsKey(item.Name))
        {
            // GraphSettings must be a reference type for the assignment below to compile, so the
            // entry held in _lineStyleItems is changed directly.
            KeyValuePair<string, GraphSettings> dictionaryItem = _lineStyleItems.FirstOrDefault(c => c.Key == item.Name);
            dictionaryItem.Value.DefaultValue = LineStyleReference[item.SelectedIndex].ToString();

            _graphColorSettings.SaveSimpleSettings(dictionaryItem, false);

            LineStyleChanged?.Invoke(this, dictionaryItem.Key);
        }
    }
    
    /// <summary>
    /// Stores the chosen width in Value, saves the entry and raises LineStyleChanged with the key.
    /// Unknown names are ignored.
    /// </summary>
    public void UpdateLineWidth(LineStyleSettingItem item)
    {
        if (_lineStyleItems.ContainsKey(item.Name))
        {
            KeyValuePair<string, GraphSettings> dictionaryItem = _lineStyleItems.FirstOrDefault(c => c.Key == item.Name);
            // The stored width is SelectedWidthIndex plus one, so index 0 saves "1".
            dictionaryItem.Value.Value = (item.SelectedWidthIndex + 1).ToString();

            _graphColorSettings.SaveSimpleSettings(dictionaryItem, false);

            LineStyleChanged?.Invoke(this, dictionaryItem.Key);
        }
    }

    /// <summary>
    /// Resets only the tab whose localized header equals SelectedTabTask. If no header matches,
    /// nothing happens. Each branch resets the settings in the service, re-reads that dictionary,
    /// rebuilds the view and raises its event with "Reset".
    /// </summary>
    private void ResetDisplaySettings()
    {
        if (SelectedTabTask == this["Broadband"])
        {
            // Reset the profile colors
            _graphColorSettings.ResetProfileGraphColors();
            // Reset property and view
            _profileGraphItems = _graphColorSettings.ProfileGraphColors;
            GenerateProfileTable();
            ProfileChanged?.Invoke(this, "Reset");
        }
        else if (SelectedTabTask == this["Spectrum"])
        {
            // Reset the spectrum colors
            _graphColorSettings.ResetSpectrumGraphColors();
            _spectrumGraphItems = _graphColorSettings.SpectrumGraphColors;
            GenerateSpectrumTable();
            SpectrumChanged?.Invoke(this, "Reset");
        }
        else if (SelectedTabTask == this["PostProcessing"])
        {
            // Reset the post processing colors
            _graphColorSettings.ResetPostProcessingGraphColors();
            _postProcessingGraphItems = _graphColorSettings.PostProcessingGraphColors;
            GeneratePostProcessingTable();
            PostProcessingChanged?.Invoke(this, "Reset");
        }
        else if (SelectedTabTask == this["LineStyle"])
        {
            // Reset the line styles
            _graphColorSettings.ResetLineGraphStyles();
            _lineStyleItems = _graphColorSettings.LineGraphStyles;
            // Rebuilding replaces LineStylesItems, so any edits made in the old items are dropped.
            GenerateLineStyleTable();
            LineStyleChanged?.Invoke(this, "Reset");
        }
    }

    #region Event handlers

    /// <summary>
    /// Runs when the program language changes. It lets bindings re-read their localized text and
    /// rebuilds the title and tab headers in the new language. AppColor and SelectedTabTask are
    /// left as they are.
    /// </summary>
    private void ProgramSettings_LanguageChanged(object? sender, EventArgs e)
    {
        // Raising a change for LocalizableString makes bindings that depend on it re-evaluate in
        // the new language.
        RaisePropertyChanged(() => LocalizableString);
        Title = this["DisplaySettings"];

        PanelItems.Clear();
        PanelItems.Add(this["Broadband"]);
        PanelItems.Add(this["Spectrum"]);
        if (_appDetails.BkApplication == BkApplication.Verifier)
        {
            PanelItems.Add(this["PostProcessing"]);
        }
        PanelItems.Add(this["LineStyle"]);
    }

    #endregion

    #region Commands

    /// <summary>
    /// Expects an object array whose element 0 is MouseButtonEventArgs from a BKDataGrid and whose
    /// element 1 is a non-empty context string. Any other argument is ignored. "Broadband" and
    /// "Spectrum" select those grids; any other context is handled as post-processing.
    /// </summary>
    public ICommand MouseUpCommand
    {
        get
        {
            return _mouseUpCommand ?? (_mouseUpCommand = new MvxCommand<object[]>(e =>
            {
                // Check sender and invoked argument
                if (e[0] is not MouseButtonEventArgs args || args.Source is not BKDataGrid datagrid || e[1] is not string context || string.IsNullOrWhiteSpace(context)) return;

                // Open colour chooser if left button and source is the rectangle containg the color
                if (args.ChangedButton == MouseButton.Left && args.OriginalSource is Rectangle)
                {
                    // Select graph setting according to the currently selected task
                    if (context == "Broadband")
                    {
                        if (SelectedRow == null) return;

                        // Column 0 holds the display name built by GenerateProfileTable.
                        var selectedName = SelectedRow.Row.ItemArray[0].ToString();

                        // Applies the same naming rule as GenerateProfileTable in reverse, so the
                        // displayed name leads back to its dictionary entry.
                        KeyValuePair<string, GraphSettingsParameter> currentItem = _profileGraphItems.FirstOrDefault(c => selectedName.Contains("LN") ? c.Key == selectedName : c.Value.GraphConfigurationSetting.LocalName.Replace("Amb. ", "") == selectedName);

                        var defaultColor = currentItem.Value.GraphSetting.DefaultValue.ToColor();
                        // Transparent marks "no user colour", so the dialog falls back to the
                        // default.
                        var userColor = string.IsNullOrWhiteSpace(currentItem.Value.GraphSetting.Value) ? System.Drawing.Color.Transparent : currentItem.Value.GraphSetting.Value.ToColor();

                        // The dialog opens on the user colour if one is set, otherwise the
                        // default. CustomColors packs each colour as B*65536 + G*256 + R, so R=10,
                        // G=20, B=30 becomes 1971210.
                        System.Windows.Forms.ColorDialog colorDialog = new()
                        {
                            Color = (userColor == System.Drawing.Color.Transparent ? defaultColor : userColor),
                            CustomColors = string.IsNullOrWhiteSpace(currentItem.Value.GraphSetting.Value) ? new int[] { (defaultColor.B * 256 * 256) + (defaultColor.G * 256) + defaultColor.R, } : new int[] { (defaultColor.B * 256 * 256) + (defaultColor.G * 256) + defaultColor.R, (userColor.B * 256 * 256) + (userColor.G * 256) + userColor.R, }
                        };
                        // Nothing is saved or raised if the dialog is cancelled.
                        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // Shows a wait cursor during the save. It is cleared before the table
                            // is rebuilt.
                            Mouse.OverrideCursor = Cursors.Wait;

                            var newColor = colorDialog.Color.ToRgbString();
                            currentItem.Value.GraphSetting.Value = newColor;
                            // The same entry object held in _profileGraphItems was changed above,
                            // so this save writes the chosen colour.
                            _graphColorSettings.SaveSettings(currentItem, true);
                            // Redraw on the dialog
                            Mouse.OverrideCursor = null;

                            // Rebuilding the table is what makes the grid show the new colour.
                            GenerateProfileTable();
                            ProfileChanged?.Invoke(this, currentItem.Value.GraphConfigurationSetting.Name);
                        }
                    }
                    else if (context == "Spectrum")
                    {
                        // If no row is selected, the lookup matches nothing and the click is
                        // ignored.
                        SpectralNameItem? spectralNameItem = SelectedRow?.Row?.ItemArray[0] as SpectralNameItem;

                        // Matches on the configuration Name carried by the SpectralNameItem, not
                        // on the display text.
                        KeyValuePair<string, GraphSettingsParameter> currentItem = _spectrumGraphItems.FirstOrDefault(c => c.Value.GraphConfigurationSetting.Name == spectralNameItem?.Name);
                        // An unmatched lookup returns the default pair, whose Value is null.
                        if (currentItem.Value == null) return;

                        var defaultColor = currentItem.Value.GraphSetting.DefaultValue.ToColor();
                        var userColor = string.IsNullOrWhiteSpace(currentItem.Value.GraphSetting.Value) ? System.Drawing.Color.Transparent : currentItem.Value.GraphSetting.Value.ToColor();

                        System.Windows.Forms.ColorDialog colorDialog = new()
                        {
                            Color = (userColor == System.Drawing.Color.Transparent ? defaultColor : userColor),
                            CustomColors = string.IsNullOrWhiteSpace(currentItem.Value.GraphSetting.Value) ? new int[] { (defaultColor.B * 256 * 256) + (defaultColor.G * 256) + defaultColor.R, } : new int[] { (defaultColor.B * 256 * 256) + (defaultColor.G * 256) + defaultColor.R, (userColor.B * 256 * 256) + (userColor.G * 256) + userColor.R, }
                        };
                        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;

                            var newColor = colorDialog.Color.ToRgbString();
                            currentItem.Value.GraphSetting.Value = newColor;
                            _graphColorSettings.SaveSettings(currentItem, false);
                            // Redraw on the dialog
                            Mouse.OverrideCursor = null;

                            // Rebuilds the spectrum table so the grid shows the new colour.
                            GenerateSpectrumTable();
                            SpectrumChanged?.Invoke(this, currentItem.Value.GraphConfigurationSetting.Name);
                        }
                    }
                    else
                    {
                        if (SelectedRow == null) return;
                        // Removes the space that GeneratePostProcessingTable inserted, so
                        // "Parameter 1" finds the key "Parameter1".
                        KeyValuePair<string, GraphSettings> currentItem = _postProcessingGraphItems.FirstOrDefault(c => c.Key == SelectedRow.Row.ItemArray[0].ToString().Replace("Parameter ", "Parameter")); //remove the spaces

                        var defaultColor = currentItem.Value.DefaultValue.ToColor();
                        // As in the other branches, Transparent stands for "no user colour set".
                        var userColor = string.IsNullOrWhiteSpace(currentItem.Value.Value) ? System.Drawing.Color.Transparent : currentItem.Value.Value.ToColor();

                        System.Windows.Forms.ColorDialog colorDialog = new()
                        {
                            Color = (userColor == System.Drawing.Color.Transparent ? defaultColor : userColor),
                            CustomColors = string.IsNullOrWhiteSpace(currentItem.Value.Value) ? new int[] { (defaultColor.B * 256 * 256) + (defaultColor.G * 256) + defaultColor.R, } : new int[] { (defaultColor.B * 256 * 256) + (defaultColor.G * 256) + defaultColor.R, (userColor.B * 256 * 256) + (userColor.G * 256) + userColor.R, }
                        };
                        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;

                            var newColor = colorDialog.Color.ToRgbString();
                            currentItem.Value.Value = newColor;
                            // Post-processing entries are plain GraphSettings, so they are saved
                            // with SaveSimpleSettings.
                            _graphColorSettings.SaveSimpleSettings(currentItem, true);
                            // Redraw on the dialog
                            Mouse.OverrideCursor = null;

                            // Update Datatable
                            GeneratePostProcessingTable();

                            // The event carries the dictionary key, not a configuration Name.
                            PostProcessingChanged?.Invoke(this, currentItem.Key);
                        }
                    }
                }
            }));
        }
    }

    #endregion
}
