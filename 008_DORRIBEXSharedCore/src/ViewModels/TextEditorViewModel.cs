/*
 * Backs a text-entry screen that returns the user's text as its result. The base class holds the
 * input, an optional feedback function, and the close and cancel commands; TextEditorViewModel
 * fills them from a TextEditorViewModelParameter. Each change to UserInput reruns the feedback
 * function. Closing returns UserInput, while cancelling returns null.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class TextEditorBaseViewModel<T> : BaseViewModel<T, string>
	{
		internal readonly BKNavigationService _navigationService;

		public TextEditorBaseViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
		{
			_navigationService = navigationService as BKNavigationService;
		}

		object _value;

		public virtual object OriginalValue
		{
			get => _value;
			set => SetProperty(ref _value, value);
		}

		string _description;
		public string Description
		{
			get => _description;
			set => SetProperty(ref _description, value);
		}

		string _userInput;
		public string UserInput
		{
			get => _userInput;
			set
			{
				// Feedback is computed after the field is stored, so it reflects the new input.
				// With no feedback function, UserInputFeedback keeps its last value.
				SetProperty(ref _userInput, value);

				if (GetInputFeedback != null)
					UserInputFeedback = GetInputFeedback(UserInput);
			}
		}

		public Func<string, string> GetInputFeedback { get; set; }

		string _userInputFeedback;
		public string UserInputFeedback
		{
			get => _userInputFeedback;
			set => SetProperty(ref _userInputFeedback, value);
		}

		internal Type _valueType;
		public Type ValueType => _valueType;

		internal IMvxAsyncCommand _CloseViewCommand;
		public virtual IMvxAsyncCommand CloseViewCommand => _CloseViewCommand ?? (_CloseViewCommand = new MvxAsyncCommand(CloseViewAsync));

		IMvxAsyncCommand _CancelCommand;
		public IMvxAsyncCommand CancelCommand => _CancelCommand ?? (_CancelCommand = new MvxAsyncCommand(CancelAsync));

		/// <summary>
		/// Does nothing in the base class; TextEditorViewModel overrides it to load its parameter.
		/// </summary>
		public override void Prepare(T parameter)
		{

		}

		async Task CloseViewAsync() => await _navigationService.Close(this, UserInput).ConfigureAwait(false);
		async Task CancelAsync() => await _navigationService.Close(this, null).ConfigureAwait(false);
	}



	public class TextEditorViewModel : TextEditorBaseViewModel<TextEditorViewModelParameter>
	{
        public TextEditorViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider, navigationService)
        {

        }

        public override void Prepare(TextEditorViewModelParameter parameter)
		{
			// GetInputFeedback is assigned before UserInput, so setting the input below already
			// produces feedback.
			GetInputFeedback = parameter?.GetInputFeedback;
			Description = parameter?.Description ?? "";
			_valueType = parameter?.ValueType;
			OriginalValue = parameter?.OriginalValue ?? "";
			UserInput = OriginalValue?.ToString() ?? "";
			Name = parameter?.Name ?? "";

			// Forces a leading minus: "5" becomes "-5", "-5" is left as is, and an empty input
			// becomes "-".
			if (parameter != null && parameter.AlwaysNegative && !UserInput.StartsWith("-"))
				UserInput = "-" + UserInput;
		}
	}

	
}
