/*
 * Finds the buffer stored under a ParameterConfiguration key, matching by name or by period time,
 * and returns a found flag with the matching key and value. A null or empty instrument lets any
 * instrument match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Models;

public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
{
    private static (bool found, ParameterConfiguration? key, T buffer) GetBufferFromDict<T>(
           string? dorribexInstrument,
           string name,
           IDictionary<ParameterConfiguration, T>? buffers)
    {
        var spec = buffers?.FirstOrDefault(entry => entry.Key?.Name?.Equals(name) == true && entry.Key?.Instrument?.Equals(dorribexInstrument) == true);
        // Without an instrument, the instrument-aware result is thrown away and the first entry
        // with the name wins.
        if (string.IsNullOrEmpty(dorribexInstrument))
        {
            spec = buffers?.FirstOrDefault(entry => entry.Key?.Name?.Equals(name) == true);
        }
        // A null dictionary gives a null spec, and no match gives a default pair whose Key is
        // null, so both report not found.
        if (spec?.Key == null)
        {
            return (false, null, default!);
        }
        return (true, spec.Value.Key, spec.Value.Value);
    }

    private static (bool found, ParameterConfiguration? key, T buffer) GetBufferByPeriod<T>(
           string? dorribexInstrument,
           BKTimeSpan periodTime,
           IDictionary<ParameterConfiguration, T>? buffers)
    {
        var spec = string.IsNullOrEmpty(dorribexInstrument)
            ? buffers?.FirstOrDefault(entry => entry.Key != null && entry.Key.PeriodTime == periodTime)
            : buffers?.FirstOrDefault(entry => entry.Key != null && entry.Key.PeriodTime == periodTime && entry.Key?.Instrument == dorribexInstrument);
        if (spec?.Key == null)
        {
            return (false, null, default!);
        }
        return (true, spec.Value.Key, spec.Value.Value);
    }
}
