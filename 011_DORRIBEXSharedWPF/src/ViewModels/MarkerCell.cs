/*
 * One marker as a dropdown entry: name, id, list position and brush; HasColor is true only for a
 * non-null brush whose alpha isn't zero.
 */
using OxyPlot.Wpf;
using System;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class MarkerCell : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public int Index { get; set; }
        public System.Windows.Media.Brush Color { get; set; }
        public bool HasColor
        {
            get => this.Color != null && this.Color.ToOxyColor().A != 0;
        }
    }
}
