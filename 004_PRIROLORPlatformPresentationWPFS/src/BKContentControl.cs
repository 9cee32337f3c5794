/*
 * Re-raises every change of the Content dependency property as a public ContentChanged event
 * carrying the old and new values. The callback is attached by overriding Content's metadata in
 * the static constructor, so it covers this class and its subclasses.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKContentControl : ContentControl
    {
        static BKContentControl()
        {
            PropertyMetadata metaData = new FrameworkPropertyMetadata(new PropertyChangedCallback(BKContentControl.OnContentChanged));

            ContentProperty.OverrideMetadata(typeof(BKContentControl), metaData);
        }

        private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKContentControl accordion = d as BKContentControl;

            // No event is raised while nothing is subscribed.
            if (accordion.ContentChanged != null)
            {
                DependencyPropertyChangedEventArgs args = new DependencyPropertyChangedEventArgs(ContentControl.ContentProperty, e.OldValue, e.NewValue);
                accordion.ContentChanged(accordion, args);
            }
        }

        public event DependencyPropertyChangedEventHandler ContentChanged;

        #region public constructor methods
        public BKContentControl()
        {
        }
        #endregion
    }
}
