/*
 * Wraps an instrument's IP address as a bindable property and compares instruments by that address
 * alone.
 */
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Net;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class InstrumentViewModel
		: MvxNotifyPropertyChanged
		, IEqualityComparer<InstrumentViewModel>
	{
		private IPAddress _address;
		public IPAddress Address
		{
			get => _address;
			// SetProperty raises change notification, so bound views update when the address
			// changes.
			set => SetProperty(ref _address, value);
		}

		public bool Equals(InstrumentViewModel x, InstrumentViewModel y)
		{
			return Equals(x.Address, y.Address);
		}

		/// <summary>
		/// Performs simple hashing of the instrumet.
		/// </summary>
		public int GetHashCode(InstrumentViewModel obj)
		{
			const int p = 16777619;
			int hash = unchecked((int)2166136261);

			// A null address hashes as 0, matching Equals, which treats two null addresses as
			// equal.
			hash = (hash * p) ^ (obj.Address?.GetHashCode() ?? 0);

			return hash;
		}
	}
}
