using DevExpress.Mvvm.UI;
using System.Windows;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.Converters
{
    /// <summary>
    /// This converter is to transfer the extra arguments defined by developer <br/>
    /// from the underlying XAML platform to business logic layer's view model.
    /// </summary>
    public class DropEventArgsConverter : EventArgsConverterBase<DragEventArgs>
    {
        protected override object Convert(object sender, DragEventArgs args)
        {
            string[] filenames = null;
            // An annotation copied in-app takes precedence over files, so a payload carrying both
            // is treated as an annotation and yields a single-element array.
            if (args.Data.GetDataPresent(Helpers.CopyPasteHelper.BaseAnnotationCopyFormat))
            {
                filenames = new string[] { (string)args.Data.GetData(Helpers.CopyPasteHelper.BaseAnnotationCopyFormat) };
            }
            else if (args.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])args.Data.GetData(DataFormats.FileDrop);
                filenames = files;
            }

            // The result is only produced when the drop lands on a DataGridRow bound to a
            // DataRowView; marking the event handled stops it bubbling to outer drop targets.
            if (filenames != null && filenames.Length > 0 && sender is DataGridRow row && row.DataContext is System.Data.DataRowView rowView)
            {
                args.Handled = true;
                return (filenames, rowView);
            }
            else return null;
        }

        /// <summary>This method is necessary for compatibility with DevExpress MVVM's view and view model.</summary>
        public object ConvertValues(object sender, DragEventArgs args)
        {
            return Convert(sender, args);
        }
    }
}
