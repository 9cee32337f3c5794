/*
 * Container for one task tab, carrying the tasks it groups, an icon and the IsInverted flag shared
 * with BKTaskTabListBox. BKTaskTabListBox creates these for items that are not already containers,
 * and it also recognises instances supplied directly as items. Because IsInverted is added to the
 * list box's inherited property rather than registered anew, a value set on the list box or any
 * ancestor flows down to each item. Values set on the item itself override what it inherits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTaskTabListBoxItem : BKListBoxItem
    {
        // **************************
        public static readonly DependencyProperty ContainedTasksProperty =
            DependencyProperty.Register("ContainedTasks", typeof(IEnumerable), typeof(BKTaskTabListBoxItem));
        /// <summary>
        /// Registered without metadata, so Icon defaults to null and ContainedTasks does too.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKTaskTabListBoxItem));

        /// <summary>
        /// AddOwner keeps one property identity with BKTaskTabListBox.IsInvertedProperty, so
        /// inheritance and two-way binding behave the same on both, with false as the item's
        /// default.
        /// </summary>
        public static readonly new DependencyProperty IsInvertedProperty =
            BKTaskTabListBox.IsInvertedProperty.AddOwner(typeof(BKTaskTabListBoxItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        // **************************

        #region Constructors
        //*****************************
        static BKTaskTabListBoxItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTaskTabListBoxItem), new FrameworkPropertyMetadata(typeof(BKTaskTabListBoxItem)));
        }
        public BKTaskTabListBoxItem()
        {
        }
        //*****************************
        #endregion Constructors
        #region Public methods
        //*****************************
        public IEnumerable ContainedTasks
        {
            get { return (IEnumerable)GetValue(ContainedTasksProperty); }
            set { SetValue(ContainedTasksProperty, value); }
        }
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
        /// <summary>
        /// Reads and writes the shared inherited property, not any separate base-class one.
        /// </summary>
        public new Boolean IsInverted
        {
            get { return (Boolean)GetValue(IsInvertedProperty); }
            set { SetValue(IsInvertedProperty, value); }
        }
        //*****************************
        #endregion Public methods
    }
}
