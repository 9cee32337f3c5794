// Stand-in for the UI part of the DevExpress.Mvvm package, written from this repository's callers:
// the event-args converter base that 011's DropEventArgsConverter derives from.
namespace DevExpress.Mvvm.UI
{
    /// <summary>Turns an event's sender and arguments into a command parameter.</summary>
    public interface IEventArgsConverter
    {
        object Convert(object sender, object args);
    }

    public abstract class EventArgsConverterBase<TArgs> : IEventArgsConverter
    {
        /// <summary>Arguments of another type give null.</summary>
        object IEventArgsConverter.Convert(object sender, object args) => args is TArgs typed ? Convert(sender, typed) : null;

        protected abstract object Convert(object sender, TArgs args);
    }
}
