using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public static class BKDataGridAutoGenerateColumnTemplates
    {
        /// <summary>
        /// Private attached property holding the rule collection. In this class it is set only by
        /// GetColumnsInternal, and its change callback manages the event subscription.
        /// </summary>
        private static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.RegisterAttached("ColumnsInternal", typeof(BKDataGridAutoGenerateColumnCollection), typeof(BKDataGridAutoGenerateColumnCollection),
            new FrameworkPropertyMetadata(null, OnColumnsChanged));

        /// <summary>
        /// Runs once per generated column. Example: with rules {Column="Price"} and
        /// {DataType=typeof(decimal)}, a decimal property "Price" is handled by the first rule,
        /// while a decimal property "Cost" falls through to the second.
        /// </summary>
        public static void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (!(sender is DataGrid dataGrid)) return;

            BKDataGridAutoGenerateColumnCollection columns = GetColumns(dataGrid);

            // The DataTable is needed only to read column captions. It stays null for other item
            // sources, and UseCaptionAsHeader then has no effect.
            DataTable dataTable = null;

            if (dataGrid.ItemsSource is DataTable table)
            {
                dataTable = table;
            }
            else if (dataGrid.ItemsSource is DataView view)
            {
                if (view.Table != null)
                    dataTable = view.Table;
            }
            else if (dataGrid.ItemsSource is BindingListCollectionView bindingListCollectionView)
            {
                // A BindingListCollectionView exposes its DataView through SourceCollection, so
                // the table is found one level deeper.
                if (bindingListCollectionView.SourceCollection is DataView bindingListView && bindingListView.Table != null)
                    dataTable = bindingListView.Table;

            }

            // Regsiter by column
            foreach (BKDataGridAutoGenerateColumn bkColumn in columns)
            {
                // Name pass: the first rule whose Column equals the property name wins, and the
                // method returns, so the type pass is skipped for this column.
                if (e.PropertyName == bkColumn.Column)
                {
                    // AutoGenerate set to false makes the rule hide the column by cancelling its
                    // generation.
                    if (!bkColumn.AutoGenerate)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // New template column
                    BKDataGridTemplateColumn templateColumn = InitializeColumn(e.Column, bkColumn);

                    // If true, use column caption as column header
                    if (bkColumn.UseCaptionAsHeader && dataTable != null)
                    {
                        templateColumn.Header = dataTable.Columns[e.PropertyName].Caption;
                    }

                    // A rule's own Binding takes precedence; otherwise the binding the grid
                    // generated is reused, so the cell still points at the same property.
                    if (bkColumn.Binding != null)
                        templateColumn.Binding = bkColumn.Binding;
                    else
                    {
                        // Set column binding      
                        SetGeneratedBinding(templateColumn, e.Column);
                    }

                    // Replace autogenerate column with new templatecolumn
                    e.Column = templateColumn;

                    return;
                }
            }
            // regsiter by type
            foreach (BKDataGridAutoGenerateColumn bkColumn in columns)
            {
                // Type pass: only rules with a DataType take part, compared by exact type
                // equality, so a rule for int does not match an int? property.
                if (bkColumn.DataType != null)
                {
                    // Unlike the name pass, this pass ignores a rule's Binding and always takes
                    // the binding from the generated column.
                    if (e.PropertyType == bkColumn.DataType)
                    {
                        if (!bkColumn.AutoGenerate)
                        {
                            e.Cancel = true;
                            return;
                        }
                        // New template column
                        BKDataGridTemplateColumn templateColumn = InitializeColumn(e.Column, bkColumn);

                        // If true, use column caption as column header
                        if (bkColumn.UseCaptionAsHeader && dataTable != null)
                        {
                            templateColumn.Header = dataTable.Columns[e.PropertyName].Caption;
                        }

                        // Set column binding
                        SetGeneratedBinding(templateColumn, e.Column);

                        // Replace autogenerate column with new templatecolumn
                        e.Column = templateColumn;

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes the handler on the new collection's owner grid and removes it from the old
        /// one's. Owner is null once the grid has been collected, and nothing is hooked or unhooked
        /// then.
        /// </summary>
        private static void OnColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // When BKDataGridAutoGenerateColumn is set, register DataGrid.AutoGeneratingColumn event
            if (e.NewValue != null)
            {
                BKDataGridAutoGenerateColumnCollection BKDataGridAutoGenerateColumns = e.NewValue as BKDataGridAutoGenerateColumnCollection;

                if (BKDataGridAutoGenerateColumns.Owner is DataGrid dataGrid)
                    dataGrid.AutoGeneratingColumn += OnAutoGeneratingColumn;
            }

            if (e.OldValue != null)
            {
                BKDataGridAutoGenerateColumnCollection BKDataGridAutoGenerateColumns = e.OldValue as BKDataGridAutoGenerateColumnCollection;

                if (BKDataGridAutoGenerateColumns.Owner is DataGrid dataGrid)
                    dataGrid.AutoGeneratingColumn -= OnAutoGeneratingColumn;
            }
        }

        private static BKDataGridAutoGenerateColumnCollection GetColumnsInternal(DependencyObject d)
        {
            BKDataGridAutoGenerateColumnCollection value = (BKDataGridAutoGenerateColumnCollection)d.GetValue(ColumnsProperty);
            // First access creates the collection with this object as its owner. SetValue then
            // triggers OnColumnsChanged, so merely reading the collection, for example from XAML,
            // activates the behaviour.
            if (value == null)
            {
                value = new BKDataGridAutoGenerateColumnCollection(d);
                d.SetValue(ColumnsProperty, value);
            }
            return value;
        }

        public static BKDataGridAutoGenerateColumnCollection GetColumns(DependencyObject d)
        {
            return GetColumnsInternal(d);
        }

        /// <summary>
        /// For a combo box column, SelectedItemBinding is preferred over SelectedValueBinding, and
        /// if neither is set the template column is left without a binding. Any other column is
        /// cast to DataGridBoundColumn and its Binding is copied.
        /// </summary>
        private static void SetGeneratedBinding(BKDataGridTemplateColumn templateColumn, DataGridColumn autoCol)
        {
            if (autoCol is DataGridComboBoxColumn combboColumn)
            {
                if (combboColumn.SelectedItemBinding != null)
                    templateColumn.Binding = combboColumn.SelectedItemBinding;
                else if (combboColumn.SelectedValueBinding != null)
                    templateColumn.Binding = combboColumn.SelectedValueBinding;
            }
            else
                templateColumn.Binding = ((DataGridBoundColumn)autoCol).Binding;
        }

        /// <summary>
        /// Copies the rule's settings but takes Header and SortMemberPath from the generated
        /// column, so the default header and sorting stay tied to the property.
        /// </summary>
        private static BKDataGridTemplateColumn InitializeColumn(DataGridColumn autoCol, BKDataGridAutoGenerateColumn userCol)
        {
            BKDataGridTemplateColumn templateColumn = new BKDataGridTemplateColumn
            {
                BindingMode = userCol.BindingMode,
                CanUserReorder = userCol.CanUserReorder,
                CanUserResize = userCol.CanUserResize,
                CanUserSort = userCol.CanUserSort,
                CellTemplate = userCol.CellTemplate,
                CellEditingTemplate = userCol.CellEditingTemplate,
                Converter = userCol.Converter,
                ConverterCulture = userCol.ConverterCulture,
                ConverterParameter = userCol.ConverterParameter,
                SetBindingOnCellContentPresenter = userCol.SetBindingOnCellContentPresenter,
                Header = autoCol.Header,
                SortMemberPath = autoCol.SortMemberPath,
                UpdateSourceTrigger = userCol.UpdateSourceTrigger,
                ValidatesOnDataErrors = userCol.ValidatesOnDataErrors,
                ValidatesOnExceptions = userCol.ValidatesOnExceptions,
                ValidatesOnNotifyDataErrors = userCol.ValidatesOnNotifyDataErrors,
                ValidationRules = new Collection<System.Windows.Controls.ValidationRule>(),
                Width = userCol.Width
            };

            // The rule's validation rules are copied into the fresh collection created above, so
            // adding rules to the column later leaves the rule entry's own collection unchanged.
            if (userCol.ValidationRules != null && userCol.ValidationRules.Count > 0)
            {
                foreach (var validationRule in userCol.ValidationRules)
                    templateColumn.ValidationRules.Add(validationRule);
            }
            return templateColumn;
        }
    }
}
