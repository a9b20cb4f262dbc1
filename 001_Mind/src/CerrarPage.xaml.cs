/*
 * Logs the user out as soon as the page appears. It clears the login flag and the stored user id,
 * then puts a LoginPage in its own place on the navigation stack.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Mind
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CerrarPage : ContentPage
    {
        public CerrarPage()
        {
            InitializeComponent();
        }

        protected  override async void OnAppearing()
        {
              await Close();
        }

          private async Task Close()
        {
            App.IsUserLoggedIn = false;
            if (Application.Current.Properties.ContainsKey("user_login"))
            {
                // The null check comes before the bool cast, because unboxing null would throw.
                if (Application.Current.Properties["user_login"] != null && (bool)Application.Current.Properties["user_login"])
                {
                    Application.Current.Properties["user_id"] = null;
                    Application.Current.Properties["user_login"] = false;
                }
            }

            // Inserting the login page first and then popping leaves LoginPage where this page
            // was.
            Navigation.InsertPageBefore(new LoginPage(), this);
            await Navigation.PopAsync();
        }
    }
}
