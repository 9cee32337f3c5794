using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;


namespace PRIROLOR.Platform.Presentation.WPFStyles.Views
{
	public partial class HelpWindow : BKWindow
	{

#region Dependency properties

		/// <summary>
		/// Defaults to about:blank, so Home has a target even when the caller never sets one.
		/// </summary>
		internal static readonly DependencyProperty DocumentationHomeProperty
			= DependencyProperty.Register("DocumentationHome", typeof(Uri), typeof(HelpWindow),
			   new PropertyMetadata(
				new Uri("about:blank")
			));

		internal Uri DocumentationHome
		{
			get { return (Uri)GetValue(DocumentationHomeProperty); }
			set { SetValue(DocumentationHomeProperty, value); }
		}

#endregion

		/// <summary>
		/// History of visited documents; currentDocument indexes the one shown, and -1 means
		/// nothing has been recorded yet.
		/// </summary>
		List<Uri> navigationStack = new List<Uri>();
		int currentDocument = -1;

		/// <summary>
		/// Set just before a Back/Forward navigation and cleared in the Navigated handler, so that
		/// navigation moves the index instead of adding an entry.
		/// </summary>
		bool navigatingByHistory = false; // Needed to prevent recording of navigation when history navigation occurs.

		/// <summary>
		/// WPF help UI window constructor
		/// </summary>
		public HelpWindow()
		{
			InitializeComponent();
		}

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
			this.HelpBrowser.Dispose();
        }

		/// <summary>
		/// Navigates to a help document. This html window is a full featured browser window with back and forward buttons, hyperlinks, rendering, etc.
		/// </summary>
		/// <param name="address">Address (Uri) of the document to display</param>
		internal void NavigateTo(Uri address)
		{
			// A failed navigation shows the exception message as a page instead of propagating out
			// of the click handler.
			try
			{
				this.HelpBrowser.Navigate(address);
			}
			catch (Exception ex)
			{
				this.HelpBrowser.NavigateToString("<html><body>" + ex.Message + "</body></html>");
			}
		}

		private void NavigateToCurrentDocument()
		{


			// Back and Forward change the index before this check, so an out-of-range index lands
			// here and shows a placeholder page.
			if (currentDocument >= 0 && currentDocument <= navigationStack.Count - 1)
			{
				navigatingByHistory = true;
				NavigateTo(navigationStack[currentDocument]);
			}
			else
				this.HelpBrowser.NavigateToString("<html><body>Message</body></html>");
		}

		private void ButtonHome_Click(object sender, RoutedEventArgs e)
		{
			if (this.DocumentationHome != null)
				NavigateTo(this.DocumentationHome);
			else
				NavigateTo(new Uri("about:blank"));

		}

		private void ButtonBack_Click(object sender, RoutedEventArgs e)
		{
			currentDocument--;
			NavigateToCurrentDocument();
		}

		private void ButtonForward_Click(object sender, RoutedEventArgs e)
		{
			currentDocument++;
			NavigateToCurrentDocument();
		}

		/// <summary>
		/// This event handler provides Back/Forward buttons functionality by maintaining navigation history in the navigationStack list.
		/// </summary>
		private void HelpBrowser_Navigated(object sender, NavigationEventArgs e)
		{
			// Ignore anchor hyperlinks  ("#cshid") as no navigation really occurs.
			if (HelpBrowser.Source.OriginalString.Contains("#cshid"))
			{
				return;
			}

			// A normal navigation after going back drops the forward entries and appends the new
			// page, as a browser does.
			if (!navigatingByHistory)
			{
				// If current position in the list isn't at the end of it, delete all the nodes following the current position
				if (currentDocument >= 0 && currentDocument < navigationStack.Count - 1)
				{
					for (int i = navigationStack.Count - 1; i > currentDocument; i--)
					{
						navigationStack.RemoveAt(i);
					}
				}

				navigationStack.Add(HelpBrowser.Source);
				currentDocument++;
			}
			else
			{
				navigatingByHistory = false;
			}

			// Back needs at least one earlier entry; Forward needs one after the current index.
			ButtonBack.IsEnabled = currentDocument > 0;
			ButtonForward.IsEnabled = currentDocument < navigationStack.Count - 1;
		}
	}
}
