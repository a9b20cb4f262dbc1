/*
 * Fills the profile page from values kept in Application properties. The serialized login reply
 * under "user" supplies the groups for the bound view model, and separate keys supply the name and
 * email shown in the labels.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;

namespace Mind
{
    public partial class PerfilPage : ContentPage
    {
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();

        public PerfilPage()
        {
            InitializeComponent();

            // The "user" property must hold the login reply as a JSON string; the Usuario comes
            // from its data member.
            Usuario usuario = JsonConvert.DeserializeObject<JsonLogin>((String)Application.Current.Properties["user"]).data;

            BindingContext = new SocialViewModel(usuario.grupos);

            // The second surname and its leading space are added only when that property is not
            // null, so no trailing space is left when it is null.
            nombre.Text = (String)Application.Current.Properties["user_nombre"] + " " + 
                (String)Application.Current.Properties["user_apellido1"] + (Application.Current.Properties["user_apellido2"] == null ? "" : " " + (String)Application.Current.Properties["user_apellido2"]);
            correo.Text = (String)Application.Current.Properties["user_email"];
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        private void OnProfileHeaderStackTapped(object sender, EventArgs e)
        {
        }
    }
}
