using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// DataGrid Cell에 사용되는 체크박스
    /// </summary>
    public class BKTableCheckBox : CheckBox
    {
        /// <summary>
        /// 편집과 선택 이벤트 간의 동작에 대한 정보가 포함 된 값 입니다. 
        /// 이 프로퍼티는 표시 동작을 사용자 정의하는 데 사용할 수 있습니다.
        /// </summary>
        public static readonly DependencyProperty EditTriggerProperty;

        /// <summary>
        /// 편집모드에 대한 정보
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty;

        /// <summary>
        /// 편집 트리거 dependency property의 스태틱 생성자
        /// </summary>
        static BKTableCheckBox()
        {
            // The inherited edit trigger lets a grid-level setting reach every check box cell; the
            // default is CellFocused.
            EditTriggerProperty = BKDataGrid.EditTriggerProperty.AddOwner(typeof(BKTableCheckBox),
                new FrameworkPropertyMetadata(BKDataGridCellEditTrigger.CellFocused, FrameworkPropertyMetadataOptions.Inherits));

            IsEditingProperty = DependencyProperty.Register(
                    "IsEditing",
                    typeof(bool),
                    typeof(BKTableCheckBox),
                    new PropertyMetadata(false));

            // Points the default style key at this type so a theme style for BKTableCheckBox
            // applies instead of the CheckBox style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKTableCheckBox),
                new FrameworkPropertyMetadata(typeof(BKTableCheckBox)));
        }

        /// <summary>
        /// <see cref="UIElement.OnMouseLeftButtonDown"/>을 호출합니다.
        /// </summary>
        /// <param name="e">이벤트 데이터</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // In CellFocused mode the click is left unhandled so it still bubbles to the cell,
            // letting the grid begin editing or move focus from the same click.
            if (EditTrigger == BKDataGridCellEditTrigger.CellFocused)
                e.Handled = false;
        }
        /// <summary>
        /// GridCell <see cref="BKDataGridCellEditTrigger"/>을 가져옵니다.
        /// </summary>
        public BKDataGridCellEditTrigger EditTrigger
        {
            get => (BKDataGridCellEditTrigger)GetValue(EditTriggerProperty);
            set => SetValue(EditTriggerProperty, value);
        }

        /// <summary>
        /// Cell 편집모드여부
        /// </summary>
        public bool IsEditing
        {
            get => (bool)GetValue(IsEditingProperty);
            set => SetValue(IsEditingProperty, value);
        }

    }
}
