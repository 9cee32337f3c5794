/*
 * Exposes an observable, get-only Annotations collection that IProject builds on.
 */
using System.Collections.ObjectModel;

namespace DORRIBEX.Shared.Core.Models
{
    public interface IHasAnnotations
    {
        ObservableCollection<Annotation> Annotations { get; }
    }
}
