using System.Windows.Input;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.Models
{
	/// <summary>
	/// Элемент списка задач с отображением хода выполнения и состояния
	/// </summary>
	public class TaskListEntry : MvxNotifyPropertyChanged
	{
		/// <summary>
		/// Mirrors an OfficeTask for the task list and keeps its own copies of progress, name and
		/// status, updated from the task's change notifications; the subscription is never removed,
		/// so the task holds this entry alive.
		/// </summary>
		public TaskListEntry(OfficeTask officeTask)
		{
			OfficeTask = officeTask;
			Name = officeTask.Name;
			// Starts with the error badge; the icon changes only when the task raises a Status
			// change, so a task that never reports status keeps this badge.
			StatusImage = BKColorIcons.BadgeError;
			OfficeTask.PropertyChanged += (sender, e) =>
			{
				switch (e.PropertyName)
				{
					case "Progress":
						Progress = OfficeTask.Progress;
						break;
					case "Name":
						Name = OfficeTask.Name;
						break;
					case "Status":
						Status = OfficeTask.Status;
						// Running and any other status leave the previous icon in place; only
						// Success, Failure and NoIcon replace it.
						switch (OfficeTask.Status)
						{
							case OfficeTask.StatusTypes.Success:
								StatusImage = BKColorIcons.BadgeChecked;
								break;
							case OfficeTask.StatusTypes.Failure:
								StatusImage = BKColorIcons.BadgeWarning;
								break;
							case OfficeTask.StatusTypes.NoIcon:
								StatusImage = null;
								break;
						}
						// The progress bar is shown only for NoIcon, so a Running task still shows
						// an icon unless its status is NoIcon.
						BarMode = Status == OfficeTask.StatusTypes.NoIcon;
						break;
				}
			};
			IconClicked = new MvxCommand(() =>
			{
				// Clicking the icon of a finished or failed task does nothing; only a running task
				// is cancelled.
				if (Status == OfficeTask.StatusTypes.Running)
					OfficeTask.Cancel();
			});
		}

		/// <summary>
		/// Задача, отображаемая элементом
		/// </summary>
		public OfficeTask OfficeTask { get; }

		/// <summary>
		/// Если истино, вместо значка показывается индикатор выполнения
		/// </summary>
		public bool BarMode
		{
			get => _barMode;
			set => SetProperty(ref _barMode, value, nameof(BarMode));
		}
		private bool _barMode;

		/// <summary>
		/// Выбран ли элемент в списке
		/// </summary>
		public bool IsSelected
		{
			get => _isSelected;
			set => SetProperty(ref _isSelected, value, nameof(IsSelected));
		}
		private bool _isSelected;

		/// <summary>
		/// Ход выполнения задачи
		/// </summary>
		public int Progress
		{
			get => _progress;
			set => SetProperty(ref _progress, value, nameof(Progress));
		}
		private int _progress;

		/// <summary>
		/// Название задачи
		/// </summary>
		public string Name
		{
			get => _name;
			set => SetProperty(ref _name, value, nameof(Name));
		}
		private string _name;

		/// <summary>
		/// Значок состояния задачи
		/// </summary>
		public ImageSource StatusImage
		{
			get => _statusImage;
			set => SetProperty(ref _statusImage, value, nameof(StatusImage));
		}
		private ImageSource _statusImage;

		/// <summary>
		/// Состояние задачи
		/// </summary>
		public OfficeTask.StatusTypes Status
		{
			get => _status;
			set => SetProperty(ref _status, value, nameof(Status));
		}
		private OfficeTask.StatusTypes _status;

		/// <summary>
		/// Команда нажатия на значок: отменяет выполняющуюся задачу
		/// </summary>
		public ICommand IconClicked { get; }
	}
}
