/*
 * Wires the add-static-IP dialog to the events of its view model. An invalid-URI request shows a
 * localized error box, and the view model's closing event closes the window.
 */
using System;
using System.Windows;
using MvvmCross;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class AddStaticIpView
    {
        public AddStaticIpView(Window owner)
        {
            // Need to create it now, so that we can bind the events
            DataContext = Mvx.IoCProvider.IoCConstruct<AddStaticIpViewModel>();

            InitializeComponent();

            // Each handler is removed before it is added, so it is never registered twice on the
            // same view model.
            Owner = owner;
            ((AddStaticIpViewModel) DataContext).OnClosing -= AddStaticIpView_OnClosing;
            ((AddStaticIpViewModel) DataContext).OnClosing += AddStaticIpView_OnClosing;

            ((AddStaticIpViewModel) DataContext).InvalidUriInteraction.Requested -= InvalidUriInteraction_Requested;
            ((AddStaticIpViewModel) DataContext).InvalidUriInteraction.Requested += InvalidUriInteraction_Requested;

            Icon = ImageHelper.InvertImage(BKIcons.AddSLM);
        }

        private void InvalidUriInteraction_Requested(object sender, EventArgs e)
        {
            // BeginInvoke queues the message box on this window's dispatcher, so it opens after
            // the raising code returns instead of blocking it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The message and the caption are looked up through the view model's indexer,
                // using the keys "InvalidUri" and "Error".
                EnvMessageBox.Show(this, ((AddStaticIpViewModel) DataContext)["InvalidUri"],
                    ((AddStaticIpViewModel) DataContext)["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Error);
            }));
        }

        private void AddStaticIpView_OnClosing(object sender, EventArgs e)
        {
            Close();
        } 
    }
}
