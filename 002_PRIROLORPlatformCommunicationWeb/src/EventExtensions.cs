using System;

namespace PRIROLOR.Platform.Communication.WebXi {
    /// <summary>
    /// Extensions to the <see cref="EventHandler{T}"/> class
    /// </summary>
    public static class EventExtensions {
        /// <summary>
        /// Raises the event with the EventArgs, doing nothing when there are no subscribers
        /// </summary>
        /// <typeparam name="T">The type of the <see cref="EventArgs"/> for the event</typeparam>
        /// <param name="handler">The event handler.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The args.</param>
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) {
            // A field-like event with no subscribers is null, so this check lets callers raise an
            // event without testing for subscribers first.
            if (handler == null) return;
            // Handlers run on the calling thread, and an exception from any subscriber goes back
            // to the handler that raised the event.
            handler(sender, args);
        }
    }
}
