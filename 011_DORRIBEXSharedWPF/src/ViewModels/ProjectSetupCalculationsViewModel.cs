/*
 * Binds the calculation settings of the project that is current at construction to a WPF view.
 * Each editable property reads from _project.AppSetup and writes through
 * IBaProjectService.UpdateAppSetup, keyed by the setting's name, then raises its own change
 * notification. Numeric setters call ValidateNumber first; it shows an error box owned by
 * ParentWindow and rejects the value. Selections map list entries or indexes to enum values, and
 * read-only flags derived from the chosen standard tell the view which controls apply.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectSetupCalculationsViewModel : BaseViewModel
    {
        /// <summary>
        /// The only write path: every setter goes through UpdateAppSetup, while getters read
        /// _project directly.
        /// </summary>
        private readonly IBaProjectService _projectService;

        private string _localizableString;
        /// <summary>
        /// Owner of the error message boxes; it stays null until the view assigns ParentWindow.
        /// </summary>
        private Window _parentWindow;
        /// <summary>
        /// Captured once in the constructor, so a later change of CurrentProject on the service is
        /// not seen here.
        /// </summary>
        private readonly IProject _project;

        public string LocalizableString
        {
            get { return this._localizableString; }
            set { this.SetProperty<string>(ref _localizableString, value); }
        }

        public Window ParentWindow
        {
            get => _parentWindow;
            set => _parentWindow = value;
        }

        public ProjectSetupCalculationsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService)
            : base(textProvider)
        {
            _projectService = projectService;
            _project = projectService.CurrentProject;
            // Signals every property so bindings re-read all values from the captured project.
            this.RaiseAllPropertiesChanged();
        }

        public System.Windows.Media.ImageSource AirborneIcon => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne);

        public System.Windows.Media.ImageSource FacadeIcon => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade);

        public System.Windows.Media.ImageSource ImpactIcon => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact);

        /// <summary>
        /// The limit inserted into the localized text depends on the standard: ISO717v2, EN717v3 or
        /// EN717v4 give 8, and any other standard, e.g. NEN5077, gives 6.
        /// </summary>
        public string CalculationsL1Check6dBRuleText => string.Format(GetText("CalculationsL1Check6dBRule"), (_project.AppSetup.Standard == BACalculation.SuppStd.ISO717v2
                        || _project.AppSetup.Standard == BACalculation.SuppStd.EN717v3
                        || _project.AppSetup.Standard == BACalculation.SuppStd.EN717v4)
                ? 8
                : 6);

        public event System.EventHandler<FieldGotFocusEvenArgs> FieldGotFocus;

        /// <summary>
        /// Forwards the focused field's name to subscribers; with none attached, nothing happens.
        /// </summary>
        public void FieldSelected(string name)
        {
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }

        public KeyValuePair<string, BACalculation.Precision> SelectedRefCurveIncrement
        {
            get
            {
                // If the stored increment matches no list entry, FirstOrDefault yields a default
                // pair with a null key.
                return RefCurveIncrementList.FirstOrDefault(x => x.Value == _project.AppSetup.RefCurveIncrement);
            }
            set
            {
                // nameof keeps only the last identifier, so the key passed is "RefCurveIncrement";
                // renaming the AppSetup member changes the key sent to the service.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.RefCurveIncrement), value.Value);
                this.RaisePropertyChanged(nameof(SelectedRefCurveIncrement));
            }
        }

        /// <summary>
        /// The interpolated 0.1 is formatted with the current culture, so a comma-decimal culture
        /// shows "0,1 dB".
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, BACalculation.Precision>> RefCurveIncrementList { get; } =
            new MvxObservableCollection<KeyValuePair<string, BACalculation.Precision>>(new KeyValuePair<string, BACalculation.Precision>[]
            {
                new KeyValuePair<string, BACalculation.Precision>("1 dB", BACalculation.Precision.onedB),
                new KeyValuePair<string, BACalculation.Precision>($"{0.1} dB", BACalculation.Precision.tenthdB)
            });

        public bool EnsembleAveraging
        {
            get => _project.AppSetup.EnsembleAveraging;
            set
            {
                 _projectService.UpdateAppSetup(nameof(_project.AppSetup.EnsembleAveraging), value);
                 this.RaisePropertyChanged(nameof(EnsembleAveraging));
            }
        }

        public double T0s
        {
            get => _project.AppSetup.T0;
            set
            {
                // A rejected value is not stored; re-raising the notification makes the bound
                // control show the stored value again. For example, 12 is refused and 0.5 is
                // accepted.
                if (!ValidateNumber(value, 0.01, 10)) { this.RaisePropertyChanged(nameof(T0s)); return; }
                // The validated double is narrowed to float before it is handed to the service.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.T0), (float)value);
                this.RaisePropertyChanged(nameof(T0s));
            }
        }

        public KeyValuePair<string, CalculateUsing> SelectedCalculateUsing
        {
            get
            {
                // An unmatched CalculateUsing value yields a default pair with a null key, as with
                // the increment list.
                return CalculateUsingList.FirstOrDefault(x => x.Value == _project.AppSetup.CalculateUsing);
            }
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.CalculateUsing), value.Value);
                this.RaisePropertyChanged(nameof(SelectedCalculateUsing));
            }
        }

        public MvxObservableCollection<KeyValuePair<string, CalculateUsing>> CalculateUsingList { get; } =
            new MvxObservableCollection<KeyValuePair<string, CalculateUsing>>(new[]
            {
                new KeyValuePair<string, CalculateUsing>("T20", CalculateUsing.T20),
                new KeyValuePair<string, CalculateUsing>("T30", CalculateUsing.T30)
            });

        public bool CorrectForBackgroundNoise
        {
            get => _project.AppSetup.CorrectForBackgroundNoise;
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.CorrectForBackgroundNoise), value);
                this.RaisePropertyChanged(nameof(CorrectForBackgroundNoise));
            }
        }

        public bool Check6dBRule
        {
            get => _project.AppSetup.L1Check6dBRule;
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1Check6dBRule), value);
                this.RaisePropertyChanged(nameof(Check6dBRule));
            }
        }

        public bool CheckStdDeviation
        {
            get => _project.AppSetup.L1L2CheckStdDeviation;
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2CheckStdDeviation), value);
                this.RaisePropertyChanged(nameof(CheckStdDeviation));
            }
        }

        /// <summary>
        /// Flags nest: NEN5077 sets all three, NEN2718 sets IsNEN06Selected and IsNEN19Selected,
        /// and EN717v4 sets only IsNEN19Selected. None of them raises its own notification.
        /// </summary>
        public bool IsNENSelected => _project.AppSetup.Standard == BACalculation.SuppStd.NEN5077;
        public bool IsNEN06Selected => IsNENSelected || _project.AppSetup.Standard == BACalculation.SuppStd.NEN2718;
        public bool IsNEN19Selected => IsNEN06Selected || _project.AppSetup.Standard == BACalculation.SuppStd.EN717v4;

        public bool RubberHammer
        {
            get => _project.AppSetup.RubberHammer;
            set
            {
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.RubberHammer), value);
                this.RaisePropertyChanged(nameof(RubberHammer));
                // FloorTypeEnabled is derived from RubberHammer and must be re-raised here, or the
                // floor type control keeps its old enabled state.
                this.RaisePropertyChanged(nameof(FloorTypeEnabled));
            }
        }

        public bool FloorTypeEnabled => _project.AppSetup.RubberHammer;

        /// <summary>
        /// Entry order must match the FloorType index mapping: 0 is wood, 1 is stone.
        /// </summary>
        public IList<string> FloorTypeList => new List<string> { base["Wood"], base["Stone"] };

        public int FloorType
        {
            // Any value other than wood shows as index 1.
            get => _project.AppSetup.FloorType == BACalculation.FloorType.wood ? 0 : 1;
            set
            {
                // Every index except 0, including -1 for an empty selection, stores stone.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.FloorType), value == 0 ? BACalculation.FloorType.wood : BACalculation.FloorType.stone);
                this.RaisePropertyChanged(nameof(FloorType));
            }
        }

        public double CalculationSettingsCr
        {
            get => _project.AppSetup.Cr;
            set
            {
                if (!ValidateNumber(value, -10, 10)) { this.RaisePropertyChanged(nameof(CalculationSettingsCr)); return; }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.Cr), (float)value);
                this.RaisePropertyChanged(nameof(CalculationSettingsCr));
            }
        }

        public double CalculationSettingsCL
        {
            get => _project.AppSetup.CL;
            set
            {
                if (!ValidateNumber(value, -3, 20)) { this.RaisePropertyChanged(nameof(CalculationSettingsCL)); return; }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.CL), (float)value);
                this.RaisePropertyChanged(nameof(CalculationSettingsCL));
            }
        }

        /// <summary>
        /// The index is cast straight to the enum, so the order of these entries must follow the
        /// enum's integer values.
        /// </summary>
        public IList<string> TrafficTypeList => new List<string> { base["Road"], base["Rail"], base["Air"], base["Other"] };

        public int TrafficType
        {
            get => (int)_project.AppSetup.TrafficType;
            set
            {
                // There is no range check, so an index outside the list is cast and stored as is.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.TrafficType), (BACalculation.TrafficType)value);
                this.RaisePropertyChanged(nameof(TrafficType));
            }
        }

        /// <summary>
        /// Derived from the standard and read only when bindings refresh.
        /// </summary>
        public bool IsIso10140Selected => _project.AppSetup.Standard == BACalculation.SuppStd.ISO10140v4;

        public int NumberOfElements
        {
            get => _project.AppSetup.NumberOfElements;
            set
            {
                // The int is widened to double for the check; 0 and 101 are refused, while 1 and
                // 100 pass.
                if (!ValidateNumber(value, 1, 100)) { this.RaisePropertyChanged(nameof(NumberOfElements)); return; }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.NumberOfElements), value);
                this.RaisePropertyChanged(nameof(NumberOfElements));
            }
        }

        /// <summary>
        /// Like the other standard flags, raises no notification of its own.
        /// </summary>
        public bool IsAstmSelected => _project.AppSetup.Standard == BACalculation.SuppStd.AstmE1007;

        public double CalculationSettingsOILR
        {
            get => _project.AppSetup.COILR_Correction;
            set
            {
                // The same -10 to 10 range as Cr, and the value is narrowed to float likewise.
                if (!ValidateNumber(value, -10, 10)) { this.RaisePropertyChanged(nameof(CalculationSettingsOILR)); return; }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.COILR_Correction), (float)value);
                this.RaisePropertyChanged(nameof(CalculationSettingsOILR));
            }
        }

        public double CalculationSettingsOITL
        {
            get => _project.AppSetup.OITL_Correction;
            set
            {
                if (!ValidateNumber(value, -10, 10)) { this.RaisePropertyChanged(nameof(CalculationSettingsOITL)); return; }
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.OITL_Correction), (float)value);
                this.RaisePropertyChanged(nameof(CalculationSettingsOITL));
            }
        }

        /// <summary>
        /// Bounds are inclusive, so Cr = 10 passes and 10.5 fails. On failure, the lower and upper
        /// limits are formatted into the localized "ValidateNumber" text.
        /// </summary>
        private bool ValidateNumber(double value, double lower, double upper)
        {
            if (value < lower || value > upper)
            {
                WriteMessage(string.Format(base["ValidateNumber"], lower, upper));
                return false;
            }

            return true;
        }

        private void WriteMessage(string msg)
        {
            // Modal box with an OK button and an exclamation icon; the caller resumes only after
            // it is dismissed.
            EnvMessageBox.Show(ParentWindow, msg, base["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Exclamation);
        }
    }
}
