/*
 * Declares control of a progress dialog: ShowProgressDialog opens one of a ProgressDialogType;
 * Report, SetIsIndetermined and SetDetailText update it; and Close ends it. Report and
 * SetIsIndetermined default their type to None.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public interface IProgressService
    {
        int NoOfTasks { get; set; }

        int NoOfCompletedTasks { get; set; }

        object MainWindow { get; set; }

        void ShowProgressDialog(ProgressDialogType type, string taskText = "");

        void Close();

        void Report(int progress, ProgressDialogType type=ProgressDialogType.None);

        bool IsCancelling { get; }

        void SetIsIndetermined(bool isindetermined, ProgressDialogType type = ProgressDialogType.None);

        ProgressDialogType Type { get; }

        void SetDetailText(string detailsText);
    }
}
