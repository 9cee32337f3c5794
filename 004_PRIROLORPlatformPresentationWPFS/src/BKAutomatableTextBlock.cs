/*
 * Text block whose automation peer always reports it as a control element, so UI automation
 * clients that walk the control view include it wherever the block sits.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Automation.Provider;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKAutomatableTextBlock : BKTextBlock
    {
        #region Overridden methods
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new BKAutomatableTextBlockAutomationPeer(this);
        }
        #endregion Overridden methods
        class BKAutomatableTextBlockAutomationPeer : TextBlockAutomationPeer
        {
            #region Constructors
            public BKAutomatableTextBlockAutomationPeer(System.Windows.Controls.TextBlock owner) : base(owner) { }
            #endregion Constructors

            #region Overridden methods
            /// <summary>
            /// Returning true unconditionally puts the block in the control view, not only the raw
            /// and content views.
            /// </summary>
            protected override bool IsControlElementCore()
            {
                return true;
            }
            #endregion Overridden methods
        }
    }
}
