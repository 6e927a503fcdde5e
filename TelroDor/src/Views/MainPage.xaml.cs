/*
 * Code-behind for a tabbed page that creates a MainViewModel, makes it the binding context, and
 * keeps the view model's navigation tied to whichever tab is current. Leaving the page calls
 * SleepApp, and a change in the tab collection reads the laser-connection property.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelroDor.Views
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        TelroDor.ViewModels.MainViewModel viewModel;

        public MainPage()
        {
            InitializeComponent();

            this.BindingContext = viewModel = new TelroDor.ViewModels.MainViewModel();
            // At construction the first current tab's navigation is handed over, before any
            // tab-change event has fired.
            viewModel.SetNavigation(this.CurrentPage.Navigation);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel.SleepApp();
        }

        void TabblePagesChange_Click(object sender, System.EventArgs e)
        {
            var mPages = sender as TabbedPage;
            if (mPages.CurrentPage != null)
            {
                if (viewModel != null)
                {
                    viewModel.SetNavigation(mPages.CurrentPage.Navigation);
                }
            }
        }

        void TabbedPage_PagesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (viewModel != null)
            {
                // The result is discarded, so only the property getter runs.
                _ = viewModel.DeviceInfoVM.IsLaserConnected;
            }
        }
    }
}
