using PRIROLOR.Platform.Presentation.WPFStyles.Views;
using System;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Handles showing the Documentation and Video Portals
    /// </summary>
    public static class BKHelpWindow
    {
        /// <summary>
        /// Holds the single help window opened through Show. HelpWindow_Closed resets it to null,
        /// so the next Show call builds a new window.
        /// </summary>
        internal static HelpWindow helpWindow;

        /// <summary>
        /// Open the Help Contents page
        /// </summary>
        public static void Show()
        {
            if (DocumentationHome != null)
            {
                Show(DocumentationHome);
            }
            else
            {
                Show(new Uri("about:blank"));
            }
        }

        /// <summary>
        /// Open the Help Contents page at a given address
        /// </summary>
        /// <param name="address"></param>
        public static void Show(Uri address)
        {
            // An open window is reused instead of opening a second one. DocumentationHome is
            // copied only when the window is created, so later changes to it do not reach a window
            // that is already open.
            if (helpWindow == null)
            {
                helpWindow = new HelpWindow();
                helpWindow.Closed += HelpWindow_Closed;

                // if document home is set, assign it
                helpWindow.DocumentationHome = DocumentationHome;
            }

            // The window must be shown before it can be raised and navigated. Topmost is set and
            // then cleared so the window comes to the front without staying pinned above other
            // windows.
            helpWindow.Show();

            // shove window to front
            helpWindow.Topmost = true;

            // then navigate to it
            helpWindow.NavigateTo(address);

            // then reset topmost
            helpWindow.Topmost = false;
        }

        private static void HelpWindow_Closed(object sender, EventArgs e)
        {
            // Unhooking the handler and dropping the reference lets the closed window be
            // collected.
            var closedWindow = (HelpWindow)sender;
            closedWindow.Closed -= HelpWindow_Closed;
            if (ReferenceEquals(helpWindow, closedWindow))
            {
                helpWindow = null;
            }
        }

        public static void ShowVideo()
        {
            // This always builds a new window and stores it in the shared field, whether or not
            // one is already open.
            helpWindow = new HelpWindow();
            helpWindow.Closed += HelpWindow_Closed;
            helpWindow.Show();
        }

        public static void NavigateTo(Uri address)
        {

        }


        /// <summary>
        /// Gets or sets the path for either a local docset html
        /// file or the url to an online resource to hosts site for documentation.
        /// </summary>
        public static Uri DocumentationHome { get; set; } = new Uri("about:blank");

        /// <summary>
        /// Gets or sets the url to the online resource to host video
        /// </summary>
        public static Uri VideoHome { get; set; } = new Uri("about:blank");

        /// <summary>
        /// Gets or sets a value indicating whether or not to query for accesss to Video On Demand
        /// and if available, expose content in the application.
        /// </summary>
        public static bool ShowVideos { get; set; } = false;
    }
}
