/*
 * Turns .NET events into Rx observables with Observable.FromEventPattern. The sources are property
 * and collection changes, measurement service and measurement events, MvvmCross interaction
 * requests, OxyPlot touch starts, marker renames and dictionary changes. No handler is attached
 * until someone subscribes. Each subscription attaches its own handler and removes it when
 * disposed, so every subscriber gets a separate attachment to the source event. Callers must
 * dispose their subscriptions to detach again.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.SharedEventArgs;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class ReactiveExtensions
    {
        public static IObservable<EventPattern<PropertyChangedEventArgs>> PropertyChangedObservable(this INotifyPropertyChanged toObserve)
        {
            // The explicit handler type is needed because PropertyChanged is typed as
            // PropertyChangedEventHandler, not as EventHandler<T>.
            return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
                h => toObserve.PropertyChanged += h,
                h => toObserve.PropertyChanged -= h);
        }


        public static IObservable<EventPattern<NotifyCollectionChangedEventArgs>> CollectionChangedObservable(
            this INotifyCollectionChanged collection)
        {
            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => collection.CollectionChanged += h,
                h => collection.CollectionChanged -= h);
        }

        //Measurement Service
        public static IObservable<EventPattern<MeasurementStateEventArgs>> MeasurementStateObservable(
            this IMeasurementService service)
        {
            // The single-type-argument overload compiles only because OnMeasurementState is an
            // EventHandler of MeasurementStateEventArgs. The other one-argument calls below depend
            // on the same rule.
            return Observable.FromEventPattern<MeasurementStateEventArgs>(
                h => service.OnMeasurementState += h,
                h => service.OnMeasurementState -= h);
        }


        public static IObservable<EventPattern<EventArgs>> MeasurementResetObservable(
            this IMeasurementService service)
        {
            // Each reset arrives as one element with plain EventArgs, so it carries nothing beyond
            // the sender.
            return Observable.FromEventPattern<EventArgs>(
                h => service.OnReset += h,
                h => service.OnReset -= h);
        }


        public static IObservable<EventPattern<MeasurementValueEventArgs>> MeasurementValuesObservable(
            this IMeasurementService service)
        {
            return Observable.FromEventPattern<MeasurementValueEventArgs>(
                h => service.OnMeasurementValue += h,
                h => service.OnMeasurementValue -= h);
        }


        public static IObservable<EventPattern<MvxValueEventArgs<TInteraction>>> InteractionObservable<TInteraction>(
            this IMvxInteraction<TInteraction> interaction)
            where TInteraction : class

        {
            // Each Requested raise on the interaction becomes one element, and the request payload
            // is the Value of the MvxValueEventArgs.
            return Observable.FromEventPattern<MvxValueEventArgs<TInteraction>>(
                h => interaction.Requested += h,
                h => interaction.Requested -= h);
        }


        public static IObservable<EventPattern<OxyTouchEventArgs>> TouchStartedObservable(this PlotModel plotModel)
        {
            // Only touch starts are surfaced here; touch moves and ends are not wrapped.
            return Observable.FromEventPattern<OxyTouchEventArgs>(
                h => plotModel.TouchStarted += h,
                h => plotModel.TouchStarted -= h);
        }


        public static IObservable<EventPattern<DictionaryCollectionChangedEventArgs<ParameterConfiguration>>> BroadbandValuesObservable(
            this Measurement meas)
        {
            // The broadband and spectrum buffers raise separate events with the same args type, so
            // subscribers must pick the observable that matches the buffer they need.
            return Observable.FromEventPattern<DictionaryCollectionChangedEventArgs<ParameterConfiguration>>(
                h => meas.BroadbandBufferChanged += h,
                h => meas.BroadbandBufferChanged -= h);
        }


        public static IObservable<EventPattern<DictionaryCollectionChangedEventArgs<ParameterConfiguration>>> SpectrumValuesObservable(
            this Measurement meas)
        {
            return Observable.FromEventPattern<DictionaryCollectionChangedEventArgs<ParameterConfiguration>>(
                h => meas.SpectrumBufferChanged += h,
                h => meas.SpectrumBufferChanged -= h);
        }


        public static IObservable<EventPattern<MarkerStateChangedEventArgs>> MarkerStateObservable(
            this Measurement meas)
        {
            // Emits each marker state change raised by the measurement.
            return Observable.FromEventPattern<MarkerStateChangedEventArgs>(
                h => meas.MarkerStateChanged += h,
                h => meas.MarkerStateChanged -= h);
        }


        public static IObservable<EventPattern<EventArgs>> ClearedMarkersObservable(this Measurement meas)
        {
            return Observable.FromEventPattern<EventArgs>(
                h => meas.ClearedAllMarkersEvent += h,
                h => meas.ClearedAllMarkersEvent -= h);
        }


        public static IObservable<EventPattern<EventArgs>> MarkerNameObservable(
            this MarkerSetupModel markerSetup)
        {
            return Observable.FromEventPattern<EventArgs>(
                h => markerSetup.NameChanged += h,
                h => markerSetup.NameChanged -= h);
        }


        public static IObservable<EventPattern<NotifyCollectionChangedEventArgs>> DictionaryCollectionChangedObservable<Tkey, T>(
            this ObservableDictionary<Tkey, T> dictionary)
        {
            // DictionaryCollectionChanged is typed as NotifyCollectionChangedEventHandler, so this
            // uses the two-type overload, as CollectionChangedObservable does.
            return Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                h => dictionary.DictionaryCollectionChanged += h,
                h => dictionary.DictionaryCollectionChanged -= h);
        }       
        
        public static IObservable<EventPattern<(DateTimeOffset , DateTimeOffset)>> NewLoggingDataObservable(
            this Measurement measurement)
        {
            // The payload is an unnamed pair of DateTimeOffset values taken directly from the
            // NewData event.
            return Observable.FromEventPattern<(DateTimeOffset ,DateTimeOffset)>(
                h=> measurement.NewData += h,
                h => measurement.NewData -= h); 
        }
    }
}
