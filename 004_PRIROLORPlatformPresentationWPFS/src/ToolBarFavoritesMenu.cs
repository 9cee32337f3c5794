/*
 * A Menu that mirrors a toolbar's items as a list of favorites, with one entry per non-separator
 * item. Assigning ToolBarItems runs a change callback that builds a new ObservableCollection of
 * BKToolBarFavoritesPopupItem data objects and makes it the ItemsSource. Each entry gets a name
 * and icon copied once, and its IsFavorite and IsVisibleInContext are bound to the toolbar item
 * itself. The menu wraps each entry in a generated BKToolBarFavoritesMenuItem container.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarFavoritesPopup : Menu
    {
        public static readonly DependencyProperty ToolBarItemsProperty = DependencyProperty.Register("ToolBarItems", typeof(ItemCollection), typeof(BKToolBarFavoritesPopup), new PropertyMetadata(null, OnToolBarItemsPropertyChanged));

        static BKToolBarFavoritesPopup()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarFavoritesPopup), new FrameworkPropertyMetadata(typeof(BKToolBarFavoritesPopup)));
        }

        public BKToolBarFavoritesPopup()
        {
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new BKToolBarFavoritesMenuItem();
        }

        /// <summary>
        /// Entries are BKToolBarFavoritesPopupItem objects, which never match this check, so each
        /// one gets a new container from GetContainerForItemOverride.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is BKToolBarFavoritesMenuItem);
        }

        private static void OnToolBarItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKToolBarFavoritesPopup menu = d as BKToolBarFavoritesPopup;
            if (menu != null)
            {
                ItemCollection itemCollection = e.NewValue as ItemCollection;
                // A null value, or a value that is not an ItemCollection, leaves the previous
                // ItemsSource in place.
                if (itemCollection != null)
                {
                    ObservableCollection<BKToolBarFavoritesPopupItem> _favorites = new ObservableCollection<BKToolBarFavoritesPopupItem>();
                    // The loop casts each item to FrameworkElement, so every toolbar item must be
                    // one; a plain data item would make the cast throw.
                    foreach (FrameworkElement element in itemCollection)
                    {
                        BKToolBarFavoritesPopupItem favorite = new BKToolBarFavoritesPopupItem();

                        // The name prefers the BKToolTip header, then the ToolTip's string form,
                        // and stays null when neither yields text. The name is copied once, so
                        // later tooltip changes do not reach the entry.
                        if (!string.IsNullOrEmpty(BKToolTip.GetHeader(element)))
                            favorite.ButtonName = BKToolTip.GetHeader(element);
                        else if (element.ToolTip != null && !string.IsNullOrEmpty(element.ToolTip.ToString()))
                            favorite.ButtonName = element.ToolTip.ToString();

                            // Both bindings use the toolbar element as their Source; the type
                            // checks below choose their Path.
                            Binding favoriteBinding = new Binding() { Source = element };
                            Binding visibilityBinding = new Binding() { Source = element };

                        // The order of the type checks matters only where these classes derive
                        // from each other. For example, BKToolBarChangingIconToggleButton derives
                        // from BKToolBarToggleButton, so the toggle branch handles it.
                        BKToolBarButton button = element as BKToolBarButton;
                        if (button != null)
                        {
                            favorite.Icon = button.Icon;
                            favoriteBinding.Path = new PropertyPath("IsFavorite");
                            visibilityBinding.Path = new PropertyPath("IsVisibleInContext");
                        }
                        else
                        {
                            BKToolBarToggleButton toggle = element as BKToolBarToggleButton;
                            if (toggle != null)
                            {
                                favorite.Icon = toggle.Icon;
                                favoriteBinding.Path = new PropertyPath("IsFavorite");
                                visibilityBinding.Path = new PropertyPath("IsVisibleInContext");
                            }
                            else
                            {
                                BKToolBarRadioButton radio = element as BKToolBarRadioButton;
                                if (radio != null)
                                {
                                    favorite.Icon = radio.Icon;
                                    favoriteBinding.Path = new PropertyPath("IsFavorite");
                                    visibilityBinding.Path = new PropertyPath("IsVisibleInContext");
                                }
                                else
                                {
                                    BKToolBarSplitButton split = element as BKToolBarSplitButton;
                                    if (split != null)
                                    {
                                        // Split buttons get no icon here, but their entry still
                                        // binds to their IsFavorite and IsVisibleInContext.
                                        favorite.Icon = null;
                                        favoriteBinding.Path = new PropertyPath("IsFavorite");
                                        visibilityBinding.Path = new PropertyPath("IsVisibleInContext");
                                    }
                                }
                            }
                        }

                        // Separators are dropped after a popup item has been made for them, so
                        // they never appear in the menu and get no bindings.
                        if (!(element is Separator))
                        {
                            // IsFavoriteProperty binds two-way by default. Changing the entry in
                            // the menu writes back to the toolbar element's IsFavorite, and a
                            // change on the element shows in the menu.
                            BindingOperations.SetBinding(favorite, BKToolBarFavoritesPopupItem.IsFavoriteProperty, favoriteBinding);
                            BindingOperations.SetBinding(favorite, BKToolBarFavoritesPopupItem.IsVisibleInContextProperty, visibilityBinding);
                            _favorites.Add(favorite);
                        }
                    }
                    // The whole list is replaced on each rebuild, so the menu shows the items
                    // present when ToolBarItems was set. Items added to the toolbar later are not
                    // added here.
                    menu.ItemsSource = _favorites;
                }
            }
        }

        public ItemCollection ToolBarItems
        {
            get { return (ItemCollection)GetValue(ToolBarItemsProperty); }
            set { SetValue(ToolBarItemsProperty, value); }
        }
    }

    /// <summary>
    /// A plain DependencyObject rather than a visual element, so it serves only as a data item for
    /// the menu's generated containers and as a binding target.
    /// </summary>
    internal class BKToolBarFavoritesPopupItem : DependencyObject
    {
        public static readonly DependencyProperty ButtonNameProperty = DependencyProperty.Register("ButtonName", typeof(string), typeof(BKToolBarFavoritesPopupItem), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKToolBarFavoritesPopupItem), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// Both flags default to true and bind two-way by default, so an entry whose binding yields
        /// no value reads as true.
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite", typeof(bool), typeof(BKToolBarFavoritesPopupItem), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty IsVisibleInContextProperty = DependencyProperty.Register("IsVisibleInContext", typeof(bool), typeof(BKToolBarFavoritesPopupItem), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string ButtonName
        {
            get { return (string)GetValue(ButtonNameProperty); }
            set { SetValue(ButtonNameProperty, value); }
        }
        
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        
        public bool IsFavorite
        {
            get { return (bool)GetValue(IsFavoriteProperty); }
            set { SetValue(IsFavoriteProperty, value); }
        }
        
        public bool IsVisibleInContext
        {
            get { return (bool)GetValue(IsVisibleInContextProperty); }
            set { SetValue(IsVisibleInContextProperty, value); }
        }
    }
}
