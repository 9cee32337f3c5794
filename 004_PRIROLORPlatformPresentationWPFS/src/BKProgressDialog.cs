/*
 * Static entry point that builds a ProgressDialog window from the given owner, icon, texts and
 * cancel options. It has that window run the operation through ExecuteInternal and returns that
 * call's result. The shorter overload passes false for showInTaskBar. The dialog is held in one
 * static field only for the duration of the call, so a second call made during the first
 * overwrites that field.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles.Views;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKProgressDialog
    {
        static ProgressDialog dlg;

        public static BKProgressDialogContext Current
        {
            get;
            set;
        }

        public static BKProgressDialogResult Execute(Window owner, ImageSource icon, String title, String taskText, String progressText, Boolean allowCancel, string cancelMessage, Action operation)
        {
            return BKProgressDialog.Execute(owner, icon, title, taskText, progressText, allowCancel, cancelMessage, false, operation);
        }

        public static BKProgressDialogResult Execute(Window owner, ImageSource icon, String title, String taskText, String progressText, Boolean allowCancel, string cancelMessage, bool showInTaskBar, Action operation)
        {

            dlg = new ProgressDialog()
            {
                Owner = owner,
                Icon = icon,
                Title = title,
                TaskText = taskText,
                ProgressText = progressText,
                AllowCancel = allowCancel,
                CancelProgressText = cancelMessage,
                ShowInTaskbar = showInTaskBar
            };

            BKProgressDialogResult res = dlg.ExecuteInternal(operation);
            // The field is cleared only after ExecuteInternal returns normally. If that call
            // throws, the field still holds the dialog.
            dlg = null;
            return res;
        }
    }
}
