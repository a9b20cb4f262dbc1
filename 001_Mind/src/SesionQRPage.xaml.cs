/*
 * Records attendance by scanning QR codes. It loads the session program for the event in _idEvento
 * into a view model that reports the chosen session. A scanned code's text is taken as a user id,
 * and attendance is posted for that user. A selected entry with Id -1 records attendance for the
 * event itself instead of a session. A successful post fills the participant fields, and a failed
 * one clears them; both show a toast.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Toasts;

using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace Mind
{
    public partial class SesionQRPage : ContentPage
    {
        /// <summary>
        /// The event id is fixed when the field is initialized and is not reassigned here; it
        /// drives both the program load and event-level attendance.
        /// </summary>
        private int _idEvento = 92;
        List<Sesion> _programa;
        SesionesViewModel _sesionView;
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();

        public SesionQRPage()
        {
            InitializeComponent();

            cargaPrograma(_idEvento);
        }
        
        public async void cargaPrograma(int idEvento)
        {
            // The loading label shows only while the request runs, and the form becomes visible
            // only after a 200 reply.
            lblCargando.IsVisible = true;
            var notificator = DependencyService.Get<IToastNotificator>();
            var notification = new Notification { Title = "Title", Description = "Description" };

            JsonPrograma json = await App.TodoManager.GetProgramaTasksAsync(idEvento);

            lblCargando.IsVisible = false;
            if (json != null && json.status == 200)
            {
                formulario.IsVisible = true;
                List<Sesion> programa = json.data;
                _programa = programa == null ? new List<Sesion>() : programa;

                _sesionView = new SesionesViewModel(_programa);
                BindingContext = _sesionView;
            }
            else if (json != null && json.status != 0)
            {
                await notificator.Notify(ToastNotificationType.Warning, json != null ? json.title : "Error", json != null ? json.message : "Ocurrio un error", TimeSpan.FromSeconds(2), null, true);
            }
            else
            {
                await notificator.Notify(ToastNotificationType.Warning, "Error", "Error de Red", TimeSpan.FromSeconds(1), null, true);
            }
        }

        /// <summary>
        /// A null sesion posts event-level attendance using _idEvento; asistencia is sent only with
        /// session posts.
        /// </summary>
        async System.Threading.Tasks.Task guardaAsistenciaAsync(int? sesion, int usuario, int asistencia)
        {
            JsonParticipante json;

            if (sesion == null)
            {
                json = await App.TodoManager.PostRegistraAsistenciaEventoAsync(this._idEvento, usuario);
            }
            else
            {
                json = await App.TodoManager.PostRegistraAsistenciaAsync(Convert.ToInt32(sesion), usuario, asistencia);
            }
            

            if (json != null && json.status == 200)
            {
                txtNombre.Text = json.data.nombre;
                txtApellido1.Text = json.data.apellido1;
                txtApellido2.Text = json.data.apellido2;
                txtCorreo.Text = json.data.email;

                await DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Success, json.title, json.message, TimeSpan.FromSeconds(1), null, true);
            }
            else if (json != null && json.status != 200)
            {
                // Clearing the fields keeps the previous participant's data from staying on screen
                // after a failed registration.
                txtNombre.Text = null;
                txtApellido1.Text = null; 
                txtApellido2.Text = null;
                txtCorreo.Text = null;

                // Status 0 is the service's empty reply when the post failed: a network error.
                await DependencyService.Get<IToastNotificator>().Notify(ToastNotificationType.Warning, json.status != 0 ? json.title : "Error", json.status != 0 ? json.message : "Error de Red", TimeSpan.FromSeconds(1), null, true);
            }
        }

        private async void btnScan_Clicked(object sender, EventArgs e)
        {
            // _sesionView is assigned only after a successful program load, and a session must be
            // chosen before the scanner opens.
            if (_sesionView.GetSelected() == null)
            {
                await DisplayAlert("Sesión", "Selecciona una Sesión", "OK");
                return;
            }
                

            var scanPage = new ZXingScannerPage();
            scanPage.OnScanResult += (result) =>{
                // Scanning stops at the first result so that the same code is not handled again
                // while the scanner page closes.
                scanPage.IsScanning = false;

                // Navigation and alerts run on the main thread because the scan callback is not
                // tied to the UI thread.
                Device.BeginInvokeOnMainThread(async () =>{
                    await Navigation.PopAsync();

                    try
                    {
                        // The selection is checked again after the scanner page has closed.
                        if (_sesionView.GetSelected() == null)
                        {
                            await DisplayAlert("Sesión", "Selecciona una Sesión", "OK");
                            return;
                        }
                        if (_sesionView.GetSelected() != null && result.Text != null)
                        {
                            // The text must parse as an integer; non-numeric text throws and
                            // reaches the catch below, which shows a generic alert. Values below
                            // -1 are ignored without any message.
                            if (Convert.ToInt32(result.Text) >= -1)
                            {
                                PickerID _sesion = _sesionView.GetSelected();
                                // Id -1 becomes null for an event-level post; for example, scanned
                                // "57" with session Id 4 posts session 4, user 57, asistencia 1.
                                await guardaAsistenciaAsync(_sesion.Id == -1 ? null : _sesion.Id, Convert.ToInt32(result.Text), 1);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Error", "Ocurrio un error", "OK");
                    }

                });
            };

            // The scanner page is pushed only after its result handler has been attached.
            await Navigation.PushAsync(scanPage);
        }
    }
}
