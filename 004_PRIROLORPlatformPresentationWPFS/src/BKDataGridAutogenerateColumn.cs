/*
 * Holds the settings that BKDataGridAutoGenerateColumnTemplates reads when it replaces generated
 * DataGrid columns, plus the collection of such rules attached to a grid. The settings are plain
 * CLR properties, so XAML can give them literal values but cannot data-bind them.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDataGridAutoGenerateColumn : DependencyObject
    {
        /// <summary>
        /// Defaults to true, so a matching rule replaces the column unless this is set to false, in
        /// which case the column is hidden.
        /// </summary>
        public bool AutoGenerate { get; set; } = true;

        public DataGridLength Width { get; set; } = DataGridLength.SizeToHeader;

        public BindingBase Binding { get; set; }

        public BindingMode BindingMode { get; set; }

        public bool CanUserReorder { get; set; }

        public bool CanUserResize { get; set; }

        public bool CanUserSort { get; set; }

        public bool SetBindingOnCellContentPresenter { get; set; }

        public DataTemplate CellTemplate { get; set; }

        public DataTemplate CellEditingTemplate { get; set; }

        /// <summary>
        /// Compared with the generated property name by exact, case-sensitive string equality.
        /// </summary>
        public string Column { get; set; }

        public IValueConverter Converter { get; set; }

        public CultureInfo ConverterCulture { get; set; }

        public object ConverterParameter { get; set; }

        public Type DataType { get; set; }

        public UpdateSourceTrigger UpdateSourceTrigger { get; set; }

        /// <summary>
        /// If true, use column caption as column header
        /// </summary>
        public bool UseCaptionAsHeader { get; set; }

        public bool UsePrebuildTemplate { get; set; }

        public bool ValidatesOnDataErrors { get; set; }

        public bool ValidatesOnExceptions { get; set; }

        public bool ValidatesOnNotifyDataErrors { get; set; }

        public Collection<System.Windows.Controls.ValidationRule> ValidationRules { get; set; }    
    }

    public class BKDataGridAutoGenerateColumnCollection : ObservableCollection<BKDataGridAutoGenerateColumn>
    {
        /// <summary>
        /// A weak reference, so the attached collection does not keep its grid alive; Owner returns
        /// null once the grid has been collected.
        /// </summary>
        private WeakReference _ownerRef;

        internal BKDataGridAutoGenerateColumnCollection(DependencyObject owner)
        {
            _ownerRef = new WeakReference(owner);
        }

        public DependencyObject Owner
        {
            get { return _ownerRef.Target as DependencyObject; }
        }
    }
}
