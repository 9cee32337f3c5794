/*
 * Adapts a group of WebXi service clients to the measurement-service interface. Measurement state
 * mirrors the master client when its state changes and when it connects, and setting it to Reset
 * raises OnReset. Each client gets an Rx subscription to its parameter-value event, kept in a
 * dictionary so that clients added to or removed from the collection later are subscribed or
 * disposed; every received value is repackaged and raised through OnMeasurementValue. Start, stop,
 * pause and reset commands fan out in parallel to every client whose connection is not temporarily
 * lost.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using MvvmCross;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public class WebXiMeasurementService : BaseMeasurementService
    {
        private readonly IMultiWebXiService _webXiService;
        private readonly Dictionary<IWebxiServiceClient, IDisposable> _onParameterValueSubscriptions = new Dictionary<IWebxiServiceClient, IDisposable>();

        public WebXiMeasurementService(IMultiWebXiService webXiService)
        {
            this._webXiService = webXiService;
            this._webXiService.CollectionChanged += _webXiService_CollectionChanged;
            this._webXiService.Master.OnConnected += WebXiServiceOnConnected;
            this._webXiService.Master.OnStateChanged += (sender, args) =>
            {
                MeasurementState = args.State;
            };
            // Copies the master's state immediately when it is already connected, rather than
            // waiting for OnConnected.
            if (this._webXiService.Master.Connected)
            {
                WebXiServiceOnConnected(null, null);
            }

            // Initalize collection
            foreach (var s in _onParameterValueSubscriptions)
            {
                s.Value?.Dispose();
            }
            _onParameterValueSubscriptions.Clear();

            // Subscribes to every client present at construction; clients added later are handled
            // by the CollectionChanged handler.
            _onParameterValueSubscriptions.AddRange(_webXiService.Select(p => new KeyValuePair<IWebxiServiceClient, IDisposable>(p,OnParameterValueObservable(p).Subscribe(OnValueReceived))));
        }

        private void _webXiService_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    var service = item as IWebxiServiceClient;
                    if (service != null)
                        _onParameterValueSubscriptions.Add(service, OnParameterValueObservable(service).Subscribe(OnValueReceived));
                }
            }
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    var service = item as IWebxiServiceClient;
                    // Disposing the subscription detaches the handler through the remove delegate
                    // given to FromEventPattern; clients that were never subscribed are ignored.
                    if (service != null && _onParameterValueSubscriptions.ContainsKey(service))
                    {
                        _onParameterValueSubscriptions[service]?.Dispose();
                        _onParameterValueSubscriptions.Remove(service);
                    }
                }
            }
        }

        private void WebXiServiceOnConnected(object sender, EventArgs eventArgs)
        {
            MeasurementState = _webXiService.Master.State;
        }

        private void OnValueReceived(EventPattern<WebXiParameterValueEventArgs> e)
        {
            var eventArgs = e.EventArgs;
            IWebxiServiceClient service = null;
            // The client is taken from the event sender and stays null when the sender is not an
            // IWebxiServiceClient.
            var argsSender = e.Sender as IWebxiServiceClient;
            if (argsSender != null)
                service = argsSender;
            OnMeasurementValue?.Invoke(this, new MeasurementValueEventArgs
            {
                Client = service,
                ParentNode = eventArgs.ParentNode,
                Time = eventArgs.TimeStamp,
                MeasurementValue = new MeasurementValues
                {
                    Time = eventArgs.TimeStamp,
                    Broadband = eventArgs.Broadband,
                    CPBSpectrum = eventArgs.Spectrum,
                    StatisticsCounters = eventArgs.StatisticsCounters,
                    StatisticsCountersCPB = eventArgs.StatisticsCountersCPB
                }
            });
        }

        /// <summary>
        /// Wraps the client's OnParameterValue event as an observable; the handler is attached on
        /// Subscribe and removed when that subscription is disposed.
        /// </summary>
        private static IObservable<EventPattern<WebXiParameterValueEventArgs>> OnParameterValueObservable(IWebxiServiceClient service)
        {
            return Observable.FromEventPattern<WebXiParameterValueEventArgs>(
                h => service.OnParameterValue += h,
                h => service.OnParameterValue -= h);
        }

        public override event EventHandler<MeasurementValueEventArgs> OnMeasurementValue;
        public override event EventHandler<EventArgs> OnReset;
        

        public override MeasurementState MeasurementState
        {
            get => base.MeasurementState;
            set
            {
                base.MeasurementState = value;
                // Checks the value read back after assignment, so OnReset fires, with null args,
                // each time the resulting state is Reset.
                if (MeasurementState == MeasurementState.Reset)
                {
                    OnReset?.Invoke(this, null);
                }
            }
        }

        public override void ResetMeasurement()
        {
            // Parallel.ForEach runs the calls concurrently and returns only after all finish; an
            // exception from any client surfaces as an AggregateException.
            Parallel.ForEach(this._webXiService.Where(i => i.ConnectionQuality!=Enums.ConnectionQuality.ConnectionTemporarilyLost),
                p => p.ResetMeasurement());
        }

        public override void StartMeasurement()
        {
            // Clients already running are skipped, so a repeated start does not resend the command
            // to them.
            Parallel.ForEach(
                this._webXiService.Where(i => i.ConnectionQuality!=Enums.ConnectionQuality.ConnectionTemporarilyLost).Where(p => p.State != MeasurementState.Running),
                p => p.StartMeasurement());
        }

        public override void StopMeasurement()
        {
            Parallel.ForEach(this._webXiService.Where(i => i.ConnectionQuality!=Enums.ConnectionQuality.ConnectionTemporarilyLost),
                p => p.StopMeasurement());
        }

        public override void PauseMeasurement()
        {
            // Likewise skips clients already paused; stop and reset have no such state filter.
            Parallel.ForEach(
                this._webXiService.Where(i => i.ConnectionQuality!=Enums.ConnectionQuality.ConnectionTemporarilyLost).Where(p => p.State != MeasurementState.Paused),
                p => p.PauseMeasurement());
        }

        public override (int Max, int Min) BandProperties
        {
            get
            {
                // Band limits come from the master client alone.
                return _webXiService.Master.BandProperties;
            }
        }
    }
}
