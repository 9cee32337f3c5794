using System;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Describes one imported item. Every setter raises change notification for binding.
    /// </summary>
    public class ImportMetadata : MvxNotifyPropertyChanged
    {
        private DateTime _creationTime;
        private string _name;
        private string _additionalInformation;
		private string _measurementName;

        /// <summary>
        /// Gets or sets the creation time.
        /// </summary>
        /// <value>The creation time.</value>
        public DateTime CreationTime
        {
            get { return _creationTime; }
            set { SetProperty(ref _creationTime, value); }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        /// <summary>
        /// Gets or sets the additional information.
        /// </summary>
        /// <value>The additional information.</value>
        public string AdditionalInformation
        {
            get { return _additionalInformation; }
            set { SetProperty(ref _additionalInformation, value); }
        }

		/// <summary>
		/// Gets or sets the measurement name.
		/// </summary>
		/// <value>The measurement name.</value>
		public string MeasurementName
		{
			get { return _measurementName; }
			set { SetProperty(ref _measurementName, value); }
		}
    }
    
    /// <summary>
    /// Adds a thumbnail for the recent-imports list.
    /// </summary>
    public class RecentImportMetadata : ImportMetadata
    {
	    /// <summary>
	    /// Copies creation time, name and additional information only. MeasurementName is not
	    /// carried over and stays null.
	    /// </summary>
	    public RecentImportMetadata (ImportMetadata metadata)
	    {
		    this.CreationTime = metadata.CreationTime;
			this.Name = metadata.Name;
		    this.AdditionalInformation = metadata.AdditionalInformation;
	    }

	    public RecentImportMetadata()
	    {

	    }

	    private string thumbnailImage;

	    public string ThumbnailImage
	    {
		    get { return thumbnailImage; }
		    set { SetProperty(ref thumbnailImage, value); }
	    }
    }
}
