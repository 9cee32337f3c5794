/*
 * Supplies a DataGrid column whose cell element is either a control built in code or, for any
 * other ColumnType, the column's cell templates hosted in a BKDataGridContentPresenter.
 * GenerateElement and GenerateEditingElement switch on ColumnType and call the AutoGenerate
 * helpers, which create the control and attach Binding, SelectedItemBinding, SelectedValueBinding,
 * TextBinding or ContentBinding through ApplyBinding or ApplyContentBinding. When a cell enters
 * edit mode, PrepareCellForEdit queues a keyboard focus change on the dispatcher, seeds the editor
 * from the key or click that started the edit, and returns the prior value. The binding properties
 * keep their state in private fields, and their setters, like several dependency property
 * callbacks, pass the property name to the base column's NotifyPropertyChanged.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// List 편집을 위한 PRIROLOR DataGridColumn
    /// </summary>
    public class BKDataGridTemplateColumn : DataGridTemplateColumn
    {
        /// <summary>
        /// Column ComboBox의 BindingMode 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty BindingModeProperty = DependencyProperty.Register("BindingMode", typeof(BindingMode), typeof(BKDataGridTemplateColumn), new PropertyMetadata(BindingMode.TwoWay));
        /// <summary>
        /// Column ComboBox Column ComboBox Column Type 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ColumnTypeProperty = DependencyProperty.Register("ColumnType", typeof(BKDataGridColumnType), typeof(BKDataGridTemplateColumn), new PropertyMetadata(BKDataGridColumnType.TemplateBased));
        /// <summary>
        /// Column ComboBox의 컨버터 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ConverterProperty = DependencyProperty.Register("Converter", typeof(IValueConverter), typeof(BKDataGridTemplateColumn), new PropertyMetadata(null));
        /// <summary>
        /// Column ComboBox의 컨버터 문화권 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ConverterCultureProperty = DependencyProperty.Register("ConverterCulture", typeof(CultureInfo), typeof(BKDataGridTemplateColumn), new PropertyMetadata(null));
        /// <summary>
        /// 고급 컨버터의 매개 변수 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ConverterParameterProperty = DependencyProperty.Register("ConverterParameter", typeof(object), typeof(BKDataGridTemplateColumn), new PropertyMetadata(null));
        /// <summary>
        /// CellContentPresenter에Binding 지정 여부 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty SetBindingOnCellContentPresenterProperty = DependencyProperty.Register("SetBindingOnCellContentPresenter", typeof(bool), typeof(BKDataGridTemplateColumn), new PropertyMetadata(false));
        /// <summary>
        /// 자동 생성되는 CheckBox의 삼 상태 설정
        /// </summary>
        public static readonly DependencyProperty IsThreeStateProperty = ToggleButton.IsThreeStateProperty.AddOwner(typeof(BKDataGridTemplateColumn), new FrameworkPropertyMetadata(false, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
        /// <summary>
        /// ComboBox의 ItemsSource 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = ItemsControl.ItemsSourceProperty.AddOwner(typeof(BKDataGridTemplateColumn), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
        /// <summary>
        /// ComboBox에 표시할 값의 DisplayMemberPath 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty = ItemsControl.DisplayMemberPathProperty.AddOwner(typeof(BKDataGridTemplateColumn), new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
        /// <summary>
        /// ComboBox에 표시할 값의 SelectedValuePath 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty SelectedValuePathProperty = Selector.SelectedValuePathProperty.AddOwner(typeof(BKDataGridTemplateColumn), new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
        /// <summary>
        /// Hypererlink의 TargetName 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty TargetNameProperty = Hyperlink.TargetNameProperty.AddOwner(typeof(BKDataGridTemplateColumn), new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(NotifyPropertyChangeForRefreshContent)));
        /// <summary>
        /// 자동 생성되는 TextBlock의 TextAlignment 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(BKDataGridTemplateColumn), new PropertyMetadata(TextAlignment.Left));
        /// <summary>
        /// 자동 생성되는 Column에 CheckBox TextBox의 UpdateSourceTrigger 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty UpdateSourceTriggerProperty = DependencyProperty.Register("UpdateSourceTrigger", typeof(UpdateSourceTrigger), typeof(BKDataGridTemplateColumn), new PropertyMetadata(UpdateSourceTrigger.LostFocus));
        /// <summary>
        /// 자동 생성되는 Column에 TextBox의 ValidatesOnDataErrors 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ValidatesOnDataErrorsProperty = DependencyProperty.Register("ValidatesOnDataErrors", typeof(bool), typeof(BKDataGridTemplateColumn), new PropertyMetadata(false));
        /// <summary>
        /// 자동 생성되는 Column에 TextBox의 ValidatesOnExceptions 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ValidatesOnExceptionsProperty = DependencyProperty.Register("ValidatesOnExceptions", typeof(bool), typeof(BKDataGridTemplateColumn), new PropertyMetadata(false));
        /// <summary>
        /// 자동 생성되는 Column에 TextBox ValidatesOnNotifyDataErrors 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ValidatesOnNotifyDataErrorsProperty = DependencyProperty.Register("ValidatesOnNotifyDataErrors", typeof(bool), typeof(BKDataGridTemplateColumn), new PropertyMetadata(true));
        /// <summary>
        /// 자동 생성되는 Column에 CheckBox TextBox의 ValidationRules 설정 DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ValidationRulesProperty = DependencyProperty.Register("ValidationRules", typeof(Collection<ValidationRule>), typeof(BKDataGridTemplateColumn), new PropertyMetadata(null));

        /// <summary>
        /// Backing stores for the binding properties below; they are plain fields rather than
        /// dependency properties, so a change is only seen when it goes through the matching
        /// setter, which coerces and notifies.
        /// </summary>
        private BindingBase _binding;
        private BindingBase _contentBinding;
        private BindingBase _selectedValueBinding;
        private BindingBase _selectedItemBinding;
        private BindingBase _textBinding;

        /// <summary>
        /// Cell 편집을 위해 사용하기 위한 UI 제공 하는 함수
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="dataItem"></param>
        /// <returns></returns>
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            FrameworkElement editingElement = null;

            // Edit mode picks the control by ColumnType; HyperLink and Text both give a TextBox
            // bound to Binding, so a hyperlink cell edits its navigate target as text, while any
            // type not listed falls to the templates and may yield null when neither a template
            // nor a selector is set.
            switch (ColumnType)
            {
                case BKDataGridColumnType.CheckBox:
                    editingElement = AutoGenerateCheckBox(true, cell);
                    break;
                case BKDataGridColumnType.ComboBox:
                    editingElement = AutoGenerateComboBox(true, cell);
                    break;
                case BKDataGridColumnType.HyperLink:
                    editingElement = AutoGenerateTextBox();
                    break;
                case BKDataGridColumnType.Text:
                    editingElement = AutoGenerateTextBox();
                    break;
                case BKDataGridColumnType.ToggleButton:
                    editingElement = AutoGenerateToggleButton(true, cell);
                    break;
                default:
                    editingElement = LoadTemplateContent(true, dataItem, cell);
                    break;
            }

            return editingElement;
        }

        /// <summary>
        /// 보기용 Ui를 제작하기 하는 함수
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="dataItem"></param>
        /// <returns></returns>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            FrameworkElement element = null;

            // Display mode mirrors the editing switch, except that HyperLink gets a TextBlock
            // hosting a Hyperlink and Text gets a TextBlock, while CheckBox, ComboBox and
            // ToggleButton reuse the same builders with isEditing false.
            switch (ColumnType)
            {
                case BKDataGridColumnType.CheckBox:
                    element = AutoGenerateCheckBox(false, cell);
                    break;
                case BKDataGridColumnType.ComboBox:
                    element = AutoGenerateComboBox(false, cell);
                    break;
                case BKDataGridColumnType.HyperLink:
                    element = AutoGenerateHyperlink();
                    break;
                case BKDataGridColumnType.Text:
                    element = AutoGenerateTextBlock();
                    break;
                case BKDataGridColumnType.ToggleButton:
                    element = AutoGenerateToggleButton(false, cell);
                    break;
                default:
                    element = LoadTemplateContent(false, dataItem, cell);
                    break;
            }

            return element;
        }

        //text, checkbox의 경우 Template으로 구성되어 있지 않아 Content변경시 수동으로 NotifyPropertyChanged를 호출해준다.
        internal static void NotifyPropertyChangeForRefreshContent(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Shared property-changed callback for IsThreeState, ItemsSource, DisplayMemberPath,
            // SelectedValuePath and TargetName; only instances of this column type are handled,
            // and the changed property's registered name is forwarded to the base column's
            // notification.
            if (d is BKDataGridTemplateColumn ownerColumn)
            {
                ownerColumn.NotifyPropertyChanged(e.Property.Name);
            }
        }

        /// <summary>
        /// Column ComboBox Column ComboBox Column Type
        /// </summary>
        public BKDataGridColumnType ColumnType
        {
            // The default is TemplateBased, which matches none of the switch cases in
            // GenerateElement or GenerateEditingElement, so a column left at the default is built
            // from its templates.
            get { return (BKDataGridColumnType)GetValue(ColumnTypeProperty); }
            set { SetValue(ColumnTypeProperty, value); }
        }

        /// <summary>
        /// Column ComboBox 컨버터
        /// </summary>
        public IValueConverter Converter
        {
            get { return (IValueConverter)GetValue(ConverterProperty); }
            set { SetValue(ConverterProperty, value); }
        }

        /// <summary>
        /// Column ComboBox 컨버터 문화권
        /// </summary>
        public CultureInfo ConverterCulture
        {
            get { return (CultureInfo)GetValue(ConverterCultureProperty); }
            set { SetValue(ConverterCultureProperty, value); }
        }

        /// <summary>
        /// 고급 컨버터의 매개 변수 설정
        /// </summary>
        public object ConverterParameter
        {
            get { return GetValue(ConverterParameterProperty); }
            set { SetValue(ConverterParameterProperty, value); }
        }

        /// <summary>
        /// CellContentPresenter에Binding 지정 여부
        /// </summary>
        public bool SetBindingOnCellContentPresenter
        {
            // Read only by LoadTemplateContent, where it decides whether the hosted template
            // receives the whole row item or the value of Binding.
            get { return (bool)GetValue(SetBindingOnCellContentPresenterProperty); }
            set { SetValue(SetBindingOnCellContentPresenterProperty, value); }
        }

        /// <summary>
        /// Column의 Object의 프로퍼티 이름
        /// </summary>
        public virtual BindingBase Binding
        {

            get
            {
                return _binding;
            }
            set
            {
                // Reference comparison: assigning the same binding instance again does nothing, so
                // no coercion and no change notification happen.
                if (_binding != value)
                {
                    BindingBase oldValue = _binding;
                    _binding = value;
                    // SortMemberPath is re-run through its coercion before OnBindingChanged raises
                    // the notification, so the coerced value is already updated when the
                    // notification goes out.
                    CoerceValue(DataGridColumn.SortMemberPathProperty);
                    OnBindingChanged(oldValue, _binding);
                }
            }
        }
        /// <summary>
        /// 삼 상태 설정
        /// </summary>
        public bool IsThreeState
        {
            // The value is copied into check boxes and toggle buttons when they are built, not
            // bound, so a later change leaves controls already created unchanged and only raises
            // the refresh notification.
            get { return (bool)GetValue(IsThreeStateProperty); }
            set { SetValue(IsThreeStateProperty, value); }
        }

        /// <summary>
        /// ComboBox의 ItemsSource
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// ComboBox에 표시할 값의 DisplayMemberPath
        /// </summary>
        public string DisplayMemberPath
        {
            get { return (string)GetValue(DisplayMemberPathProperty); }
            set { SetValue(DisplayMemberPathProperty, value); }
        }

        /// <summary>
        /// ComboBox에 표시할 값의 SelectedValuePath
        /// </summary>
        public string SelectedValuePath
        {
            get { return (string)GetValue(SelectedValuePathProperty); }
            set { SetValue(SelectedValuePathProperty, value); }
        }

        /// <summary>
        /// Hyperlink의 TargetName 설정
        /// </summary>
        public string TargetName
        {
            get { return (string)GetValue(TargetNameProperty); }
            set { SetValue(TargetNameProperty, value); }
        }

        /// <summary>
        /// 자동 생성되는 TextBlock의 TextAlignment 설정
        /// </summary>
        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        /// <summary>
        /// 자동 생성되는 Column에 CheckBox TextBox의 UpdateSourceTrigger
        /// </summary>
        public UpdateSourceTrigger UpdateSourceTrigger
        {
            get { return (UpdateSourceTrigger)GetValue(UpdateSourceTriggerProperty); }
            set { SetValue(UpdateSourceTriggerProperty, value); }
        }

        /// <summary>
        /// 자동 생성되는 Column에 TextBox의 ValidatesOnDataErrors
        /// </summary>
        public bool ValidatesOnDataErrors
        {
            get { return (bool)GetValue(ValidatesOnDataErrorsProperty); }
            set { SetValue(ValidatesOnDataErrorsProperty, value); }
        }

        /// <summary>
        /// 자동 생성되는 Column에 TextBox의 ValidatesOnExceptions
        /// </summary>
        public bool ValidatesOnExceptions
        {
            get { return (bool)GetValue(ValidatesOnExceptionsProperty); }
            set { SetValue(ValidatesOnExceptionsProperty, value); }
        }

        /// <summary>
        /// 자동 생성되는 Column에 TextBox의 ValidatesOnNotifyDataErrors
        /// </summary>
        public bool ValidatesOnNotifyDataErrors
        {
            get { return (bool)GetValue(ValidatesOnNotifyDataErrorsProperty); }
            set { SetValue(ValidatesOnNotifyDataErrorsProperty, value); }
        }

        /// <summary>
        /// 자동 생성되는 Column에 XAML TextBox의 Validation Rules
        /// </summary>
        public Collection<ValidationRule> ValidationRules
        {
            // Default is null; the rules are used only on the template path, where they are added
            // to the copied inner binding.
            get { return (Collection<ValidationRule>)GetValue(ValidationRulesProperty); }
            set { SetValue(ValidationRulesProperty, value); }
        }
        /// <summary>
        ///Column 선택된 항목의 Object의 프로퍼티 바인딩
        /// </summary>
        public virtual BindingBase SelectedValueBinding
        {

            get
            {
                return _selectedValueBinding;
            }
            set
            {
                if (_selectedValueBinding != value)
                {
                    BindingBase oldValue = _selectedValueBinding;
                    _selectedValueBinding = value;
                    // Unlike the Binding setter, this one also re-coerces IsReadOnly, then
                    // SortMemberPath, before raising the notification; SelectedItemBinding and
                    // TextBinding follow the same order.
                    CoerceValue(DataGridColumn.IsReadOnlyProperty);
                    CoerceValue(DataGridColumn.SortMemberPathProperty);
                    OnSelectedValueBindingChanged(oldValue, _selectedValueBinding);
                }
            }
        }

        /// <summary>
        /// Column 선택된 항목의 Object의 프로퍼티 바인딩
        /// </summary>
        public virtual BindingBase SelectedItemBinding
        {

            get
            {
                return _selectedItemBinding;
            }
            set
            {
                if (_selectedItemBinding != value)
                {
                    BindingBase oldValue = _selectedItemBinding;
                    _selectedItemBinding = value;
                    CoerceValue(DataGridColumn.IsReadOnlyProperty);
                    CoerceValue(DataGridColumn.SortMemberPathProperty);
                    OnSelectedItemBindingChanged(oldValue, _selectedItemBinding);
                }
            }
        }

        /// <summary>
        /// Column TextBox의 Object의 프로퍼티 바인딩
        /// </summary>
        public virtual BindingBase TextBinding
        {

            get
            {
                return _textBinding;
            }
            set
            {
                if (_textBinding != value)
                {
                    BindingBase oldValue = _textBinding;
                    _textBinding = value;
                    CoerceValue(DataGridColumn.IsReadOnlyProperty);
                    CoerceValue(DataGridColumn.SortMemberPathProperty);
                    OnTextBindingChanged(oldValue, _textBinding);
                }
            }
        }

        /// <summary>
        /// Column 외부 노출 Binding 프로퍼티
        /// </summary>
        public override BindingBase ClipboardContentBinding
        {
            get
            {
                // Falls back to Binding when no clipboard binding was assigned; for example, a
                // Text column bound to Name with no ClipboardContentBinding copies Name, and
                // assigning ClipboardContentBinding to another path overrides that.
                return base.ClipboardContentBinding ?? Binding;
            }
            set
            {
                base.ClipboardContentBinding = value;
            }
        }

        /// <summary>
        /// Hyperlink 내용에 표시할 Object의 프로퍼티 바인딩
        /// </summary>
        public BindingBase ContentBinding
        {
            get
            {
                return _contentBinding;
            }
            set
            {
                // Same reference check as the other binding setters, but no coercion runs here;
                // only the change notification is raised.
                if (_contentBinding != value)
                {
                    BindingBase oldValue = _contentBinding;
                    _contentBinding = value;
                    OnContentBindingChanged(oldValue, value);
                }
            }
        }

        /// <summary>
        /// 자동 생성되는 Column에 CheckBox Column, 
        /// Datepicker Column, TextBox의 BindingMode
        /// </summary>
        public BindingMode BindingMode
        {
            // Default is TwoWay; within this class it is read only when LoadTemplateContent builds
            // the copied inner binding.
            set { SetValue(BindingModeProperty, value); }
            get { return (BindingMode)GetValue(BindingModeProperty); }
        }
        /// <summary>
        /// ComboBox Column의 UI를 생성합니다.
        /// </summary>
        /// <param name="isEditing"></param>
        /// <param name="cell"></param>
        /// <returns></returns>
        private FrameworkElement AutoGenerateComboBox(bool isEditing, DataGridCell cell)
        {
            // A new combo box is created on every call in both modes, unlike the check box and
            // toggle button, which may be reused; IsEditing records which mode it was built for.
            BKTableComboBox comboBox = new BKTableComboBox()
            {
                IsEditing = isEditing
            };

            BKDataGridHelper.SyncColumnProperty(this, comboBox, Selector.SelectedValuePathProperty, SelectedValuePathProperty);
            BKDataGridHelper.SyncColumnProperty(this, comboBox, ItemsControl.DisplayMemberPathProperty, DisplayMemberPathProperty);
            // The three selection bindings are applied independently, so a column may bind
            // SelectedItem, SelectedValue and Text at once; any of them that is null clears that
            // property's binding on the new control instead.
            ApplyBinding(SelectedItemBinding, comboBox, Selector.SelectedItemProperty);
            ApplyBinding(SelectedValueBinding, comboBox, Selector.SelectedValueProperty);
            ApplyBinding(TextBinding, comboBox, ComboBox.TextProperty);
            BKDataGridHelper.SyncColumnProperty(this, comboBox, ItemsControl.ItemsSourceProperty, ItemsSourceProperty);
            BKDataGridHelper.RestoreFlowDirection(comboBox, cell);

            return comboBox;
        }

        private FrameworkElement AutoGenerateCheckBox(bool isEditing, DataGridCell cell)
        {
            // Reuses the check box already present as the cell's content, so regenerating keeps
            // the same control; a null cell or content of another type gets a fresh
            // BKTableCheckBox.
            BKTableCheckBox CheckBox = cell?.Content as BKTableCheckBox;
            if (CheckBox == null) CheckBox = new BKTableCheckBox();

            // Copied as a value at build time, so the reused control takes the column's current
            // IsThreeState each time it is regenerated.
            CheckBox.IsThreeState = this.IsThreeState;

            // Sets Binding on IsChecked, or clears a binding left from earlier when Binding is
            // null, which matters because the control may be a reused one.
            ApplyBinding(CheckBox, ToggleButton.IsCheckedProperty);

            return CheckBox;
        }
        private FrameworkElement AutoGenerateHyperlink()
        {
            // Builds TextBlock, Hyperlink, InlineUIContainer, ContentPresenter from outer to
            // inner, because a Hyperlink is an inline element that needs a text host, and the
            // ContentPresenter lets the link show any bound object.
            BKTableTextBlock textBlock = new BKTableTextBlock();

            BKTableHyperLink HyperLink = new BKTableHyperLink();
            InlineUIContainer container = new InlineUIContainer();
            ContentPresenter contentPresenter = new ContentPresenter();

            textBlock.Inlines.Add(HyperLink);
            HyperLink.Inlines.Add(container);
            container.Child = contentPresenter;

            // TargetName is copied once at build time rather than bound.
            HyperLink.TargetName = TargetName;

            // NavigateUri follows Binding, while the shown content follows ContentBinding or, when
            // that is null, Binding as well; so with only Binding set, the cell displays the
            // address itself.
            ApplyBinding(HyperLink, Hyperlink.NavigateUriProperty);
            ApplyContentBinding(contentPresenter, ContentPresenter.ContentProperty);

            return textBlock;
        }
        private FrameworkElement AutoGenerateTextBlock()
        {
            BKTableTextBlock textBlock = new BKTableTextBlock();

            ApplyBinding(textBlock, TextBlock.TextProperty);
            // TextAlignment is copied rather than bound, so later changes to the column's
            // TextAlignment do not reach text blocks already built.
            textBlock.TextAlignment = TextAlignment;

            return textBlock;
        }
        private FrameworkElement AutoGenerateTextBox()
        {
            BKTableTextBox textBox = new BKTableTextBox();

            ApplyBinding(textBox, TextBox.TextProperty);
            // Copied the same way as for the display text block, so the edit box lines up with the
            // displayed text when created.
            textBox.TextAlignment = TextAlignment;

            return textBox;
        }

        private FrameworkElement AutoGenerateToggleButton(bool isEditing, DataGridCell cell)
        {
            // Same reuse pattern as AutoGenerateCheckBox: existing BKTableToggleButton content is
            // kept, otherwise a new one is made, and IsChecked is then rebound or cleared.
            BKTableToggleButton toggleButton = cell?.Content as BKTableToggleButton;
            if (toggleButton == null) toggleButton = new BKTableToggleButton();

            toggleButton.IsThreeState = this.IsThreeState;

            ApplyBinding(toggleButton, ToggleButton.IsCheckedProperty);

            return toggleButton;
        }

        /// <summary>
        /// Column의 Object의 프로퍼티가 바뀔때 호출되는 메소드
        /// </summary>
        protected virtual void OnBindingChanged(BindingBase oldBinding, BindingBase newBinding)
        {
            NotifyPropertyChanged("Binding");
        }

        /// <summary>
        /// Column의 Object의 프로퍼티가 바뀔때 호출되는 메소드
        /// </summary>
        protected virtual void OnContentBindingChanged(BindingBase oldBinding, BindingBase newBinding)
        {
            NotifyPropertyChanged("ContentBinding");
        }

        /// <summary>
        /// Column 선택된 항목의 Object의 프로퍼티 바인딩 OnChanged
        /// </summary>
        protected virtual void OnSelectedValueBindingChanged(BindingBase oldBinding, BindingBase newBinding)
        {
            NotifyPropertyChanged("SelectedValueBinding");
        }

        /// <summary>
        /// Column 선택된 항목의 Object의 프로퍼티 바인딩 OnChanged
        /// </summary>
        protected virtual void OnSelectedItemBindingChanged(BindingBase oldBinding, BindingBase newBinding)
        {
            NotifyPropertyChanged("SelectedItemBinding");
        }

        /// <summary>
        /// Column TextBox의 Object의 프로퍼티 바인딩 OnChanged
        /// </summary>
        protected virtual void OnTextBindingChanged(BindingBase oldBinding, BindingBase newBinding)
        {
            NotifyPropertyChanged("TextBinding");
        }

        /// <summary>
        /// 선택된 Cell의 편집
        /// </summary>
        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            // Template-based editing elements are BKDataGridContentPresenter instances, whose
            // first visual child receives focus; any other non-null element is focused itself.
            BKDataGridContentPresenter contentPresenter = editingElement as BKDataGridContentPresenter;
            if (contentPresenter != null && VisualTreeHelper.GetChild(contentPresenter, 0) is IInputElement elementToFocus)
            {
                //ContentPresenter loads its content asynchronously, so we need to delay setting the focus
                Dispatcher.BeginInvoke((Action)(delegate
                {
                    Keyboard.Focus(elementToFocus);
                }), DispatcherPriority.Render);
            }
            else if (editingElement != null)
            {
                // Built-in controls are also focused through the dispatcher at Render priority
                // rather than immediately.
                Dispatcher.BeginInvoke((Action)(delegate
                {
                    Keyboard.Focus(editingElement);
                }), DispatcherPriority.Render);
            }

            // Branches go from specific to general; CheckBox must be tested before ToggleButton
            // because CheckBox derives from ToggleButton, so reversing them would send check boxes
            // into the toggle branch.
            if (editingElement is TextBox element)
            {
                // Captured before any change so the grid can pass it back to CancelCellEdit when
                // the edit is cancelled.
                object uneditedValue = element.Text;

                if (editingEventArgs is TextCompositionEventArgs textArgs)
                {
                    // When editing starts from typed text, that text replaces the cell content,
                    // and a backspace yields an empty box; for example, typing 'a' in a cell
                    // showing 'hello' leaves 'a' with the caret after it through Select(1, 0),
                    // while a backspace leaves '' with the caret at 0.
                    string keyString = textArgs.Text == "\u0008" ? string.Empty : textArgs.Text;
                    element.Text = keyString;
                    element.Select(keyString.Length, 0);
                }
                else
                {
                    // Any other trigger, including null event args, keeps the existing text and
                    // selects all of it.
                    element.SelectAll();
                }

                return uneditedValue;
            }
            else if (editingElement is ComboBox comboBox)
            {
                // The value reported for cancel follows the binding priority: SelectedItem when
                // SelectedItemBinding is set, else SelectedValue, else the combo box text.
                object uneditedValue = GetComboBoxSelectionValue(comboBox);

                // Only F4, or Alt with Up or Down, opens the drop-down at once; any other trigger
                // leaves it closed.
                if (IsComboBoxOpeningInputEvent(editingEventArgs))
                {
                    comboBox.IsDropDownOpen = true;
                }

                return uneditedValue;
            }
            else if (editingElement is CheckBox chkBox)
            {
                bool? uneditedValue = chkBox.IsChecked;

                // && binds tighter than ||, so this reads as (left press over the control) or
                // Space key down; the cast inside IsMouseOver is reached only after
                // IsMouseLeftButtonDown has confirmed mouse-button args.
                if (IsMouseLeftButtonDown(editingEventArgs) && IsMouseOver(chkBox, editingEventArgs) || IsSpaceKeyDown(editingEventArgs))
                {
                    // A null (indeterminate) state counts as false, so null and false both become
                    // true and true becomes false; this toggle never produces the indeterminate
                    // state, even with IsThreeState set.
                    chkBox.IsChecked = !uneditedValue.GetValueOrDefault();
                }

                return uneditedValue;
            }
            else if (editingElement is ToggleButton toggleBtn)
            {
                bool? uneditedValue = toggleBtn.IsChecked;

                // Same rule as the check box branch, for toggle buttons that are not check boxes.
                if (IsMouseLeftButtonDown(editingEventArgs) && IsMouseOver(toggleBtn, editingEventArgs) || IsSpaceKeyDown(editingEventArgs))
                {
                    toggleBtn.IsChecked = !uneditedValue.GetValueOrDefault();
                }

                return uneditedValue;
            }

            // A null element or one matching none of the four types reports no unedited value.
            return null;
        }

        /// <summary>
        /// 우선 하는 Cell의 편집 템플릿 템플릿을 반환
        /// </summary>
        private DataTemplate ChooseCellTemplate(bool isEditing)
        {
            // Edit mode prefers CellEditingTemplate and falls back to CellTemplate when that is
            // null; display mode always uses CellTemplate.
            DataTemplate cellTemplate = null;
            if (isEditing)
            {
                cellTemplate = CellEditingTemplate;
            }
            if (cellTemplate == null)
            {
                cellTemplate = CellTemplate;
            }
            return cellTemplate;
        }

        /// <summary>
        /// 우선 하는 Cell의 편집 템플릿 템플릿을 반환
        /// </summary>
        private DataTemplateSelector ChooseCellTemplateSelector(bool isEditing)
        {
            // Resolved independently of ChooseCellTemplate, so a column can end up with an editing
            // template and a display selector, or the reverse.
            DataTemplateSelector cellTemplateSelector = null;
            if (isEditing)
            {
                cellTemplateSelector = CellEditingTemplateSelector;
            }
            if (cellTemplateSelector == null)
            {
                cellTemplateSelector = CellTemplateSelector;
            }
            return cellTemplateSelector;
        }

        private object GetComboBoxSelectionValue(ComboBox comboBox)
        {
            // SelectedItemBinding takes precedence over SelectedValueBinding; with neither set,
            // the typed text is the value.
            if (SelectedItemBinding != null)
            {
                return comboBox.SelectedItem;
            }
            else if (SelectedValueBinding != null)
            {
                return comboBox.SelectedValue;
            }
            else
                return comboBox.Text;
        }

        private static bool IsComboBoxOpeningInputEvent(RoutedEventArgs e)
        {
            // Only a key-down event whose key state is still down qualifies; key-up and other
            // routed events return false.
            if (e is KeyEventArgs keyEventArgs && keyEventArgs.RoutedEvent == Keyboard.KeyDownEvent && (keyEventArgs.KeyStates & KeyStates.Down) == KeyStates.Down)
            {
                bool isAltModified = (keyEventArgs.KeyboardDevice.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
                // Alt+Down arrives as Key=System, SystemKey=Down and resolves to Down.
                Key key = keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key;

                // F4 without Alt, or Up or Down with Alt, opens the list; for example, Alt+Down
                // returns true, while Down alone and Alt+F4 return false.
                return (key == Key.F4 && !isAltModified)
                    || ((key == Key.Down || key == Key.Up) && isAltModified);
            }

            return false;
        }

        private static bool IsMouseLeftButtonDown(RoutedEventArgs e)
        {
            MouseButtonEventArgs mouseArgs = e as MouseButtonEventArgs;

            // Requires a mouse-button event for the left button in the pressed state; a release,
            // another button or a keyboard event returns false.
            return mouseArgs != null && mouseArgs.ChangedButton == MouseButton.Left && mouseArgs.ButtonState == MouseButtonState.Pressed;
        }

        private static bool IsMouseOver(FrameworkElement editingElement, RoutedEventArgs e)
        {
            // Hit-tests the event position converted into the element's coordinates; a non-null
            // hit means the click landed on the element. The cast requires e to be
            // MouseButtonEventArgs, so callers test that first.
            return editingElement.InputHitTest(((MouseButtonEventArgs)e).GetPosition(editingElement)) != null;
        }

        private static bool IsSpaceKeyDown(RoutedEventArgs e)
        {
            KeyEventArgs keyArgs = e as KeyEventArgs;

            // Space counts only on a key-down routed event whose key state is still down; any
            // other key or event returns false.
            return keyArgs != null && keyArgs.RoutedEvent == Keyboard.KeyDownEvent && (keyArgs.KeyStates & KeyStates.Down) == KeyStates.Down && keyArgs.Key == Key.Space;
        }

        private FrameworkElement LoadTemplateContent(bool isEditing, object dataItem, DataGridCell cell)
        {
            // Template and selector are resolved separately for the mode; when both are null there
            // is nothing to host.
            DataTemplate cellTemplate = ChooseCellTemplate(isEditing);
            DataTemplateSelector cellTemplateSelector = ChooseCellTemplateSelector(isEditing);

            if (cellTemplate == null && cellTemplateSelector == null)
            {
                return null; //can't build editing element without content template or selector
            }

            // A new presenter is made per call; EffectiveBinding or InnerBinding carries the value
            // binding, while the Content binding set below decides what the template receives.
            BKDataGridContentPresenter presenter = new BKDataGridContentPresenter();

            // For the ComboBox type the presenter gets a single binding chosen in the order
            // SelectedItemBinding, SelectedValueBinding, then TextBinding, which may be null.
            if (ColumnType == BKDataGridColumnType.ComboBox)
            {
                if (SelectedItemBinding != null)
                {
                    presenter.EffectiveBinding = SelectedItemBinding;
                }
                else if (SelectedValueBinding != null)
                {
                    presenter.EffectiveBinding = SelectedValueBinding;
                }
                else
                    presenter.EffectiveBinding = TextBinding;
            }
            else
            {
                //if the Binding is a classic wpf binding, we clone its path			
                if (Binding is Binding bind)
                {
                    BKDataGridContentPresenter InnerContentPresent = presenter;
                    // Only the path and its parameters come from the original Binding; mode,
                    // converter, culture, converter parameter and the three validation flags come
                    // from this column's properties, so settings on the original such as Source,
                    // RelativeSource, its own Converter or UpdateSourceTrigger are not carried
                    // over.
                    Binding presenterBinding = new Binding()
                    {
                        Path = new PropertyPath(bind.Path.Path, bind.Path.PathParameters.ToArray()),
                        Mode = BindingMode,
                        Converter = Converter,
                        ConverterCulture = ConverterCulture,
                        ConverterParameter = ConverterParameter,
                        ValidatesOnDataErrors = ValidatesOnDataErrors,
                        ValidatesOnExceptions = ValidatesOnExceptions,
                        ValidatesOnNotifyDataErrors = ValidatesOnNotifyDataErrors
                    };

                    // InnerContentPresent refers to the same object as presenter, so the cast of
                    // presenter.InnerBinding below sees this new Binding.
                    InnerContentPresent.InnerBinding = presenterBinding;

                    //validation rules can be specified through the DataGridTemplateColumn.ValidationRules property
                    if (ValidationRules != null)
                    {
                        // The same ValidationRule instances are added to the copy made for each
                        // generated cell, so every cell shares the rule objects.
                        foreach (ValidationRule rule in ValidationRules)
                        {
                            ((Binding)presenter.InnerBinding).ValidationRules.Add(rule);
                        }
                    }
                }
                else
                {
                    //if the Binding is not a classic wpf binding we transfer the binding as it is
                    presenter.InnerBinding = Binding;
                }
            }

            // With the flag off, Content gets a path-less Binding, which resolves to the
            // DataContext, so the template receives the whole row item; with it on, Content
            // follows Binding and the template receives the bound value instead.
            if (!SetBindingOnCellContentPresenter)
                BindingOperations.SetBinding(presenter, ContentPresenter.ContentProperty, new Binding());
            else
                BindingOperations.SetBinding(presenter, ContentPresenter.ContentProperty, Binding);

            // Both are assigned; ContentPresenter uses ContentTemplate when it is non-null and
            // consults the selector only otherwise.
            presenter.ContentTemplate = cellTemplate;
            presenter.ContentTemplateSelector = cellTemplateSelector;

            return presenter;
        }

        private void ApplyBinding(DependencyObject target, DependencyProperty property)
        {
            // Uses the column's Binding for each auto-built control except the combo box; when
            // Binding is null, any binding already on that property is cleared, which matters for
            // reused check boxes and toggle buttons.
            BindingBase binding = Binding;

            if (binding != null)
            {
                BindingOperations.SetBinding(target, property, binding);
            }
            else
            {
                BindingOperations.ClearBinding(target, property);
            }
        }


        /// <summary>
        /// Overload for the combo box's selection bindings, which pass their own binding; null
        /// clears the property's binding instead of setting one.
        /// </summary>
        private void ApplyBinding(BindingBase binding, DependencyObject target, DependencyProperty property)
        {
            if (binding != null)
            {
                BindingOperations.SetBinding(target, property, binding);
            }
            else
            {
                BindingOperations.ClearBinding(target, property);
            }
        }

        private void ApplyContentBinding(DependencyObject target, DependencyProperty property)
        {
            // Priority is ContentBinding, then Binding, then clearing; for example, a hyperlink
            // column with Binding on Url and ContentBinding on Title shows Title and navigates to
            // Url.
            if (ContentBinding != null)
            {
                BindingOperations.SetBinding(target, property, ContentBinding);
            }
            else if (Binding != null)
            {
                BindingOperations.SetBinding(target, property, Binding);
            }
            else
            {
                BindingOperations.ClearBinding(target, property);
            }
        }

        /// <summary>
        /// Resolves to SelectedValueBinding first, then SelectedItemBinding, then TextBinding, so
        /// it is null only when none of the three is set.
        /// </summary>
        private BindingBase EffectiveBinding
        {
            get
            {
                if (SelectedValueBinding != null)
                {
                    return SelectedValueBinding;
                }
                else if (SelectedItemBinding != null)
                {
                    return SelectedItemBinding;
                }
                else
                {
                    return TextBinding;
                }
            }
        }
    }
}
