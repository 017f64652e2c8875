/*
 * Code-behind for a compiled XAML page whose one handler opens a new ConnectPage on the app's main
 * navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RennoTia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiscoverPage : ContentPage
    {
        public DiscoverPage()
        {
            InitializeComponent();
        }

        void ConnectToDevice(object sender, EventArgs e)
        {
            // The returned task is not awaited, so the handler returns before the push finishes.
            Application.Current.MainPage.Navigation.PushAsync(new ConnectPage());
        }
    }
}
