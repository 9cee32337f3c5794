/*
 * Keeps a map location with address fields for data binding, and turns it into a list of named
 * SettingsParameter strings and back. Every setter goes through MvvmCross SetProperty, so bound
 * views are told of changes. Save appends a LocationVersion entry, then coordinate, address,
 * region and span entries. Load reads them back by name, but only when LocationVersion equals the
 * Version constant. For each group it looks for that group's first key to decide whether to
 * rebuild the object. Numbers are written and parsed with the same ISaveAndLoad FormatProvider,
 * which is resolved from the MvvmCross IoC container when the object is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;

namespace DORRIBEX.Shared.Core.Models
{
	public class GeoPlacemark : MvxNotifyPropertyChanged
	{
		/// <summary>
		/// Resolved in the field initializer, so an ISaveAndLoad must be registered with the
		/// MvvmCross IoC container before any GeoPlacemark is created. Save and Load use its
		/// FormatProvider for every number, so writing and parsing share one number format.
		/// </summary>
		protected ISaveAndLoad SaveAndLoad = Mvx.IoCProvider.Resolve<ISaveAndLoad>();

		private GeoCoordinate _coordinate;
		private GeoCoordinate _coordinateSpan;
        /// <summary>
        /// Save writes this as LocationVersion, and Load drops a whole list whose LocationVersion
        /// differs. For example, a list saved with 1 leaves every property unchanged.
        /// </summary>
        private const int Version = 2;
	    
		public enum MapTypes
		{
			// ReSharper disable once UnusedMember.Global
			Standard = 0,
			Satellite = 1,
			Hybrid = 2,
			SatelliteFlyover = 3,
			HybridFlyover = 4
		}

		public GeoCoordinate Coordinate
		{
			get { return _coordinate; }
			set { SetProperty(ref _coordinate, value); }
		}

		public GeoCoordinate CoordinateSpan
		{
			get { return _coordinateSpan; }
			set { SetProperty(ref _coordinateSpan, value); }
		}

		public bool AddressDefined
		{
			get
			{
				// PostalCode is not part of the check. Street, City, State and Country all set
				// with no postal code gives true, while any one of those four being null or empty
				// gives false.
				string[] addressParts = { Street, City, State, Country };
				return addressParts.All(part => !string.IsNullOrEmpty(part));
			}
		}

		#region Address
		private string _street;
		private string _country;
		private string _postalCode;
		private string _city;
		private string _state;
		private GeoRegion _region;
		private bool _editMode;

		public string Street
		{
			get { return _street; }
			set { SetProperty(ref _street, value); }
		}

		public string Country
		{
			get { return _country; }
			set { SetProperty(ref _country, value); }
		}

		public string PostalCode
		{
			get { return _postalCode; }
			set { SetProperty(ref _postalCode, value); }
		}

		public string City
		{
			get { return _city; }
			set { SetProperty(ref _city, value); }
		}

		public string State
		{
			get { return _state; }
			set { SetProperty(ref _state, value); }
		}


		public GeoRegion Region
		{
			get { return _region; }
			set { SetProperty(ref _region, value); }
		}

		#endregion

		public GeoPlacemark DeepCopy()
		{
			return (GeoPlacemark)MemberwiseClone();
		}
		

		/// <summary>
		/// Only stored and announced: nothing in this class reads it, and Save does not write it.
		/// </summary>
		public bool EditMode
		{
			get { return _editMode; }
			set { SetProperty(ref _editMode, value); }
		}

        /// <summary>
        /// Appends to the caller's list without clearing it, so saving twice into one list repeats
        /// every name. Load then takes the first entry of each name.
        /// </summary>
        public void Save(List<SettingsParameter> settings)
        {
            SettingsParameter setting = new SettingsParameter();

            setting.Name = "LocationVersion";
            setting.Value = Version.ToString();
            settings.Add(setting);

            // Coordinate entries are written only when Coordinate is set. On Load, a missing
            // Latitude entry means the current Coordinate is kept.
            if (Coordinate != null)
            {
                setting = new SettingsParameter();
                setting.Name = "Latitude";
                setting.Value = Coordinate.Latitude.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);

                setting = new SettingsParameter();
                setting.Name = "Longitude";
                setting.Value = Coordinate.Longitude.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);
                setting = new SettingsParameter();
                setting.Name = "Uncertainty";
                setting.Value = Coordinate.Uncertainty.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);
            }
            // Address entries are always written, with a null Value when the property is null, so
            // Load can reset those fields.
            setting = new SettingsParameter();
            setting.Name = "Street";
            setting.Value = Street;
            settings.Add(setting);

            setting = new SettingsParameter();
            setting.Name = "City";
            setting.Value = City;
            settings.Add(setting);

            setting = new SettingsParameter();
            setting.Name = "PostalCode";
            setting.Value = PostalCode;
            settings.Add(setting);

            setting = new SettingsParameter();
            setting.Name = "State";
            setting.Value = State;
            settings.Add(setting);

            setting = new SettingsParameter();
            setting.Name = "Country";
            setting.Value = Country;
            settings.Add(setting);
            // Region and its Center must both be set. A Region without a Center is not saved at
            // all, Radius included.
            if (Region != null && Region.Center != null)
            {
                setting = new SettingsParameter();
                setting.Name = "RegionCenterLatitude";
                setting.Value = Region.Center.Latitude.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);

                setting = new SettingsParameter();
                setting.Name = "RegionCenterLongitude";
                setting.Value = Region.Center.Longitude.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);

                setting = new SettingsParameter();
                setting.Name = "RegionCenterUncertainty";
                setting.Value = Region.Center.Uncertainty.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);

                setting = new SettingsParameter();
                setting.Name = "RegionRadius";
                setting.Value = Region.Radius.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);
            }

            if (CoordinateSpan != null)
            {
                setting = new SettingsParameter();
                setting.Name = "CoordinateSpanLatitude";
                setting.Value = CoordinateSpan.Latitude.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);

                setting = new SettingsParameter();
                setting.Name = "CoordinateSpanLongitude";
                setting.Value = CoordinateSpan.Longitude.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);

                setting = new SettingsParameter();
                setting.Name = "CoordinateSpanUncertainty";
                setting.Value = CoordinateSpan.Uncertainty.ToString(SaveAndLoad.FormatProvider);
                settings.Add(setting);
            }
        }

        /// <summary>
        /// Restores properties from entries written by Save, matching by Name and taking the first
        /// entry of each name. A null or empty list, or a LocationVersion other than 2, leaves
        /// everything as it was.
        /// </summary>
        public void Load(List<SettingsParameter> settings)
        {
            // Any parse failure is swallowed. Properties assigned before the failing entry keep
            // their new values and the rest keep their old ones; for example, a bad Longitude
            // leaves Coordinate as a new object with only Latitude read.
            try
            {
                if (settings != null && settings.Count > 0)
                {
                    // A missing LocationVersion gives Convert.ToInt32(null), which is 0, so such a
                    // list never matches Version.
                    int version = Convert.ToInt32(settings.FirstOrDefault(s => s.Name == "LocationVersion")?.Value);
                    if (version == Version)
                    {
                        if(settings.FirstOrDefault(s => s.Name == "Latitude") != null)
                        {
                            // A new GeoCoordinate is assigned instead of editing the old one, so a
                            // Coordinate object handed out earlier is not changed by loading.
                            Coordinate = new GeoCoordinate();
                            Coordinate.Latitude = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "Latitude")?.Value, SaveAndLoad.FormatProvider);
                            Coordinate.Longitude = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "Longitude")?.Value, SaveAndLoad.FormatProvider);
                            Coordinate.Uncertainty = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "Uncertainty")?.Value, SaveAndLoad.FormatProvider);
                        }
                        // Address fields are overwritten even when their key is absent, and then
                        // become null.
                        Street = settings.FirstOrDefault(s => s.Name == "Street")?.Value;
                        City = settings.FirstOrDefault(s => s.Name == "City")?.Value;
                        PostalCode = settings.FirstOrDefault(s => s.Name == "PostalCode")?.Value;
                        State = settings.FirstOrDefault(s => s.Name == "State")?.Value;
                        Country = settings.FirstOrDefault(s => s.Name == "Country")?.Value;
                        // Rebuilt only when RegionCenterLatitude exists; otherwise the previous
                        // Region is kept. A missing RegionRadius reads as 0.
                        if (settings.FirstOrDefault(s => s.Name == "RegionCenterLatitude") != null)
                        {
                            Region = new GeoRegion();
                            Region.Center = new GeoCoordinate();
                            Region.Center.Latitude = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "RegionCenterLatitude")?.Value, SaveAndLoad.FormatProvider);
                            Region.Center.Longitude = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "RegionCenterLongitude")?.Value, SaveAndLoad.FormatProvider);
                            Region.Center.Uncertainty = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "RegionCenterUncertainty")?.Value, SaveAndLoad.FormatProvider);
                            Region.Radius = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "RegionRadius")?.Value, SaveAndLoad.FormatProvider);

                        }
                        // Same rule as Coordinate: the span is rebuilt only when
                        // CoordinateSpanLatitude exists, and its other missing parts read as 0.
                        if (settings.FirstOrDefault(s => s.Name == "CoordinateSpanLatitude") != null)
                        {
                            CoordinateSpan = new GeoCoordinate()
                            {
                                Latitude = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "CoordinateSpanLatitude")?.Value, SaveAndLoad.FormatProvider),
                                Longitude = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "CoordinateSpanLongitude")?.Value, SaveAndLoad.FormatProvider),
                                Uncertainty = Convert.ToDouble(settings.FirstOrDefault(s => s.Name == "CoordinateSpanUncertainty")?.Value, SaveAndLoad.FormatProvider)
                            };
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
	}
}
