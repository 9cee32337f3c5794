using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// DataGrid Cell에 사용되는 ComboBox.
    /// 이 컨트롤은 Undo 및 Redo 작업의 완전히 통합된 치료,
    /// 일괄 작업을 지원하여 하위 클래스가 백업 컬렉션의 효율적인 개체 컬렉션에 액세스 할 수 있습니다.
    /// <seealso cref="ComboBox"/>를 참조하세요.
    /// </summary>
    public class BKTableComboBox : BKComboBox
    {
        /// <summary>
        /// 편집모드에 대한 정보
        /// </summary>
        public static readonly DependencyProperty IsEditingProperty;

        static BKTableComboBox()
        {
            // IsEditing is a plain flag set by the column when the control is created for editing
            // or display.
            IsEditingProperty = DependencyProperty.Register(
                    "IsEditing",
                    typeof(bool),
                    typeof(BKTableComboBox),
                    new PropertyMetadata(false));

            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(BKTableComboBox),
                new FrameworkPropertyMetadata(typeof(BKTableComboBox)));
        }

        /// <summary>
        /// <see cref="UIElement.OnMouseDown"/>을 호출합니다.
        /// </summary>
        /// <param name="e">이벤트 데이터</param>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // Always unmarks the event after base handling so the cell and grid still receive the
            // mouse press for selection and edit start.
            e.Handled = false;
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
