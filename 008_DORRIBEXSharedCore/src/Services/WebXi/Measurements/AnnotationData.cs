/*
 * Pairs one heading with a collection of annotations; the observable collection notifies bound
 * views when entries change.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.WebXi.Measurements
{
    public class AnnotationData
    {
        public string GroupHeading { get; set; }
        public MvxObservableCollection<Annotation> Entries { get; set; }
    }
}
