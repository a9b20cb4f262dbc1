using System;
using Plugin.Toasts;
using Syncfusion.SfSchedule.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Mind
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A stored true under user_login goes straight to the main page without showing the
            // form. A missing key or a null value leaves the form in place.
            if (Application.Current.Properties.ContainsKey("user_login"))
            {
                if (Application.Current.Properties["user_login"] != null)
                {
                    if ((Boolean)Application.Current.Properties["user_login"])
                    {
                        loginCorrecto();
                    }
                }
            }

        }

        /// <summary>
        /// Only the page directly beneath the top of the stack is tested. With three pages, index 1
        /// is checked, and a stack of one page returns false.
        /// </summary>
        public static bool IsPageInNavigationStack<TPage>(INavigation navigation) where TPage : Page
        {
            if (navigation.NavigationStack.Count > 1 && navigation.NavigationStack[navigation.NavigationStack.Count - 2] is TPage)
            {
                return true;
            }
            return false;
        }

        public async void loginCorrecto()
        {
            App.IsUserLoggedIn = true;
            // Inserting MainPage beneath this page and then popping leaves MainPage in place of
            // the login page, so back navigation cannot return to it.
            Navigation.InsertPageBefore(new MainPage(), this);
            await Navigation.PopAsync();
        }

        public async void OnLoginButtonClicked(object sender, EventArgs args)
        {
            // The button stays disabled while the request is awaited, which blocks overlapping
            // login calls. Both the empty-field path and the post-request path re-enable it.
            btnLogin.IsEnabled = false; 

            var notificator = DependencyService.Get<IToastNotificator>();

            Notification notification = new Notification();
            notification.Title = "Title";
            notification.Description = "Description";
            if (txtUsuario.Text == null || txtContrasena.Text == null)
            {
                btnLogin.IsEnabled = true;
                await notificator.Notify(ToastNotificationType.Error, "Credenciales", "Favor de completar las credenciales", TimeSpan.FromSeconds(2));
                return;
            }

            JsonLogin jsonLogin = await App.TodoManager.LoginAsync(txtUsuario.Text, txtContrasena.Text);
            btnLogin.IsEnabled = true;



            if (jsonLogin != null && jsonLogin.status == 200)
            {
                Usuario usuario = jsonLogin.data;
                Application.Current.Properties["user_id"] = usuario.id;
                Application.Current.Properties["user_nombre"] = usuario.nombre;
                Application.Current.Properties["user_apellido1"] = usuario.apellido1;
                Application.Current.Properties["user_apellido2"] = usuario.apellido2;
                Application.Current.Properties["user_email"] = usuario.email;
                Application.Current.Properties["user_token"] = usuario.token;
                Application.Current.Properties["user_qr"] = usuario.qr;
                Application.Current.Properties["user_login"] =  true;

                // The whole response is also kept as serialized JSON, alongside the separate
                // fields.
                Application.Current.Properties["user"] = Newtonsoft.Json.JsonConvert.SerializeObject(jsonLogin);

                // The properties are saved before navigating so that a later OnAppearing finds
                // user_login set.
                await Application.Current.SavePropertiesAsync();

                await notificator.Notify(ToastNotificationType.Success, jsonLogin.title, jsonLogin.message, TimeSpan.FromSeconds(0.7));
                loginCorrecto();
            }
            else if (jsonLogin != null && jsonLogin.status != 0)
            {
                // A nonzero status other than 200 shows the server's own title and message. A null
                // response or a status of 0 falls through to the network error below.
                await notificator.Notify(ToastNotificationType.Error,
                    jsonLogin != null ? jsonLogin.title : "Error",
                    jsonLogin != null ? jsonLogin.message : "Ocurrio un error",
                    TimeSpan.FromSeconds(2));
            }
            else
            {
                await notificator.Notify(ToastNotificationType.Error, "Error", "Error de Red", TimeSpan.FromSeconds(1));
            }
        }


    }
}
