/*
 * Keeps an observable list of instrument clients whose first entry is a master client resolved
 * through the MvvmCross IoC container. The list's change events are passed on to outside listeners
 * with this service as the sender. The list operations hand off to the inner collection, but
 * Clear, Remove and RemoveAt refuse to take out the master. Instrument identifications are built
 * on demand from each client's device information.
 */
using System.Collections;
using System.Collections.Specialized;
using MvvmCross;

namespace DORRIBEX.Shared.Core.Services.WebXi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Models;
    using System.Collections.ObjectModel;

    // To Identify Master it has a property called IsMaster
    public class MultiWebXiService : IMultiWebXiService
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public WebXiServiceClient Master { get; }
        private readonly ObservableCollection<IWebxiServiceClient> _list = new ObservableCollection<IWebxiServiceClient>();

        public MultiWebXiService()
        {
            _list.CollectionChanged += _list_CollectionChanged;
            // The change handler is attached before the master is added, so this first add also
            // goes through the forwarding handler, before any outside subscriber can exist.
            Master = Mvx.IoCProvider.IoCConstruct<WebXiServiceClient>();
            Master.IsMaster = true;
            _list.Add(Master);
        }

        private void _list_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The event arguments are passed on unchanged; only the sender becomes this service.
            CollectionChanged?.Invoke(this, e);   
        }

        public IEnumerator<IWebxiServiceClient> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public void Add(IWebxiServiceClient item)
        {
            _list.Add(item);
        }

        public void Clear()
        {
            //We dont want to remove the master, so clear all but master!
            foreach (var client in _list.Where(p=>p != Master).ToArray())
            {
                // Removal works over a ToArray snapshot, because changing the collection during
                // its own enumeration would throw. Each removal raises its own change event.
                _list.Remove(client);
            }
        }

        public bool Contains(IWebxiServiceClient item)
        {
            return _list.Contains(item);
        }

        public void CopyTo(IWebxiServiceClient[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public bool Remove(IWebxiServiceClient item)
        {
            // Refusing the master returns false, the same result as an item that is not in the
            // list.
            if (item == Master) //Dont remove master!
                return false;
            return _list.Remove(item);
        }

        public int Count => _list.Count;
        public bool IsReadOnly => false;

        public InstrumentIdentification InstrumentIdentification(string serialNumber)
        {
            // A null or empty serial gives a fresh empty identification. An unknown serial gives
            // null, and a duplicated serial gives the first match in list order.
            if (string.IsNullOrEmpty(serialNumber))
                return new InstrumentIdentification();
            return InstrumentIdentifications.FirstOrDefault(x => x.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Built fresh on every read. Missing device information yields null fields rather than an
        /// exception.
        /// </summary>
        public InstrumentIdentification MasterInstrumentIdentification => new InstrumentIdentification(Master.DORRIBEXDeviceInformation?.Type, Master.DORRIBEXDeviceInformation?.SerialNumber, Master.DORRIBEXDeviceInformation?.NickName);

        private IList<InstrumentIdentification> InstrumentIdentifications
        {
            get
            {
               // Enumerates through this service's own enumerator, skips clients without device
               // information, and builds a new list on each access.
               var DorribexNicknames = this.Aggregate(new List<InstrumentIdentification>(), (nicknames, s) =>
                  {
                      if (s.DORRIBEXDeviceInformation != null)
                          nicknames.Add(new InstrumentIdentification(s.DORRIBEXDeviceInformation?.Type, s.DORRIBEXDeviceInformation.SerialNumber, s.DORRIBEXDeviceInformation.NickName));
                      return nicknames;
                  });

               return DorribexNicknames;
            }
        }

        public int IndexOf(IWebxiServiceClient item)
        {
            return _list.IndexOf(item);
        }

        public void Insert(int index, IWebxiServiceClient item)
        {
            _list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            //Abort if we want to remove the master
            if( _list.IndexOf(Master) == index)
                return;

            _list.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public IWebxiServiceClient this[int index]
        {
            get => _list[index]; 
            set => _list[index] = value;
        }
    }
}
