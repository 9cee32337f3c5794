/*
 * Base view model for settings panels, adding an expanded flag and a PropertyManuallyModified
 * event that derived classes raise through OnPropertyManuallyModified.
 */
using MvvmCross.ViewModels;
using System.ComponentModel;


namespace DORRIBEX.Shared.WPF.ViewModels
{
	/// <summary>
	/// Base clss to allow for easier editing/expanding of the User Interface parameters
	/// </summary>
	public class SettingsViewModel: MvxNotifyPropertyChanged
	{
		private bool _isExpanded;

        public delegate void PropertyManuallyModifiedEventHandler(object sender, PropertyChangedEventArgs e);
        public event PropertyManuallyModifiedEventHandler? PropertyManuallyModified;

        /// <summary>
        /// Raises PropertyManuallyModified with this object as sender, as ResidualSettingsViewModel
        /// does after CorrectForResidual changes.
        /// </summary>
        protected virtual void OnPropertyManuallyModified(PropertyChangedEventArgs e)
        {
            PropertyManuallyModified?.Invoke(this, e);
        }


        public virtual bool IsExpanded
		{
			get => _isExpanded;
			set => SetProperty(ref _isExpanded, value);
		}
	}
}
