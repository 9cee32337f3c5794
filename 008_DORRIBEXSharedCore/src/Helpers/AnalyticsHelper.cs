/*
 * Holds one shared analytics service and turns measurements and annotations into anonymous
 * metadata objects for analytics events. Each measurement becomes its elapsed time, flags and
 * per-annotation types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;


namespace DORRIBEX.Shared.Core.Helpers;

public static class AnalyticsHelper
{
    private static IAnalyticsService _analyticsService;

    public static IAnalyticsService AnalyticsService
    {
        get => _analyticsService;
        // Only the first non-null assignment sticks; any later set leaves the existing service in
        // place.
        set => _analyticsService =  _analyticsService ?? value;
    }

    public static object MeasurementMetaData(ICollection<Measurement> measurements)
    {
        // A null collection yields an empty array, so callers always get a non-null object.
        return measurements == null
            ? Array.Empty<object>()
            : measurements.Select(m => new
            {
                ElapsedTime = TimeSpan.FromSeconds(m.ElapsedTime),
                m.AnyLogged,
                m.AnyLoggedSpectra,
                m.AnyTotal,
                m.AnyTotalSpectra,
                m.AnyAudio,
                DetectionCounts = m.AnnotationsMetadata.Select(a => a.AnnotationMetaData())
            });
    }

    public static object AnnotationMetaData(this Annotation annotation)
    {
        // A null annotation gives an object whose Type is null rather than throwing.
        return new { Type = annotation?.Type.ToString() };
    }
}
