/*
 * Two MvvmCross view-model bases, one plain and one taking a navigation parameter. Both look up
 * localised text through the injected text provider and expose `Name` and `PageActive` with change
 * notification. Only the plain base tracks visibility from the view lifecycle, holds
 * engineering-unit state and installs a static mouse-wheel zoom command. Setting
 * `UseEngineeringUnit` records whether the value changed and then calls the virtual
 * `UpdateEngineeringUnit`, which derived classes override to rebuild their axes.
 */
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using System.Runtime.CompilerServices;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public abstract class BaseViewModel : MvxViewModel
    {
        public IMvxTextProvider TextProvider { get; }

        /// <summary>
        /// Returns the localized string accessable via standard mvvm cross binding syntax within a view.
        /// Do not use this in viewmodels.
        /// </summary>
        public IMvxLanguageBinder TextSource => new MvxLanguageBinder("", "");

        /// <summary>
        /// Static and replaced by every constructor call, so all instances share the command
        /// created last.
        /// </summary>
        protected static IViewCommand<OxyMouseWheelEventArgs> BKZoomWheel { get; private set; }

        /// <summary>
        /// Defaults to Imperial for every new instance.
        /// </summary>
        protected VibrationUnitType CurrenVibrationUnit = VibrationUnitType.Imperial;

        /// <summary>
        /// This property marks that we are in a transition of CF and EU axis
        /// </summary>
        protected bool SwitchedToFromCrestfactor;
        /// <summary>
        /// Set by the `UseEngineeringUnit` setter and overwritten by derived
        /// `UpdateEngineeringUnit` overrides.
        /// </summary>
        protected bool EngineeringUnitAxisChanged;

        private bool _useEngineeringUnit = false;

        protected BaseViewModel(IMvxTextProvider textProvider)
        {
            TextProvider = textProvider;
            ShowDone = false;

            BKZoomWheel = new DelegatePlotCommand<OxyMouseWheelEventArgs>((view, controller, args) => 
            {
                BkHandleZoomByWheel(view, args);
            });
        }


        /// <summary>
        /// The zoom step scales with the wheel delta. A delta of 120 with factor 1 gives a step of
        /// 0.12, and holding Control requests fine control.
        /// </summary>
        private static void BkHandleZoomByWheel(
            IPlotView view,
            OxyMouseWheelEventArgs args,
            double factor = 1.0)
        {
            var mw = new BKZoomStepManipulator(view)
            {
                Step = args.Delta * 0.001 * factor,
                FineControl = args.IsControlDown
            };
            mw.Started(args);
        }

        public object MyView { get; set; }

        public string GetText(string text)
        {
            // The key is looked up with empty namespace and type names. With no text provider the
            // result is null.
            return TextProvider?.GetText("", "", text);
        }

        /// <summary>
        /// value for current locale
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value for current locale</returns>
        public string this[string key]
        {
            get { return GetText(key); }
        }

        private string _name;
        public virtual string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged();
            }
        }

        public virtual void SetEditValue(string propertyName, string value)
        {

        }

        /// <summary>
        /// Reacts on a confirmation
        /// </summary>
        public bool ShowDone { get; set; }

        public bool IsVisible { get; set; }

        private bool _pageActive;
        public virtual bool PageActive
        {
            get => _pageActive;
            set
            {
                _pageActive = value;
                RaisePropertyChanged();
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                RaisePropertyChanged();
                // The two command properties are re-announced as well, so bindings that depend on
                // the busy state re-read them.
                RaisePropertyChanged("NavigateToDeviceConfigurationPageCommand");
                RaisePropertyChanged("NavigateToSettingsPageCommand");
            }
        }

        public bool IsVibration { get; set; }

        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                // The change is checked before `SetProperty` stores the new value.
                // `UpdateEngineeringUnit` still runs when the value is unchanged.
                EngineeringUnitAxisChanged = _useEngineeringUnit != value;
                SetProperty(ref _useEngineeringUnit, value);

                UpdateEngineeringUnit();
            }
        }

        /// <summary>
        /// Updates the engineeing unit visibility
        /// </summary>
        protected virtual void UpdateEngineeringUnit()
        {
        }

        public override void ViewAppeared()
        {
            // Set before the base call, so code reacting to the appearance already sees the view
            // as visible.
            IsVisible = true;
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            IsVisible = false;
            base.ViewDisappeared();
        }
    }

    /// <summary>
    /// Generic counterpart for view models that receive a navigation parameter. It has no
    /// visibility tracking, engineering-unit handling or zoom command.
    /// </summary>
    public abstract class BaseViewModel<TParameter> : MvxViewModel<TParameter>
    {
        public IMvxTextProvider TextProvider { get; }

        /// <summary>
        /// Returns the localized string accessable via standard mvvm cross binding syntax within a view.
        /// Do not use this in viewmodels.
        /// </summary>
        public IMvxLanguageBinder TextSource => new MvxLanguageBinder("", "");

        protected BaseViewModel(IMvxTextProvider textProvider)
        {
            TextProvider = textProvider;
            ShowDone = false;
        }

        public object MyView { get; set; }

        public string GetText(string text)
        {
            // Same lookup as the non-generic base: empty namespace and type names, and null
            // without a text provider.
            return TextProvider?.GetText("", "", text);
        }

        /// <summary>
        /// value for current locale
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value for current locale</returns>
        public string this[string key]
        {
            get { return GetText(key); }
        }

        private string _name;
        public virtual string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged();
            }
        }

        public virtual void SetEditValue(string propertyName, string value)
        {

        }

        /// <summary>
        /// Reacts on a confirmation
        /// </summary>
        public bool ShowDone { get; set; }

        private bool _pageActive;
        public virtual bool PageActive
        {
            get => _pageActive;
            set
            {
                _pageActive = value;
                RaisePropertyChanged();
            }
        }
    }
}
