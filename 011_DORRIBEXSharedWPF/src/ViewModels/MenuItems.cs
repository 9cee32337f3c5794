/*
 * Menu item view models that attach data to a right-click entry: a frequency index and bandwidth
 * tied to a parameter item, a parameter name with its period, or a marker.
 */
using System;
using DORRIBEX.Shared.Core.Models;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class FrequencyMenuItem : RightClickItemViewModel
    {
        public ParameterMenuItem Parameter { get; set; }
        public int Index { get; set; }
        public int Bandwidth { get; set; }
    }

    public class ParameterMenuItem : RightClickItemViewModel
    {
        public string ParameterName { get; set; }
        public TimeSpan Period { get; set; }
        public bool IsPostParameter { get; set; } = false;
    }
    public class MarkerMenuItem : RightClickItemViewModel
    {
        public Marker Marker { get; set; }
    }
}
