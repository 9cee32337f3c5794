/*
 * A ScrollViewer for the grid template that keeps a reference to its column header presenter and
 * carries the BKDataGrid header brush properties. Both properties are added with the Inherits
 * option, so a value set higher in the tree reaches this viewer and the elements inside it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{

    public class BKDataGridScrollViewer : ScrollViewer
    {

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Stays null if the template has no part with this name.
            ColumnHeadersPresenter = GetTemplateChild("PART_ColumnHeadersPresenter") as DataGridColumnHeadersPresenter;
        }

        public DataGridColumnHeadersPresenter ColumnHeadersPresenter { get; set; }

        #region ColumnHeader 

        /// <summary>
        /// The default brush is looked up once, when the type's static fields initialize. It stays
        /// null if no application exists or the resource is missing.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderBackgroundProperty =
                BKDataGrid.ColumnHeaderBackgroundProperty.AddOwner(typeof(BKDataGridScrollViewer),
                new FrameworkPropertyMetadata(Application.Current != null ? (Brush)Application.Current.TryFindResource("TableBackgroundHeader") : null, FrameworkPropertyMetadataOptions.Inherits));
        public Brush ColumnHeaderBackground
        {
            get { return (Brush)GetValue(ColumnHeaderBackgroundProperty); }
            set { SetValue(ColumnHeaderBackgroundProperty, value); }
        }
        /// <summary>
        /// The default comes from the application resource named PanelBorder and is resolved once,
        /// at type initialization.
        /// </summary>
        public static readonly DependencyProperty ColumnHeaderBorderBrushProperty =
              BKDataGrid.ColumnHeaderBorderBrushProperty.AddOwner(typeof(BKDataGridScrollViewer),
              new FrameworkPropertyMetadata((Brush)Application.Current.TryFindResource("PanelBorder"), FrameworkPropertyMetadataOptions.Inherits));
        public Brush ColumnHeaderBorderBrush
        {
            get { return (Brush)GetValue(ColumnHeaderBorderBrushProperty); }
            set { SetValue(ColumnHeaderBorderBrushProperty, value); }
        }
        #endregion

    }
}
