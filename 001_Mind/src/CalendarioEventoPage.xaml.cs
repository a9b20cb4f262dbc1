using Plugin.Toasts;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfSchedule.XForms;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Mind
{
    public partial class CalendarioEventoPage : ContentPage
    {
        private Evento _evento;
        private Usuario _usuario;
        public CalendarioEventoPage(Evento evento)
        {
			InitializeComponent();
            _evento = evento;
            // Indexing Properties throws if "user" was never stored, so the page expects a
            // completed login.
            var jsonUsuario = Application.Current.Properties["user"];
            var resultUsuario = JsonConvert.DeserializeObject<JsonLogin>(jsonUsuario as string);
            _usuario = resultUsuario.data;
            titulo.Text = _evento.titulo;
            lugar.Text = _evento.lugar;
            fecha.Text = String.Format("{0:dd/MM/yyyy}",_evento.fecha);
            hora_inicio_fin.Text = _evento.hora_inicio+" - "+_evento.hora_fin;

            // Only the first invitation counts: a null answer shows both buttons, true shows only
            // btnNoAsistir and false shows only btnAsistir; an empty list leaves the buttons as
            // the XAML set them.
            if(_evento.invitaciones == null){
                btnAsistir.IsVisible = false;
                btnNoAsistir.IsVisible = false;
            }else{
                if(_evento.invitaciones.Count > 0){
                    if(_evento.invitaciones[0].asistencia == null){
                        btnAsistir.IsVisible = true;
                        btnNoAsistir.IsVisible = true;
                    }else{
                        btnAsistir.IsVisible = !_evento.invitaciones[0].asistencia.Value;
                        btnNoAsistir.IsVisible = _evento.invitaciones[0].asistencia.Value;
                    }
                }
            }

            // A null file list becomes an empty one, so the view model always receives a list.
            var archivos = _evento.archivos == null ? new List<ArchivoEvento>() : _evento.archivos;

            BindingContext = new ArchivoEventoViewModel(archivos);
        }
        public void OnAsistireButtonClicked(Object sender, EventArgs args)
        {
            guardaInvitacion(_evento.id, _usuario.id, true);
        }
        public void OnNoAsistireButtonClicked(Object sender, EventArgs args)
        {
            guardaInvitacion(_evento.id, _usuario.id, false);
        }

        public async void guardaInvitacion(int idEvento,int idUsuario, bool asistir)
        {
            var notificator = DependencyService.Get<IToastNotificator>();
            var options = new Notification()
            {
                Title = "Title",
                Description = "Description",
            }; 
            // Both buttons stay disabled while the request runs, so a second answer cannot be sent
            // before the first returns.
            btnAsistir.IsEnabled = false;
            btnNoAsistir.IsEnabled = false; 
            JsonInvitacion responseEvento = await App.TodoManager.SaveEventosUsuarioInvitacionTasksAsync(idEvento,idUsuario, asistir);
            // Status 200 counts as success and opens EventosPage; any other nonzero status shows
            // the server's title and message; a null response or status 0 is reported as a network
            // error.
            if (responseEvento != null && responseEvento.status == 200){
                await notificator.Notify(ToastNotificationType.Success, responseEvento.title, responseEvento.message, TimeSpan.FromSeconds(.7));
                await Navigation.PushAsync(new EventosPage());
            }else if(responseEvento != null && responseEvento.status != 0){
                await notificator.Notify(ToastNotificationType.Error, responseEvento != null ? responseEvento.title : "Error", responseEvento != null ? responseEvento.message : "Ocurrio un error", TimeSpan.FromSeconds(2));
            }else{
                await notificator.Notify(ToastNotificationType.Error, "Error", "Error de Red", TimeSpan.FromSeconds(1));
            }
            btnAsistir.IsEnabled = true;
            btnNoAsistir.IsEnabled = true;
        }
        private void OnItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            var archivo = (ArchivoEvento)((ListView)sender).SelectedItem;
            // Formatting RestUrl with an empty string gives the base address; for file 5 and user
            // 3 the path ends in "/api/archivos/download/5/3".
            Uri archivo_uri = new Uri(String.Format(Constants.RestUrl, string.Empty) + "/api/archivos/download/"+archivo.id+"/"+_usuario.id);
            try {
                // If the address cannot be opened, the exception is caught and the page stays as
                // it is.
                Device.OpenUri(archivo_uri);
            } catch (Exception) {
            }
        }
	}
}
