using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDataGrid : DataGrid
    {
        #region Members

        BKDataGridScrollViewer scrollViewer;
        System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter columnHeadersPresenter;
        System.Windows.Controls.DataGridCellsPanel columnHeaderPanel;

        public static readonly System.Windows.DependencyProperty AlternatingRowsProperty = System.Windows.DependencyProperty.Register("AlternatingRows", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty CanUserEditDuringValidationErrorsProperty = System.Windows.DependencyProperty.Register("CanUserEditDuringValidationErrors", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty CanUserEditProperty = System.Windows.DependencyProperty.Register("CanUserEdit", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty ChangeRowBackgroundOnHoverProperty = System.Windows.DependencyProperty.Register("ChangeRowBackgroundOnHover", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty ChangeRowBackgroundOnSelectedProperty = System.Windows.DependencyProperty.Register("ChangeRowBackgroundOnSelected", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        /// <summary>
        /// The default brushes are looked up once when the class is initialized; if
        /// Application.Current is null at that point, the defaults are null.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ColumnHeaderBackgroundProperty = System.Windows.DependencyProperty.RegisterAttached("ColumnHeaderBackground", typeof(System.Windows.Media.Brush), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(System.Windows.Application.Current != null ? System.Windows.Application.Current.TryFindResource("TableBackgroundHeader") as System.Windows.Media.Brush : null, System.Windows.FrameworkPropertyMetadataOptions.Inherits));
        public static readonly System.Windows.DependencyProperty ColumnHeaderBorderBrushProperty = System.Windows.DependencyProperty.RegisterAttached("ColumnHeaderBorderBrush", typeof(System.Windows.Media.Brush), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(System.Windows.Application.Current != null ? System.Windows.Application.Current.TryFindResource("PanelBorder") as System.Windows.Media.Brush : null, System.Windows.FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// -1 means no current column; binds two-way by default so view models see navigation
        /// changes.
        /// </summary>
        public static readonly System.Windows.DependencyProperty CurrentColumnIndexProperty = System.Windows.DependencyProperty.Register("CurrentColumnIndex", typeof(int), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(-1, System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new System.Windows.PropertyChangedCallback(BKDataGrid.OnCurrentColumnIndexPropertyChanged)));
        /// <summary>
        /// Set by the grid from the current cell; -1 when there is no current cell or it is not
        /// generated.
        /// </summary>
        public static readonly System.Windows.DependencyProperty CurrentRowIndexProperty = System.Windows.DependencyProperty.Register("CurrentRowIndex", typeof(int), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(-1, System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly System.Windows.DependencyProperty IsDockedProperty = System.Windows.DependencyProperty.Register("IsDocked", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty SelectedItemsListProperty = System.Windows.DependencyProperty.Register("SelectedItemsList", typeof(System.Collections.IList), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new System.Windows.PropertyChangedCallback(BKDataGrid.OnSelectedItemsListPropertyChanged)));
        public static readonly System.Windows.DependencyProperty ShowGridLinesProperty = System.Windows.DependencyProperty.Register("ShowGridLines", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(false));
        public static readonly System.Windows.DependencyProperty ShowCellSelectionFrameProperty = System.Windows.DependencyProperty.Register("ShowCellSelectionFrame", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(false));
        public static readonly System.Windows.DependencyProperty ShowSelectedColumnIndicatorProperty = System.Windows.DependencyProperty.Register("ShowSelectedColumnIndicator", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty ShowSelectionWhileFocusedProperty = System.Windows.DependencyProperty.Register("ShowSelectionWhileFocused", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty ShowSelectionWhileNotFocusedProperty = System.Windows.DependencyProperty.Register("ShowSelectionWhileNotFocused", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));
        public static readonly System.Windows.DependencyProperty UpdateSourceTriggerProperty = System.Windows.DependencyProperty.Register("UpdateSourceTrigger", typeof(BKDataGridUpdateSourceTrigger), typeof(BKDataGrid), new System.Windows.PropertyMetadata(BKDataGridUpdateSourceTrigger.CellLostFocus));
        public static readonly System.Windows.DependencyProperty WrapColumnHeaderTextProperty = System.Windows.DependencyProperty.Register("WrapColumnHeaderText", typeof(bool), typeof(BKDataGrid), new System.Windows.PropertyMetadata(true));

        /// <summary>
        /// Inherits, so a value set on an ancestor applies to every grid below it unless
        /// overridden.
        /// </summary>
        public static readonly System.Windows.DependencyProperty EditTriggerProperty = System.Windows.DependencyProperty.RegisterAttached("EditTrigger", typeof(BKDataGridCellEditTrigger), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(BKDataGridCellEditTrigger.CellFocused, System.Windows.FrameworkPropertyMetadataOptions.Inherits));
        internal static readonly System.Windows.DependencyProperty IsCurrentColumnProperty = System.Windows.DependencyProperty.RegisterAttached("IsCurrentColumn", typeof(bool), typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(false, System.Windows.FrameworkPropertyMetadataOptions.AffectsRender));

        System.Windows.Controls.DataGridCell currentGridCell = null;
        object firstSelectedItem = null;
        bool isEditing = false;
        bool rearrangedColumns = false;
        bool deselectCurrent = false;
        bool clickedToFocus = false;
        bool keyboardExpandedSelection = false;
        bool firstLeftRightAfterCellFocus = true;
        bool manuallySelectedText = false;
        bool selectionChangedInGUI = false;
        bool selectionChangedOutside = false;

        #endregion

        #region Constructor

        public BKDataGrid()
        {
            // Attach to the GridLoaded event
            this.AddHandler(System.Windows.FrameworkElement.LoadedEvent, new System.Windows.RoutedEventHandler(OnGridLoaded), true);
        }

        static BKDataGrid()
        {
            // Use the default style defined for this type
            System.Windows.FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(typeof(BKDataGrid)));

            // This DependencyProperty will override the default DataGrid.CurrentColumnProperty adding it's own new value
            System.Windows.Controls.DataGrid.CurrentColumnProperty.OverrideMetadata(typeof(BKDataGrid), new System.Windows.FrameworkPropertyMetadata(null, new System.Windows.PropertyChangedCallback(BKDataGrid.OnCurrentColumnPropertyChanged)));
        }

        #endregion

        #region Overrided Methods

        /// <summary>
        /// DataGrid Template has changed
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Get the relevant parts of the DataGrid
            this.scrollViewer = GetTemplateChild("DG_ScrollViewer") as BKDataGridScrollViewer;

            if (this.scrollViewer != null)
            {
                // Get the ColumnHeaderPresenter when the ScrollViewer's template is actually applied 
                this.scrollViewer.ApplyTemplate();

                // The header presenter exists only after the scroll viewer template is applied,
                // which is why ApplyTemplate is forced just above.
                GetColumnHeaderParts();
            }
        }
        /// <summary>
        /// Get relevant parts
        /// </summary>
        private void GetColumnHeaderParts()
        {
            if (this.scrollViewer != null)
                this.columnHeadersPresenter = this.scrollViewer.ColumnHeadersPresenter;

            if (this.columnHeadersPresenter != null)
                this.columnHeaderPanel = GetCellsPanel(this.columnHeadersPresenter);
        }
        /// <summary>
        /// Initiate the BeginEdit to edit instanty the current cell
        /// </summary>
        private void InitiateEdit()
        {
            // BeginEdit runs only if CanUserEdit is set; the checkbox toggling below runs either
            // way.
            if (this.CanUserEdit)
                BeginEdit(); //If the error prevents us to edit, we need an alternative to select the checkbox cell

            System.Windows.Controls.DataGridCell currentCell = TryToFindGridCell(this.CurrentCell);

            if (currentCell != null)
            {
                if (this.SelectionUnit == System.Windows.Controls.DataGridSelectionUnit.FullRow)
                {
                    System.Windows.Controls.ContentPresenter contentPresenter = currentCell.Content as System.Windows.Controls.ContentPresenter;

                    if (contentPresenter != null)
                    {
                        PRIROLOR.Platform.Presentation.WPFStyles.BKTableToggleButton toggleButton = GetVisualChild<PRIROLOR.Platform.Presentation.WPFStyles.BKTableToggleButton>(contentPresenter);
                        if (toggleButton != null)
                        {
                            // Only two-state, enabled toggle buttons are flipped, and only when
                            // the focus came from a mouse click; keyboard focus alone never
                            // changes a value.
                            if (this.clickedToFocus && !toggleButton.IsThreeState && toggleButton.IsEnabled)
                                toggleButton.IsChecked = !toggleButton.IsChecked;
                        }
                        else
                        {
                            PRIROLOR.Platform.Presentation.WPFStyles.BKTableCheckBox checkBox = GetVisualChild<PRIROLOR.Platform.Presentation.WPFStyles.BKTableCheckBox>(contentPresenter);
                            if (checkBox != null)
                                if (this.clickedToFocus && !checkBox.IsThreeState && checkBox.IsEnabled)
                                    checkBox.IsChecked = !checkBox.IsChecked;
                        }
                    }
                }
                else // Cell Selection Mode
                {
                    // Double check the current cell
                    this.currentGridCell = currentCell;
                    // In cell selection mode the cell is focused and selected explicitly, so the
                    // checkbox inside it can be handled even without an edit session.
                    this.currentGridCell.Focus();
                    this.currentGridCell.IsSelected = true;

                    // When in FullCell SelectionMode and EditTrigger is CellFocused, 
                    // The content of the cell of type CheckBox must be handled here because there is no Begin Edit
                    System.Windows.Controls.ContentPresenter contentPresenter = this.currentGridCell.Content as System.Windows.Controls.ContentPresenter;

                    if (contentPresenter != null)
                    {
                        System.Windows.Controls.CheckBox checkBox = BKDataGrid.GetVisualChild<System.Windows.Controls.CheckBox>(contentPresenter);

                        if (checkBox != null)
                        {
                            // Two-state checkboxes flip between checked and unchecked; three-state
                            // ones cycle checked, then indeterminate (null), then unchecked, then
                            // checked.
                            if (this.clickedToFocus && !checkBox.IsThreeState)
                                checkBox.IsChecked = !checkBox.IsChecked;
                            else if (this.clickedToFocus)
                            {
                                if (checkBox.IsChecked == true)
                                    checkBox.IsChecked = null;
                                else if (checkBox.IsChecked == false)
                                    checkBox.IsChecked = true;
                                else
                                    checkBox.IsChecked = false;
                            }
                        }
                        else
                        {
                            System.Windows.Controls.Primitives.ToggleButton toggleButton = BKDataGrid.GetVisualChild<System.Windows.Controls.Primitives.ToggleButton>(contentPresenter);

                            if (toggleButton != null)
                            {
                                if (this.clickedToFocus && !toggleButton.IsThreeState && toggleButton.IsEnabled)
                                    toggleButton.IsChecked = !toggleButton.IsChecked;
                                else if (this.clickedToFocus && toggleButton.IsEnabled)
                                {
                                    if (toggleButton.IsChecked == true)
                                        toggleButton.IsChecked = null;
                                    else if (toggleButton.IsChecked == false)
                                        toggleButton.IsChecked = true;
                                    else
                                        toggleButton.IsChecked = false;
                                }
                            }
                        }
                    }
                }
            }
            // Both flags are consumed here so that one key press or click affects only one edit
            // start.
            keyboardExpandedSelection = false;
            clickedToFocus = false;
        }
        /// <summary>
        /// The measure phase of layout.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            System.Windows.Size Result = base.MeasureOverride(availableSize);

            // With CellLostFocus updates, the item and row binding groups are dropped on every
            // measure pass, so values go to the source per cell and not per row.
            if (this.UpdateSourceTrigger == BKDataGridUpdateSourceTrigger.CellLostFocus)
                ClearBindingGroup();

            return Result;
        }
        /// <summary>
        /// Auto Greneration of Columns Handler
        /// </summary>
        protected void OnAutoGeneratedColumns(object sender, System.EventArgs e)
        {
            base.OnAutoGeneratedColumns(e);

            bool currentUpdated = false;

            // Restore the correct current Column
            if (this.CurrentColumnIndex >= this.Columns.Count)
            {
                this.CurrentColumnIndex = this.Columns.Count - 1;
                currentUpdated = true;
            }

            if (this.CurrentColumnIndex >= 0)
                if (this.CurrentColumn == null)
                {
                    this.CurrentColumn = this.Columns[CurrentColumnIndex];
                    currentUpdated = true;
                }

            // When CurrentColumn or the index was reset above, their change callbacks update the
            // header highlight, so it is set here only if nothing changed.
            if (!currentUpdated)
                SetCurrentColumnHeader();
        }
        /// <summary>
        /// Raises the AutoGeneratingEvent 
        /// </summary>
        protected override void OnAutoGeneratingColumn(System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
        {
            base.OnAutoGeneratingColumn(e);

            System.Data.DataTable autoDataTable = null;

            // Locate the DataTable associated with this item source object.
            if (this.ItemsSource is System.Data.DataTable)
                autoDataTable = (System.Data.DataTable)this.ItemsSource;
            else
            {
                System.Data.DataView bindingDataTable = this.ItemsSource as System.Data.DataView;
                if (bindingDataTable != null && bindingDataTable.Table != null)
                    autoDataTable = bindingDataTable.Table;
                else
                {
                    // the ItemSourceCollection probably wasn't a DataView so check if the underlying SourceCollection was a dataview.
                    System.Windows.Data.BindingListCollectionView blcv = this.ItemsSource as System.Windows.Data.BindingListCollectionView;
                    if (blcv != null)
                    {
                        System.Data.DataView dataView = blcv.SourceCollection as System.Data.DataView;
                        if (dataView != null)
                            if (dataView.Table != null)
                                autoDataTable = dataView.Table;
                    }
                }
            }

            Type columnType = e.PropertyType;

            // Auto generate the BKDataGridTemplateColumn Class
            if (e.Column is BKDataGridTemplateColumn)
            {
            }
            else if (e.Column is System.Windows.Controls.DataGridComboBoxColumn)
            {
                BKDataGridTemplateColumn col = InitializeColumn(e.Column);
                col.ColumnType = BKDataGridColumnType.ComboBox;

                // Generated combo box columns come from enum properties, so the item list is the
                // values of that enum type.
                col.ItemsSource = System.Enum.GetValues(columnType);
                col.SelectedItemBinding = ((System.Windows.Controls.DataGridComboBoxColumn)e.Column).SelectedItemBinding;
                col.SelectedValueBinding = ((System.Windows.Controls.DataGridComboBoxColumn)e.Column).SelectedValueBinding;
                col.TextBinding = ((System.Windows.Controls.DataGridComboBoxColumn)e.Column).TextBinding;

                e.Column = col;
            }
            else if (e.Column is System.Windows.Controls.DataGridBoundColumn)
            {
                System.Windows.Controls.DataGridBoundColumn autoCol = (System.Windows.Controls.DataGridBoundColumn)e.Column;
                BKDataGridTemplateColumn col = InitializeColumn(autoCol);

                col.Binding = autoCol.Binding;

                if (autoCol is System.Windows.Controls.DataGridCheckBoxColumn)
                    col.ColumnType = BKDataGridColumnType.CheckBox;
                else if (autoCol is System.Windows.Controls.DataGridHyperlinkColumn)
                    col.ColumnType = BKDataGridColumnType.HyperLink;
                else if (autoCol is System.Windows.Controls.DataGridTextColumn)
                    col.ColumnType = BKDataGridColumnType.Text;

                // For DataTable sources the header comes from the DataColumn caption, which stays
                // the column name when no caption was set.
                if (autoDataTable != null)
                    if (autoDataTable.Columns[e.PropertyName].Caption != null)
                        col.Header = autoDataTable.Columns[e.PropertyName].Caption;

                // Only int and double properties are right-aligned; other numeric types keep the
                // default alignment.
                if (typeof(int).IsAssignableFrom(columnType) || typeof(double).IsAssignableFrom(columnType))
                    col.TextAlignment = System.Windows.TextAlignment.Right;

                e.Column = col;
            }
        }
        /// <summary>
        /// Raises the BeginningEdit Event - Occurs immediatly before a DataGridCell / DataGridRow enter edit mode
        /// </summary>
        protected override void OnBeginningEdit(System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            base.OnBeginningEdit(e);

            // In FullRow mode the edited row is selected as well, so the row highlight follows the
            // edited cell.
            if (e.Row != null)
                if (this.SelectionUnit == System.Windows.Controls.DataGridSelectionUnit.FullRow)
                    e.Row.IsSelected = true;

            // Resets the first-arrow tracking for the text box of the new edit.
            this.firstLeftRightAfterCellFocus = true;
        }
        /// <summary>
        /// Raises the CanExecuteBeginEdit Event - Occurs immediatly when the command is to be executed (BeginEdit)
        /// </summary>
        protected override void OnCanExecuteBeginEdit(System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // To make sure that a datarow with error is still editable
            base.OnCanExecuteBeginEdit(e);

            if (this.CanUserEditDuringValidationErrors)
            {
                bool hasCellValidationError = false;
                bool hasRowValidationError = false;

                // The base DataGrid keeps HasCellValidationError and HasRowValidationError
                // non-public, so they are read by reflection on the direct base type; if a
                // property is not found, its flag stays false.
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy;
                System.Reflection.PropertyInfo cellError = this.GetType().BaseType.GetProperty("HasCellValidationError", flags);
                System.Reflection.PropertyInfo rowError = this.GetType().BaseType.GetProperty("HasRowValidationError", flags);
                if (cellError != null)
                    hasCellValidationError = (bool)cellError.GetValue(this, null);
                if (rowError != null)
                    hasRowValidationError = (bool)rowError.GetValue(this, null);

                // Editing is re-enabled only when the base refused it because of a row-level error
                // alone; a cell-level error still blocks BeginEdit, so the user must fix the
                // invalid cell first.
                if (!e.CanExecute && !hasCellValidationError && hasRowValidationError)
                {
                    e.CanExecute = true;
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Raises the CellEditEding Event - Occurs immediatly before a DataGridCell / the associated DataGridRow is no longer in edit mode      
        /// </summary>
        protected override void OnCellEditEnding(System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // deselectCurrent is set by key or mouse handling before the edit ends; selection is
            // cleared only while focus is still inside the grid, and the flag is always reset so
            // it acts once.
            this.isEditing = false;
            if (this.deselectCurrent && this.IsKeyboardFocusWithin)
            {
                this.UnselectAll();
                UnselectAllCells();
                this.currentGridCell = null;
            }
            this.deselectCurrent = false;

            base.OnCellEditEnding(e);
        }
        /// <summary>
        /// Columns ColumnDisplayIndex Changes Handler
        /// </summary>
        protected void OnColumnDisplayIndexChanged(object sender, System.Windows.Controls.DataGridColumnEventArgs e)
        {
            base.OnColumnDisplayIndexChanged(e);

            BKDataGrid grid = sender as BKDataGrid;
            if (grid != null)
                if (grid.CurrentColumn != null)
                    if (e.Column == grid.CurrentColumn)
                    {
                        // Rearrange highlighted Header
                        this.rearrangedColumns = true;
                        grid.CurrentColumnIndex = e.Column.DisplayIndex;
                    }
        }
        /// <summary>
        /// Raises the DataGrid OnCurrentCellChanged - This method is invoked when the CurrentCell property changes.
        /// </summary>
        protected override void OnCurrentCellChanged(EventArgs e)
        {
            base.OnCurrentCellChanged(e);

            // (Edit Mode implementation to keep displaying the CheckBox)
            // It must be one cell selected in a CellFocused EditTrigger otherwise everythig is already managed
            if (this.EditTrigger == BKDataGridCellEditTrigger.CellFocused && !keyboardExpandedSelection && SelectedCells.Count < 2)
                InitiateEdit();
        }
        /// <summary>
        /// Used to not block the edit when an error is detected.
        /// </summary>
        protected override void OnExecutedCommitEdit(System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            base.OnExecutedCommitEdit(e);

            if (this.CanUserEditDuringValidationErrors)
            {
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.FlattenHierarchy;
                // EditableItems is non-public on the base DataGrid; committing through it pushes
                // the pending row edit into the collection even when the base commit stopped on a
                // validation error. If the property is not found, nothing extra happens.
                System.Reflection.PropertyInfo editableItems = this.GetType().BaseType.GetProperty("EditableItems", flags);

                if (editableItems != null)
                    ((System.ComponentModel.IEditableCollectionView)editableItems.GetValue(this)).CommitEdit();
            }
        }
        /// <summary>
        /// Raises the OnGridLoaded Event - Column Currency
        /// </summary>
        protected void OnGridLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Just make sure we have the reference to Header Columns
            if (this.columnHeaderPanel == null)
                GetColumnHeaderParts();

            // Restore the correct current Column
            if (this.Columns.Count < this.CurrentColumnIndex)
                this.CurrentColumnIndex = this.Columns.Count - 1;
            else
                // Make sure it's highlighted
                SetCurrentColumnHeader();

            // Binds the Extended Selcted Items
            if (this.SelectionUnit != DataGridSelectionUnit.Cell && this.SelectionMode == DataGridSelectionMode.Extended && this.SelectedItemsList != null)
            {
                SelectedItemsListChanged();
            }
        }
        /// <summary>
        /// Occurs when a key is pressed while the DataGrid has focus.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Almost same as doing a BeginEdit
            this.keyboardExpandedSelection = false;

            // Key presses on the cell itself, and not inside an editor, are navigation: arrows
            // with Shift or Ctrl grow the selection, plain arrows clear the cell selection before
            // the base moves the current cell.
            if (e.OriginalSource as System.Windows.Controls.DataGridCell != null)
            {
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                        this.keyboardExpandedSelection = true;
                    else
                        UnselectAllCells();
                }

                base.OnPreviewKeyDown(e);
            }
            else
            {
                // The left arrow in the first column and the right arrow in the last column are
                // swallowed, and so are up on the first item and down on the last, so the base
                // gets no key it cannot act on at the edge.
                if (e.Key == Key.Left && CurrentColumnIndex == 0 || e.Key == Key.Right && CurrentColumnIndex == Columns.Count - 1)  // For navigation beetween columns!!!
                    return;
                if (this.Items.Count > 0 && (e.Key == Key.Up && CurrentItem == this.Items[0] || e.Key == Key.Down && CurrentItem == this.Items[this.Items.Count - 1]))  // For navigation beetween rows!!!
                    return; // If a DataRow is selected it wont really do anything afecting the grid

                System.Windows.Controls.TextBox textBox = e.OriginalSource as System.Windows.Controls.TextBox;
                if (textBox != null)  // Textbox Editing
                {
                    // Up or Down, Left with the caret at the start and nothing selected, or Right
                    // with the caret at the end leave the text box: the edit is committed before
                    // the base moves the current cell.
                    if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left && textBox.SelectionStart == 0 && textBox.SelectionLength == 0 || e.Key == Key.Right && textBox.SelectionStart == textBox.Text.Length)
                    {
                        if (this.SelectionMode == DataGridSelectionMode.Single || !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))  //  Single Mode or Extended but not Selecting multiple Rows
                            this.deselectCurrent = true;
                        else if (this.SelectionMode == DataGridSelectionMode.Extended && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))  // Extended Mode and Selecting multiple Rows
                            this.keyboardExpandedSelection = true;

                        HardCommitEdit();
                    }
                    else if (textBox.SelectionLength == textBox.Text.Length && this.SelectionMode == DataGridSelectionMode.Extended && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) && (e.Key == Key.Left && textBox.CaretIndex == 0 && !this.firstLeftRightAfterCellFocus || e.Key == Key.Right && textBox.CaretIndex == textBox.Text.Length || e.Key == Key.Right && textBox.CaretIndex == 0 && (this.firstLeftRightAfterCellFocus || this.manuallySelectedText)))  // Selected all, and pressinf down shift, but notignoring the selection has already ended (first keydown with pattern)
                    {
                        if (this.SelectionMode == DataGridSelectionMode.Single)  //  Single Mode but Extended but not Selecting multiple Rows
                            this.deselectCurrent = true;
                        else // Extended Mode and Selecting multiple Rows
                            this.keyboardExpandedSelection = true;

                        HardCommitEdit();
                    }
                    else if (e.Key == Key.Left || e.Key == Key.Right)
                    {
                        // Remembers whether text was selected by hand after the first arrow key,
                        // which decides if a later Shift plus Right at caret 0 leaves the text
                        // box.
                        if (!firstLeftRightAfterCellFocus && textBox.SelectionLength > 0)
                            this.manuallySelectedText = true;
                        else
                            this.manuallySelectedText = false;

                        this.firstLeftRightAfterCellFocus = false;
                    }
                }
                else
                {
                    System.Windows.Controls.ComboBox comboBox = e.OriginalSource as System.Windows.Controls.ComboBox;
                    if (comboBox != null)  // ComboBox Editing
                        if (e.Key == Key.Up && comboBox.SelectedIndex == 0 || e.Key == Key.Down && comboBox.SelectedIndex == comboBox.Items.Count - 1 || e.Key == Key.Left || e.Key == Key.Right)
                        {
                            if (this.SelectionMode == DataGridSelectionMode.Single || !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))  //  Single Mode or Extended but not Selecting multiple Rows
                                this.deselectCurrent = true;
                            else if (this.SelectionMode == DataGridSelectionMode.Extended && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))  // Extended Mode and Selecting multiple Rows
                                this.keyboardExpandedSelection = true;

                            HardCommitEdit();
                        }
                }

                base.OnPreviewKeyDown(e); //If it didn't end the edit, resume to normal behaviour
            }
        }
        /// <summary>
        /// Multi Selection of Datarows
        /// </summary>
        protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Controls.DataGridRow row = null;

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                System.Windows.Controls.Border border = e.OriginalSource as System.Windows.Controls.Border;

                // Only clicks on the row border part named "DGR_Border" in FullRow mode are
                // handled as row clicks here; clicks inside cells take the cell path below.
                if (border != null && border.Name == "DGR_Border" && this.SelectionUnit == DataGridSelectionUnit.FullRow)
                    row = BKDataGrid.GetVisualParent<System.Windows.Controls.DataGridRow>(border);
            }

            if (row != null)
            {
                if (this.SelectionMode == System.Windows.Controls.DataGridSelectionMode.Extended && Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift && this.SelectedItems.Count > 0)
                {
                    bool halfSelect = false;

                    // The anchor is taken from the first selected item only when none was recorded
                    // yet, so repeated shift-clicks extend from the last recorded anchor.
                    if (this.firstSelectedItem == null)
                        this.firstSelectedItem = this.SelectedItems[0];

                    this.UnselectAll();

                    foreach (object item in this.Items)
                    {
                        if ((item == row.Item || item == this.firstSelectedItem) && !halfSelect)
                        {
                            this.SelectedItems.Add(item);
                            halfSelect = row.Item != this.firstSelectedItem;
                        }
                        else if ((item == row.Item || item == this.firstSelectedItem) && halfSelect)
                        {
                            this.SelectedItems.Add(item);
                            halfSelect = false;
                        }
                        else if (halfSelect)
                            this.SelectedItems.Add(item);
                    }

                    this.CurrentItem = row.Item;
                    // After a shift-click the clicked row becomes the new anchor, so the next
                    // shift-click measures its range from here.
                    this.firstSelectedItem = row.Item;
                }
                else if (this.SelectionMode == DataGridSelectionMode.Extended && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    if (row.IsSelected)
                        this.SelectedItems.Remove(row.Item);
                    else
                        this.SelectedItems.Add(row.Item);

                    this.CurrentItem = row.Item;
                    this.firstSelectedItem = row.Item;
                }
                else
                {
                    this.UnselectAll();

                    if (this.SelectionMode == DataGridSelectionMode.Extended)
                    {
                        this.SelectedItems.Add(row.Item);
                        this.CurrentItem = row.Item;
                        this.firstSelectedItem = row.Item;
                    }
                    else if (!(this.CurrentItem == row.Item && Keyboard.Modifiers == ModifierKeys.Control))
                    {
                        this.SelectedItem = row.Item;
                        this.CurrentItem = row.Item;
                        this.firstSelectedItem = row.Item;
                    }
                    else
                    {
                        this.CurrentItem = null;
                        this.firstSelectedItem = null;
                    }
                }

                // Row clicks change selection directly, so focus is moved to the grid to keep
                // keyboard navigation working afterwards.
                if (!this.IsFocused)
                    this.Focus();
            }
            else
            {
                System.Windows.Media.Visual visual = e.OriginalSource as System.Windows.Media.Visual;
                if (visual != null)
                {
                    System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(visual);
                    while (parent != null && !(parent is System.Windows.Controls.DataGridCell))
                        parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);

                    System.Windows.Controls.DataGridCell cell = parent as System.Windows.Controls.DataGridCell;
                    if (cell != null)
                        if (!cell.IsSelected)
                        {
                            // A click on an unselected cell without Shift or Ctrl, or any such
                            // click in Single mode, marks the current selection to be cleared when
                            // the running cell edit ends.
                            if (this.SelectionMode == DataGridSelectionMode.Single || Keyboard.Modifiers != ModifierKeys.Shift && !(Keyboard.Modifiers == ModifierKeys.Control))  // If there already is cell selected
                                this.deselectCurrent = true;

                            // Tells InitiateEdit that this focus change came from a mouse click,
                            // which is the only case in which checkbox and toggle cells flip their
                            // value.
                            this.clickedToFocus = true;
                        }
                }
            }

            base.OnPreviewMouseDown(e);
        }
        /// <summary>
        /// Handler for multi-row selection
        /// </summary>
        protected override void OnSelectionChanged(System.Windows.Controls.SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            // Changes made in the grid are pushed to SelectedItemsList with selectionChangedInGUI
            // set, so the property callback does not copy the list back into SelectedItems.
            if (this.SelectionUnit != DataGridSelectionUnit.Cell && !this.selectionChangedOutside)
            {
                if (this.SelectedItemsList != this.SelectedItems)
                {
                    this.selectionChangedInGUI = true;
                    this.SelectedItemsList = this.SelectedItems;
                }
            }

            // selectionChangedOutside is set only while SelectedItemsListChanged fills
            // SelectedItems, and is cleared here after each change so that later GUI changes are
            // reported again.
            this.selectionChangedOutside = false;

            if (this.CurrentItem != null)
                if (this.CurrentItem != this.firstSelectedItem)
                    this.firstSelectedItem = this.CurrentItem;
        }
        /// <summary>
        /// Selected cells changed
        /// </summary>
        protected override void OnSelectedCellsChanged(System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            base.OnSelectedCellsChanged(e);

            // CurrentRowIndex is -1 whenever the current cell has no generated container, for
            // example when it is virtualized or there is no current cell.
            System.Windows.Controls.DataGridCell currentCell = TryToFindGridCell(this.CurrentCell);
            if (currentCell != null)
                this.CurrentRowIndex = BKDataGridHelper.GetRowIndex(currentCell);
            else
                this.CurrentRowIndex = -1;

            // To keep displaying the CheckBox in Edit Mode when loosing the focus for an instant
            if (SelectedCells.Count == 1 && !this.isEditing && this.EditTrigger == BKDataGridCellEditTrigger.CellFocused)
                InitiateEdit();
        }

        #endregion

        #region Properties

        #region AlternatingRows

        /// <summary>
        /// Gets or sets a value indicating whether rows in the DataGrid should be TBKDataGridRow with AlternatingRows.
        /// This is a dependency property
        /// </summary>
        public bool AlternatingRows
        {
            get
            {
                return (bool)this.GetValue(AlternatingRowsProperty);
            }
            set
            {
                this.SetValue(AlternatingRowsProperty, value);
            }
        }

        #endregion

        #region CanUserEditDuringValidationErrors

        /// <summary>
        /// Gets or sets a value indicating whether a cell can be edited.
        /// This is a dependency property
        /// </summary>
        public bool CanUserEditDuringValidationErrors
        {
            get
            {
                return (bool)this.GetValue(CanUserEditDuringValidationErrorsProperty);
            }
            set
            {
                this.SetValue(CanUserEditDuringValidationErrorsProperty, value);
            }
        }

        #endregion

        #region CanUserEdit

        /// <summary>
        /// Gets or sets a value indicating whether a cell can be edited.
        /// This is a dependency property
        /// </summary>
        public bool CanUserEdit
        {
            get
            {
                return (bool)this.GetValue(CanUserEditProperty);
            }
            set
            {
                this.SetValue(CanUserEditProperty, value);
            }
        }

        #endregion

        #region ChangeRowBackgroundOnHover

        /// <summary>
        /// Gets or sets a value indicating whether a row background changes when hovered.
        /// This is a dependency property
        /// </summary>
        public bool ChangeRowBackgroundOnHover
        {
            get
            {
                return (bool)this.GetValue(ChangeRowBackgroundOnHoverProperty);
            }
            set
            {
                this.SetValue(ChangeRowBackgroundOnHoverProperty, value);
            }
        }

        #endregion

        #region ChangeRowBackgroundOnSelected

        /// <summary>
        /// Gets or sets a value indicating whether a row background changes when selected.
        /// This is a dependency property
        /// </summary>
        public bool ChangeRowBackgroundOnSelected
        {
            get
            {
                return (bool)this.GetValue(ChangeRowBackgroundOnSelectedProperty);
            }
            set
            {
                this.SetValue(ChangeRowBackgroundOnSelectedProperty, value);
            }
        }

        #endregion

        #region ColumnHeaderBackground

        public static System.Windows.Media.Brush GetColumnHeaderBackground(System.Windows.DependencyObject target)
        {
            return ((System.Windows.Media.Brush)(target.GetValue(BKDataGrid.ColumnHeaderBackgroundProperty)));
        }

        public static void SetColumnHeaderBackground(System.Windows.DependencyObject target, System.Windows.Media.Brush value)
        {
            target.SetValue(BKDataGrid.ColumnHeaderBackgroundProperty, value);
        }

        /// <summary>
        /// Gets or sets the column header brush.
        /// </summary>
        public System.Windows.Media.Brush ColumnHeaderBackground
        {
            get
            {
                return (System.Windows.Media.Brush)this.GetValue(BKDataGrid.ColumnHeaderBackgroundProperty);
            }
            set
            {
                this.SetValue(BKDataGrid.ColumnHeaderBackgroundProperty, value);
            }
        }

        #endregion

        #region ColumnHeaderBorderBrush

        public static System.Windows.Media.Brush GetColumnHeaderBorderBrush(System.Windows.DependencyObject target)
        {
            return ((System.Windows.Media.Brush)(target.GetValue(BKDataGrid.ColumnHeaderBorderBrushProperty)));
        }

        public static void SetColumnHeaderBorderBrush(System.Windows.DependencyObject target, System.Windows.Media.Brush value)
        {
            target.SetValue(BKDataGrid.ColumnHeaderBorderBrushProperty, value);
        }

        /// <summary>
        /// Gets or sets the column header paint/pen.
        /// </summary>
        public System.Windows.Media.Brush ColumnHeaderBorderBrush
        {
            get
            {
                return (System.Windows.Media.Brush)this.GetValue(BKDataGrid.ColumnHeaderBorderBrushProperty);
            }
            set
            {
                this.SetValue(BKDataGrid.ColumnHeaderBorderBrushProperty, value);
            }
        }

        #endregion

        #region CurrentColumn

        private static void OnCurrentColumnPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            BKDataGrid grid = d as BKDataGrid;
            if (grid != null)
                if (grid.IsLoaded)
                {
                    System.Windows.Controls.DataGridColumn newColumn = e.NewValue as System.Windows.Controls.DataGridColumn;

                    // Keeps CurrentColumnIndex equal to the DisplayIndex of CurrentColumn;
                    // clearing the column sets the index to -1. Nothing is synced before the grid
                    // is loaded.
                    if (newColumn != null && newColumn.DisplayIndex != grid.CurrentColumnIndex)
                    {
                        grid.CurrentColumnIndex = newColumn.DisplayIndex;
                        grid.SetCurrentColumnHeader();
                    }
                    else
                        if (e.NewValue == null && grid.CurrentColumnIndex > -1)
                    {
                        grid.CurrentColumnIndex = -1;
                    }
                }
        }

        #endregion

        #region CurrentColumnIndex

        private static void OnCurrentColumnIndexPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            int value = 0;
            BKDataGrid grid = d as BKDataGrid;
            if (grid != null)
                if (grid.IsLoaded)
                    if (e.NewValue is int)
                    {
                        value = (int)e.NewValue;
                        // With no columns nothing is synced, and the index stays as set until
                        // columns exist.
                        if (grid.Columns.Count > 0)
                        {
                            // Out-of-range indexes are clamped to the last column, and negative
                            // ones clear CurrentColumn. Example: with 4 columns, an index of 7
                            // selects display index 3. The stored property value itself is left as
                            // set.
                            if (value >= grid.Columns.Count)
                                value = grid.Columns.Count - 1;

                            if (value < 0)
                                grid.CurrentColumn = null;
                            else
                                if (grid.CurrentColumn == null)
                                    grid.CurrentColumn = grid.ColumnFromDisplayIndex(value);
                                else
                                    if (grid.CurrentColumn.DisplayIndex != value)
                                        grid.CurrentColumn = grid.ColumnFromDisplayIndex(value);

                            if (grid.IsLoaded)
                                grid.SetCurrentColumnHeader();
                        }
                    }
        }

        /// <summary>
        /// Sets the Current column background to Selected
        /// </summary>
        void SetCurrentColumnHeader()
        {
            // After a user reorders columns the index was just moved to the new DisplayIndex; this
            // one call is skipped and the flag cleared.
            if (this.rearrangedColumns)
            {
                this.rearrangedColumns = false;
                return; // Columns where just rearanged by the user so no need to manage the selection (prevents out of range exception also)
            }

            if (this.columnHeaderPanel == null) // Get relevant parts
                GetColumnHeaderParts();

            if (this.columnHeaderPanel != null)
            {
                int i = 0;
                while (i < this.columnHeaderPanel.Children.Count)
                {
                    System.Windows.Controls.Primitives.DataGridColumnHeader columnHeader = this.columnHeaderPanel.Children[i] as System.Windows.Controls.Primitives.DataGridColumnHeader;
                    if (columnHeader != null)
                        SetIsCurrentColumn(columnHeader, columnHeader.DisplayIndex == this.CurrentColumnIndex);
                    i++;
                }
            }
        }
        /// <summary>
        /// Gets or sets the index of the bound DataGridColumn.
        /// This is a dependency property
        /// </summary>
        public int CurrentColumnIndex
        {
            get
            {
                return (int)this.GetValue(CurrentColumnIndexProperty);
            }
            set
            {
                this.SetValue(CurrentColumnIndexProperty, value);
            }
        }

        #endregion

        #region CurrentRowIndex

        /// <summary>
        /// Gets the index of the bound DataGridRow.
        /// This is a dependency property
        /// </summary>
        public int CurrentRowIndex
        {
            get { return (int)this.GetValue(CurrentRowIndexProperty); }
            internal set { this.SetValue(CurrentRowIndexProperty, value); }
        }

        #endregion

        #region IsDocked

        /// <summary>
        /// Gets or sets a value indicating whether user is docked to the grid.
        /// This is a dependency property
        /// </summary>
        public bool IsDocked
        {
            get
            {
                return (bool)this.GetValue(IsDockedProperty);
            }
            set
            {
                this.SetValue(IsDockedProperty, value);
            }
        }

        #endregion

        #region SelectedItemsList

        private static void OnSelectedItemsListPropertyChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            BKDataGrid grid = d as BKDataGrid;
            if (grid != null)
                if (grid.IsLoaded && grid.SelectionMode == System.Windows.Controls.DataGridSelectionMode.Extended)
                {
                    grid.SelectedItemsListChanged();
                }
        }

        void SelectedItemsListChanged()
        {
            // An outside list is copied into the grid only in row selection modes, and only when
            // the change did not come from the grid itself; in either case the GUI flag is reset
            // afterwards. The grid's own SelectedItems (pushed back by OnSelectionChanged) is not
            // copied onto itself, which would clear it.
            if (this.SelectionUnit != DataGridSelectionUnit.Cell && this.SelectedItemsList != null && !this.selectionChangedInGUI && this.SelectedItemsList != this.SelectedItems)
            {
                this.selectionChangedOutside = true;

                this.UnselectAll();

                foreach (object o in this.SelectedItemsList)
                {
                    // Set again before each Add because every Add raises OnSelectionChanged, and
                    // that handler clears the flag.
                    this.selectionChangedOutside = true;
                    this.SelectedItems.Add(o);
                }
            }

            this.selectionChangedInGUI = false;
        }

        /// <summary>
        /// Gets or sets the IList associated with this DataGrid for Extended SelectionMode 
        /// This is a dependency property
        /// </summary>
        public System.Collections.IList SelectedItemsList
        {
            get
            {
                return this.GetValue(SelectedItemsListProperty) as System.Collections.IList;
            }
            set
            {
                this.SetValue(SelectedItemsListProperty, value);
            }
        }

        #endregion

        #region ShowGridLines

        /// <summary>
        /// Gets or sets a value indicating whether grid lines should be shown.
        /// This is a dependency property
        /// </summary>
        public bool ShowGridLines
        {
            get
            {
                return (bool)this.GetValue(ShowGridLinesProperty);
            }
            set
            {
                this.SetValue(ShowGridLinesProperty, value);
            }
        }

        #endregion

        #region ShowCellSelectionFrame

        /// <summary>
        /// Gets or sets a value indicating whether a selection frame will be shown around the current selected cell
        /// This is a dependency property
        /// </summary>
        public bool ShowCellSelectionFrame
        {
            get
            {
                return (bool)this.GetValue(ShowCellSelectionFrameProperty);
            }
            set
            {
                this.SetValue(ShowCellSelectionFrameProperty, value);
            }
        }

        #endregion

        #region ShowSelectedColumnIndicator

        /// <summary>
        /// Gets or sets a value indicating if the selected column on this grid can be highlighted when active
        /// This is a dependency property
        /// </summary>
        public bool ShowSelectedColumnIndicator
        {
            get
            {
                return (bool)this.GetValue(ShowSelectedColumnIndicatorProperty);
            }
            set
            {
                this.SetValue(ShowSelectedColumnIndicatorProperty, value);
            }
        }

        #endregion

        #region ShowSelectionWhileFocused

        /// <summary>
        /// Gets or sets a value indicating whether selected item color should be shown when item focused.
        /// This is a dependency property
        /// </summary>
        public bool ShowSelectionWhileFocused
        {
            get
            {
                return (bool)this.GetValue(ShowSelectionWhileFocusedProperty);
            }
            set
            {
                this.SetValue(ShowSelectionWhileFocusedProperty, value);
            }
        }

        #endregion

        #region ShowSelectionWhileNotFocused

        /// <summary>
        /// Gets or sets a value indicating whether selected item color should be shown when not focused.
        /// This is a dependency property
        /// </summary>
        public bool ShowSelectionWhileNotFocused
        {
            get
            {
                return (bool)this.GetValue(ShowSelectionWhileNotFocusedProperty);
            }
            set
            {
                this.SetValue(ShowSelectionWhileNotFocusedProperty, value);
            }
        }

        #endregion

        #region UpdateSourceTrigger

        /// <summary>
        /// This is a dependency property
        /// </summary>
        public BKDataGridUpdateSourceTrigger UpdateSourceTrigger
        {
            get
            {
                return (BKDataGridUpdateSourceTrigger)this.GetValue(UpdateSourceTriggerProperty);
            }
            set
            {
                this.SetValue(UpdateSourceTriggerProperty, value);
            }
        }

        #endregion

        #region WrapColumnHeaderText

        /// <summary>
        /// Gets or sets a value indicating whether the column header text should wrap.
        /// This is a dependency property
        /// </summary>
        public bool WrapColumnHeaderText
        {
            get
            {
                return (bool)this.GetValue(WrapColumnHeaderTextProperty);
            }
            set
            {
                this.SetValue(WrapColumnHeaderTextProperty, value);
            }
        }

        #endregion

        #region EditTrigger

        /// <summary>
        /// Provides access to the value of the attached property EditTrigger, which defines when cells switch to edit mode.
        /// </summary>
        public static BKDataGridCellEditTrigger GetEditTrigger(System.Windows.DependencyObject target)
        {
            return (BKDataGridCellEditTrigger)target.GetValue(BKDataGrid.EditTriggerProperty);
        }

        /// <summary>
        /// Change the EditTrigger attached property.
        /// </summary>
        public static void SetEditTrigger(System.Windows.DependencyObject target, BKDataGridCellEditTrigger value)
        {
            target.SetValue(BKDataGrid.EditTriggerProperty, value);
        }

        /// <summary>
        /// Gets or sets a value indicating when cells switch to edit mode.
        /// </summary>
        public BKDataGridCellEditTrigger EditTrigger
        {
            get
            {
                return (BKDataGridCellEditTrigger)this.GetValue(BKDataGrid.EditTriggerProperty);
            }
            set
            {
                this.SetValue(BKDataGrid.EditTriggerProperty, value);
            }
        }

        #endregion

        #region IsCurrentColumn

        /// <summary>
        /// Sets the IsCurrentColumn attached property.
        /// </summary>
        internal static void SetIsCurrentColumn(System.Windows.UIElement element, Boolean value)
        {
            element.SetValue(BKDataGrid.IsCurrentColumnProperty, value);
        }

        /// <summary>
        /// Gets the IsCurrentColumn attached property.
        /// </summary>
        internal static Boolean GetIsCurrentColumn(System.Windows.UIElement element)
        {
            return (Boolean)element.GetValue(BKDataGrid.IsCurrentColumnProperty);
        }

        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears the bindings
        /// </summary>
        void ClearBindingGroup()
        {
            this.ItemBindingGroup = null;
            foreach (object o in this.Items)
            {
                // DataRowView items are skipped, so their rows keep their binding groups.
                if (o is System.Data.DataRowView)
                    continue;
                // Items with no generated container, such as virtualized rows out of view, are
                // skipped.
                System.Windows.FrameworkElement element = o != null ? this.ItemContainerGenerator.ContainerFromItem(o) as System.Windows.FrameworkElement : null;
                if (element != null)
                {
                    element.BindingGroup = null;
                }
            }
        }
        /// <summary>
        /// Tries to commit the edit cell twice if necessary
        /// </summary>
        bool HardCommitEdit()
        {
            // Forcin in case of a second selected cell to do the job of the first one (key up or down)
            bool cellCommited = this.CommitEdit(DataGridEditingUnit.Cell, true);

            if (cellCommited)
                return this.CommitEdit(DataGridEditingUnit.Row, cellCommited);
            else
                return cellCommited;
        }
        /// <summary>
        /// Returns an instance of a BKDataGridTemplateColumn to replace a auto-generated one
        /// </summary>
        BKDataGridTemplateColumn InitializeColumn(System.Windows.Controls.DataGridColumn autoCol)
        {
            BKDataGridTemplateColumn col = new BKDataGridTemplateColumn
            {
                CanUserResize = autoCol.CanUserResize,
                CanUserReorder = autoCol.CanUserReorder,
                CanUserSort = autoCol.CanUserSort,
                Header = autoCol.Header,
                IsReadOnly = autoCol.IsReadOnly,
                SortMemberPath = autoCol.SortMemberPath,
                Width = autoCol.Width
            };

            return col;
        }
        /// <summary>
        /// Retrieves  the DataGridCellPanel
        /// </summary>
        System.Windows.Controls.DataGridCellsPanel GetCellsPanel(System.Windows.FrameworkElement parent)
        {
            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childCount; i++)
            {
                System.Windows.FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as System.Windows.FrameworkElement;
                System.Windows.Controls.DataGridCellsPanel panel = child as System.Windows.Controls.DataGridCellsPanel;
                if (child != null && panel != null)
                {
                    return panel;
                }
                // The search is depth first and returns the first DataGridCellsPanel found; it
                // does not look below a panel once one is found.
                if (child != null && !(child is System.Windows.Controls.DataGridCellsPanel))
                {
                    System.Windows.Controls.DataGridCellsPanel childsPanel = GetCellsPanel(child);

                    if (childsPanel != null)
                        return childsPanel;
                }
            }
            return null;
        }
        /// <summary>
        /// Searches the visual tree downward to find the first child of the given type.
        /// </summary>
        static T GetVisualChild<T>(System.Windows.Media.Visual parent) where T : System.Windows.Media.Visual
        {
            T child = default(T);
            int numVisuals = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < numVisuals; i++)
            {
                System.Windows.Media.Visual v = (System.Windows.Media.Visual)System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                child = v as T;

                if (child == null)
                {
                    child = BKDataGrid.GetVisualChild<T>(v); // Keep checking further down the tree
                }

                if (child != null)
                {
                    break;
                }
            }
            return child;
        }
        /// <summary>
        /// Searches the visual tree upward to find the first child of the given type.
        /// </summary>
        static T GetVisualParent<T>(System.Windows.Media.Visual child) where T : System.Windows.Media.Visual
        {
            System.Windows.DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
        /// <summary>
        /// Attempt to translate a DataGridCellInfo object to a DataGridCell.
        /// </summary>
        /// <param name="cellInfo">a potentially bad cell info</param>
        System.Windows.Controls.DataGridCell TryToFindGridCell(System.Windows.Controls.DataGridCellInfo cellInfo)
        {
            System.Windows.Controls.DataGridCell returnValue = null;

            // Grid may have rearranged cells so let's get them by coordinates.
            // this may look cumbersome but it's the way the query works....
            System.Windows.Controls.DataGridRow dataGridRow = (System.Windows.Controls.DataGridRow)this.ItemContainerGenerator.ContainerFromItem(cellInfo.Item);
            if (dataGridRow != null)
            {
                // The cell is looked up by position in Columns, which is the order in which the
                // cells presenter generates its cells, and not by DisplayIndex. Null is returned
                // when the row or the cell is not generated.
                int tryToFindColumnIndex = this.Columns.IndexOf(cellInfo.Column);
                if (tryToFindColumnIndex > -1)
                {
                    System.Windows.Controls.Primitives.DataGridCellsPresenter presenter = GetVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(dataGridRow);
                    if (presenter != null)
                        returnValue = presenter.ItemContainerGenerator.ContainerFromIndex(tryToFindColumnIndex) as System.Windows.Controls.DataGridCell;
                }
            }
            return returnValue;
        }

        #endregion
    }
}
