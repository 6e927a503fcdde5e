/*
 * Shows the devices found by a shared BleComManager, which is also the binding context. While the
 * page is visible, the hosting MainPage's tab bar colors are cleared, and they are restored from
 * App values when the page leaves. Tapping a device stops scanning and connects, and
 * pull-to-refresh restarts the scan.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using TelroDor.ViewModels;

namespace TelroDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceListPage : ContentPage
    {
        BleComManager vm;
        public DeviceListPage(BleComManager bleman)
        {
            InitializeComponent();
            BindingContext = vm = bleman;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The cast chain expects this page inside a NavigationPage whose root page's
            // grandparent is the MainPage.
            var p = ((this.Parent as NavigationPage).RootPage.Parent.Parent as MainPage);
            p.SelectedTabColor = p.BarBackgroundColor = Color.Transparent;
            p.UnselectedTabColor = Color.Transparent;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var p = (this.Parent as NavigationPage).RootPage.Parent.Parent as MainPage;
            p.UnselectedTabColor = App.BarUnSelectedColor;
            p.SelectedTabColor = App.BarSelectedColor;
            p.BarBackgroundColor = App.BarColor;
        }
        async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;

            if (e.Item is DeviceItem)
            {
                vm.StopScanCommand();
                // The page pops back only when ConnectADevice reports success; otherwise the list
                // stays open.
                if (await vm.ConnectADevice((e.Item as DeviceItem).Device))
                    _ = await Navigation.PopAsync();
            }
        }

        void ListView_Refreshing(object sender, EventArgs e)
        {
            // The refresh spinner is dismissed as soon as TryStartScanning returns.
            vm.TryStartScanning(false);
            (sender as ListView).EndRefresh();
        }
    }
}
