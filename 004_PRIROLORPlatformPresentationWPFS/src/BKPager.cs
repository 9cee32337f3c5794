/*
 * A pager built on the combo box: the selected item is the current page, and two template buttons
 * step the selection back and forward, wrapping around at either end. OnApplyTemplate finds the
 * buttons and subscribes to their Click events through WeakEventManager, and the click handlers
 * change SelectedIndex. A nested automation peer reports the control as a combo box and adds the
 * two buttons to its automation children, reading the same button fields that OnApplyTemplate
 * fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKPager : BKComboBox
    {
        #region fields, constants, and variables

        /// <summary>
        /// Both stay null until OnApplyTemplate runs, and stay null if the template lacks the part
        /// or it is not a BKToolBarButton; the click handlers and the automation peer read them.
        /// </summary>
        private BKToolBarButton part_ButtonPrevious;
        private BKToolBarButton part_ButtonNext;

        /// <summary>
        /// Defaults to true and has no change callback.
        /// </summary>
        public static readonly DependencyProperty FlowsIntoPageProperty
            = DependencyProperty.Register("FlowsIntoPage", typeof(bool), typeof(BKPager), new PropertyMetadata(true));

        /// <summary>
        /// Shares the ThemeBackground property declared on BKWindowBase and inherits its value down
        /// the element tree, so a pager takes the value set on an ancestor unless it is set
        /// locally.
        /// </summary>
        public static readonly DependencyProperty ThemeBackgroundProperty
            = BKWindowBase.ThemeBackgroundProperty.AddOwner(typeof(BKPager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        #endregion

        public BKPager() { }

        static BKPager()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKPager), new FrameworkPropertyMetadata(typeof(BKPager)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            part_ButtonPrevious = this.GetTemplateChild("PART_ButtonPrevious") as BKToolBarButton;
            part_ButtonNext = this.GetTemplateChild("PART_ButtonNext") as BKToolBarButton;
            if (part_ButtonPrevious != null)
            {
                // With the weak subscription, the button's Click event holds no strong reference
                // to this pager through the handler.
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(
                        source: part_ButtonPrevious,
                        eventName: "Click",
                        handler: Part_ButtonPrevious_Click);
            }
            if (part_ButtonNext != null)
            {
                WeakEventManager<Button, RoutedEventArgs>.AddHandler(
                        source: part_ButtonNext,
                        eventName: "Click",
                        handler: Part_ButtonNext_Click);
            }
        }

        /// <summary>
        /// Example with three items: index 2 goes to 1, index 0 wraps to 2, and no selection (-1)
        /// also goes to the last item because -1 is not above zero.
        /// </summary>
        private void Part_ButtonPrevious_Click(object sender, RoutedEventArgs e)
        {
            // With zero or one item there is nowhere to move, so the click does nothing.
            if (this.Items.Count > 1)
            {
                if (this.SelectedIndex > 0)
                    this.SelectedIndex -= 1;
                else
                    this.SelectedIndex = this.Items.Count - 1; // last item
            }
        }

        /// <summary>
        /// Example with three items: index 0 goes to 1, index 2 wraps to 0, and no selection (-1)
        /// becomes 0 because -1 + 1 is below the count.
        /// </summary>
        private void Part_ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            if (this.Items.Count > 1)
            {
                if (this.SelectedIndex + 1 < this.Items.Count)
                    this.SelectedIndex += 1;
                else
                    this.SelectedIndex = 0;  // first item
            }
        }

        public bool FlowsIntoPage
        {
            get { return (bool)GetValue(FlowsIntoPageProperty); }
            set { SetValue(FlowsIntoPageProperty, value); }
        }

        public Brush ThemeBackground
        {
            get { return (Brush)GetValue(ThemeBackgroundProperty); }
            set { SetValue(ThemeBackgroundProperty, value); }
        }

        /// <summary>
        /// Replaces the default combo box peer so that automation clients also see the previous and
        /// next buttons.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new BKPagerAutomationPeer(this);
        }

        private class BKPagerAutomationPeer : ComboBoxAutomationPeer
        {
            public BKPagerAutomationPeer(BKPager owner)
                : base(owner)
            { }

            protected override AutomationControlType GetAutomationControlTypeCore()
            {
                return AutomationControlType.ComboBox;
            }

            protected override bool IsControlElementCore()
            {
                return true;
            }

            protected override string GetClassNameCore()
            {
                return "BKPager";
            }

            /// <summary>
            /// Starts from the base children, or an empty list when the base returns null, then
            /// appends peers for whichever buttons the template supplied, the previous button
            /// first.
            /// </summary>
            protected override List<AutomationPeer> GetChildrenCore()
            {
                List<AutomationPeer> automationPeers = base.GetChildrenCore() ?? new List<AutomationPeer>();
                BKPager BKPager = Owner as BKPager;
                if (BKPager != null)
                {
                    BKToolBarButton p_PartPrevious = BKPager.part_ButtonPrevious;
                    if (p_PartPrevious != null)
                    {
                        AddPeerForChild(automationPeers, p_PartPrevious);
                    }
                    BKToolBarButton p_PartNext = BKPager.part_ButtonNext;
                    if (p_PartNext != null)
                    {
                        AddPeerForChild(automationPeers, p_PartNext);
                    }
                }
                return automationPeers;
            }

            private void AddPeerForChild(List<AutomationPeer> automationPeers, BKToolBarButton child)
            {
                // CreatePeerForElement can return null when the element supplies no peer, so only
                // non-null peers are added.
                var peer = UIElementAutomationPeer.CreatePeerForElement(child);
                if (peer != null)
                {
                    automationPeers.Add(peer);
                }
            }
        }
    }
}
