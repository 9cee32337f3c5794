/*
 * Keeps an observable list of WebXi services whose first entry is a master service built through
 * the MvvmCross IoC container and flagged IsMaster. The list is exposed through list-style
 * members, and list changes are re-raised as this object's CollectionChanged with the same event
 * args. Remove, RemoveAt and Clear never drop the master, while most other list members pass
 * straight through. Serial numbers are mapped to instrument identifications built from each
 * service's device information.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using MvvmCross;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public class MultiWebXiService : IMultiWebXiService
    {
        public WebXiService Master { get; }
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        private readonly ObservableCollection<IWebXiService> _list = new ObservableCollection<IWebXiService>();

        public MultiWebXiService()
        {
            // Subscribed before the master is added, so adding it raises the event while no
            // outside handler can be attached yet.
            _list.CollectionChanged += _list_CollectionChanged;

            Master = Mvx.IoCProvider.IoCConstruct<WebXiService>();
            Master.IsMaster = true;
            _list.Add(Master);
        }

        private void _list_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        public IEnumerator<IWebXiService> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public void Add(IWebXiService item)
        {
            _list.Add(item);
        }

        public void Clear()
        {
            // ToArray snapshots the non-master entries so the list is not modified while being
            // enumerated. Each removal raises its own Remove notification.
            foreach (IWebXiService item in _list.Where(p => p != Master).ToArray())
            {
                _list.Remove(item);
            }
        }

        public bool Contains(IWebXiService item)
        {
            return _list.Contains(item);
        }

        public void CopyTo(IWebXiService[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public bool Remove(IWebXiService item)
        {
            // The master is matched by reference and stays in the list; the call reports false.
            if (item == Master)
                return false;

            return _list.Remove(item);
        }

        public DORRIBEX.Shared.Core.Models.InstrumentIdentification InstrumentIdentification(string serialNumber)
        {
            // A null or empty serial gives a new default identification. An unknown serial gives
            // null, and with duplicate serials the first service in list order wins.
            if(String.IsNullOrEmpty(serialNumber))
                return new DORRIBEX.Shared.Core.Models.InstrumentIdentification();

            return InstrumentIdentifications.FirstOrDefault(x => x.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Built on each read; both values are null when the master has no device information.
        /// </summary>
        public InstrumentIdentification MasterInstrumentIdentification => new DORRIBEX.Shared.Core.Models.InstrumentIdentification(Master.DORRIBEXDeviceInformation?.SerialNumber, Master.DORRIBEXDeviceInformation?.NickName);


        private IList<DORRIBEX.Shared.Core.Models.InstrumentIdentification> InstrumentIdentifications
        {
            get
            {
                // Rebuilt from the current list on every access, skipping services without device
                // information.
                return _list.Aggregate(new List<DORRIBEX.Shared.Core.Models.InstrumentIdentification>(), (nicknames, s) =>
                {
                    if(s.DORRIBEXDeviceInformation != null)
                        nicknames.Add(new DORRIBEX.Shared.Core.Models.InstrumentIdentification(s.DORRIBEXDeviceInformation.SerialNumber, s.DORRIBEXDeviceInformation.NickName));
                    return nicknames;
                });
            }
        }

        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public int IndexOf(IWebXiService item)
        {
            return _list.IndexOf(item);
        }

        public void Insert(int index, IWebXiService item)
        {
            _list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            // The master's index is looked up each time because Insert can move it. An
            // out-of-range index still reaches RemoveAt and throws.
            if (_list.IndexOf(Master) == index)
                return;

            _list.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public IWebXiService this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                // Replaces any entry, the master included, and raises a Replace notification.
                _list[index] = value;
            }
        }
    }
}
