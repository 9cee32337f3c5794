/*
 * A ToolBar that marks each item as first or last within its run between separators, and opens a
 * favorites popup on right-click. After every change to Items, the attached IsFirstInGroup and
 * IsLastInGroup values are recomputed for all items. The popup is the template part
 * PART_FavoritesMenu, which is looked up in OnApplyTemplate and looked up again on right-click if
 * it is still missing. A right-click with CanUserFavorize set hands the popup the current Items
 * and sets IsFavoritesMenuOpen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
	/// <summary>
	/// A BKToolBar Should take care of building up the Favorite-context menu functionality that is common to all toolbars.
	/// </summary>
	public class BKToolBar : ToolBar
	{
		public static readonly DependencyProperty CanUserFavorizeProperty = DependencyProperty.Register("CanUserFavorize", typeof(bool), typeof(BKToolBar), new PropertyMetadata(false));
		internal static readonly DependencyProperty IsFavoritesMenuOpenProperty = DependencyProperty.Register("IsFavoritesMenuOpen", typeof(bool), typeof(BKToolBar), new PropertyMetadata(false));
		/// <summary>
		/// Shared with BKPanelBase through AddOwner. Here it defaults to Distinguished, inherits
		/// down the element tree and binds two-way by default.
		/// </summary>
		public static readonly DependencyProperty HeaderAppearanceProperty = BKPanelBase.HeaderAppearanceProperty.AddOwner(typeof(BKToolBar), new FrameworkPropertyMetadata(BKPanelHeaderAppearance.Distinguished, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		/// <summary>
		/// Marked as inheriting, so a value set on an item also flows to that item's descendants
		/// unless they set their own. IsLastInGroup has no such flag.
		/// </summary>
		internal static readonly DependencyProperty IsFirstInGroupProperty = DependencyProperty.RegisterAttached("IsFirstInGroup", typeof(bool), typeof(BKToolBar), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty IsInvertedProperty = DependencyProperty.RegisterAttached("IsInverted", typeof(bool), typeof(BKToolBar), new FrameworkPropertyMetadata(false));
		internal static readonly DependencyProperty IsLastInGroupProperty = DependencyProperty.RegisterAttached("IsLastInGroup", typeof(bool), typeof(BKToolBar), new FrameworkPropertyMetadata(false));
		private BKToolBarFavoritesPopup favoritesMenu = null;

		public BKToolBar()
		{
		}

		static BKToolBar()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBar), new FrameworkPropertyMetadata(typeof(BKToolBar)));
		}

		public override void OnApplyTemplate()
		{
			// Runs before base.OnApplyTemplate. If the template has no such part, or the part has
			// another type, the field stays null and the right-click handler tries again.
			favoritesMenu = this.Template.FindName("PART_FavoritesMenu", this) as BKToolBarFavoritesPopup;
			base.OnApplyTemplate();
		}

		protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);

			// Example with items A, Separator, B, C: A is both first and last, the separator is
			// neither, B is first only and C is last only. A separator never gets true for either
			// flag, and doubled or edge separators simply leave no group between them. Every item
			// is recomputed on each change.
			for (int i = 0; i < this.Items.Count; i++)
			{
				//first for separators
				if ((i == 0 && !IsSeparator(this.Items[0])) || (i > 0 && !IsSeparator(this.Items[i]) && IsSeparator(this.Items[i - 1])))
					SetItemAsFirst(this.Items[i], true);
				else
					SetItemAsFirst(this.Items[i], false);
				
				//last for separators
				if ((i == this.Items.Count - 1 && !IsSeparator(this.Items[i])) || (i < this.Items.Count - 1 && !IsSeparator(this.Items[i]) && IsSeparator(this.Items[i + 1])))
					SetItemAsLast(this.Items[i], true);
				else
					SetItemAsLast(this.Items[i], false);
			}
		}

		protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseRightButtonUp(e);
			if (CanUserFavorize)
			{
				if (favoritesMenu == null)
					favoritesMenu = this.Template.FindName("PART_FavoritesMenu", this) as BKToolBarFavoritesPopup;
				if (favoritesMenu != null)
				{
                    // WPF runs the popup's change callback only when the value differs. Assigning
                    // the same ItemCollection again therefore does not rebuild its list, which
                    // reflects Items as they were when this collection was first assigned.
                    favoritesMenu.ToolBarItems = this.Items;
                    // Only ever set to true here; nothing in this class sets it back to false.
                    this.IsFavoritesMenuOpen = true;
				}
			}
		}

		private void SetItemAsFirst(object item, bool newValue)
		{
			// Items that are not DependencyObjects, such as plain data objects, are skipped and
			// carry no group flags.
			DependencyObject dObj = item as DependencyObject;
			if (dObj != null)
				SetIsFirstInGroup(dObj, newValue);
		}

		private void SetItemAsLast(object item, bool newValue)
		{
			DependencyObject dObj = item as DependencyObject;
			if (dObj != null)
				SetIsLastInGroup(dObj, newValue);
		}

		private bool IsSeparator(object item)
		{
			return item is Separator;
		}

		public bool CanUserFavorize
		{
			get { return (bool)GetValue(CanUserFavorizeProperty); }
			set { SetValue(CanUserFavorizeProperty, value); }
		}

		internal bool IsFavoritesMenuOpen
		{
			get { return (bool)GetValue(IsFavoritesMenuOpenProperty); }
			set { SetValue(IsFavoritesMenuOpenProperty, value); }
		}

		public BKPanelHeaderAppearance HeaderAppearance
		{
			get { return (BKPanelHeaderAppearance)GetValue(HeaderAppearanceProperty); }
			set { SetValue(HeaderAppearanceProperty, value); }
		}
        
		internal static bool GetIsFirstInGroup(DependencyObject target)
		{
			return (bool)target.GetValue(IsFirstInGroupProperty);
		}

		internal static void SetIsFirstInGroup(DependencyObject target, bool value)
		{
			target.SetValue(IsFirstInGroupProperty, value);
		}

		public static bool GetIsInverted(DependencyObject target)
		{
			return (bool)target.GetValue(IsInvertedProperty);
		}

		public static void SetIsInverted(DependencyObject target, bool value)
		{
			target.SetValue(IsInvertedProperty, value);
		}
        
		public bool IsInverted
		{
			get { return (bool)GetValue(IsInvertedProperty); }
			set { SetValue(IsInvertedProperty, value); }
		}

		internal static bool GetIsLastInGroup(DependencyObject target)
		{
			return (bool)target.GetValue(IsLastInGroupProperty);
		}

		internal static void SetIsLastInGroup(DependencyObject target, bool value)
		{
			target.SetValue(IsLastInGroupProperty, value);
		}
	}
}
