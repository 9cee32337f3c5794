/*
 * A base for menu screens built from a list of action rows. Each GenericActionViewModel describes
 * one row: its section and row position, texts, image, optional command and optional toggle
 * button.
 */
using System.Collections.Generic;
using System.Windows.Input;
using MvvmCross.Localization;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public abstract class GenericTableMenuViewModel : BaseViewModel
    {
        protected GenericTableMenuViewModel(IMvxTextProvider textProvider) : base(textProvider)
        {
            Actions = new List<GenericActionViewModel>();
        }

        public List<GenericActionViewModel> Actions { get; set; }
    }

    public class GenericActionViewModel
    {
        public int Section { get; set; }
        public int Row { get; set; }
        public bool IsLong { get; set; }
        public bool IsLongDetailed { get; set; }

        public string Text { get; set; }

        public string DetailedText { get; set; }

        public ICommand Command { get; set; }

        /// <summary>
        /// Derived from Command, so a row with a null command reports false.
        /// </summary>
        public bool HasCommand => Command != null;

        public string Image { get; set; }

        public bool StartToggleButtonValue { get; set; } = false;

        public bool ShowToggleButton { get; set; } = false;

        /// <summary>
        /// The default of -1 is kept unless a toggle id is assigned.
        /// </summary>
        public int ToggleButtonId { get; set; } = -1;

        public bool IsEnabled { get; set; } = true;
    }
}
