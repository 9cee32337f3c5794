/*
 * Base view model for MvvmCross pages that take a typed parameter and return a typed result. It
 * adds localized text lookup through an injected text provider, and two properties, Name and
 * PageActive, that raise change notifications so bound views refresh.
 */
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class AddStaticIpViewModelPrepareData
	{
		public Enums.InstrumentDeviceType InstrumentDeviceType { get; set; }

	}


	public abstract class BaseViewModel<TParameter, TResult> : MvxViewModel<TParameter, TResult>
	{
		private string _name;
		private bool _pageActive;
		public IMvxTextProvider TextProvider { get; }
		/// <summary>
		/// A new binder is created on every read of this property.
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
			// Returns null when no text provider was supplied, because of the null-conditional
			// call.
			return TextProvider?.GetText("", "", text);
		}

		/// <summary>
		/// Lets bindings look up localized text by key, for example this["Save"].
		/// </summary>
		public string this[string key] => GetText(key);


		public virtual string Name
		{
			get => _name;
			set
			{
				_name = value;
				// The property name is a string literal, so renaming the property requires
				// updating it here too.
				this.RaisePropertyChanged("Name");
			}
		}

		/// <summary>
		/// Default implementation does not do anything,
		/// needs to get overwritten if its needed
		/// </summary>
		public virtual void SetEditValue(string propertyName, string value)
		{

		}

		public bool ShowDone { get; set; }

		public virtual bool PageActive
		{
			get => _pageActive;
			set
			{
				_pageActive = value;
				this.RaisePropertyChanged("PageActive");
			}
		}
	}
}
