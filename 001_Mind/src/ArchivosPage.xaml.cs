using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Plugin.Toasts;
using Xamarin.Forms;

namespace Mind
{
    public partial class ArchivosPage : TabbedPage
    {
        private List<Archivo> _archivos;
        private Usuario _usuario;

        public ArchivosPage()
        {
            InitializeComponent();
            // Assumes the "user" property is already set with a login JSON string; a missing key
            // throws here.
            var json = JsonConvert.DeserializeObject<JsonLogin>
                     ((string)App.Current.Properties["user"]);

            _usuario = json.data;
            // The method is async void and is not awaited, so the page is built before the list
            // arrives.
            cargaArchivos(_usuario.id);
        }


        public async void cargaArchivos(int idUsuario)
        {
            var notificator = DependencyService.Get<IToastNotificator>();
            var notification = new Notification();
            notification.Title = "Title";
            notification.Description = "Description";

            var _lista = await App.TodoManager.GetArchivosUsuarioTasksAsync(idUsuario);

            if (_lista != null && _lista.status == 200)
            {
                _archivos = _lista.data;
                // A 200 response with no data still binds an empty list rather than null.
                _archivos ??= new List<Archivo>();

                BindingContext = new ControlArchivoViewModel(_archivos);

                await notificator.Notify(ToastNotificationType.Success,
                       _lista.title, _lista.message, TimeSpan.FromSeconds(0.7));

            }
            else if(_lista != null && _lista.status != 0)
            {
                // Any other non-zero status shows the server's own title and message for two
                // seconds.
                await notificator.Notify(ToastNotificationType.Error,
                _lista != null ? _lista.title: "Error", _lista != null ? _lista.message: "Ocurrio un error", TimeSpan.FromSeconds(2));
}
            else
            {
                // A null response, or a status of 0, is reported as a network error.
                await notificator.Notify(ToastNotificationType.Error,
                                    "Error", "Error de Red", TimeSpan.FromSeconds(1));
            }
        }

        void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            var _archivo = (Archivo)((ListView)sender).SelectedItem;
            // The URL is the REST base plus the file id and user id, for example
            // ".../api/archivos/download/5/12" for file 5 and user 12.
            var url = new Uri(string.Format(Constants.RestUrl, string.Empty) + "/api/archivos/download/" + _archivo.id + "/" + _usuario.id);
            
            try
            {
                Device.OpenUri(url);
            }
            catch (Exception)
            {
                
            }
}
    }
}
