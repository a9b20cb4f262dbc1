/*
 * Shows the signed-in user's events on a schedule and opens a detail page when one is tapped. The
 * constructor reads the stored user id and, if one is there, starts the asynchronous load. The
 * load fetches the events, keeps them in _eventos, binds a view model built from them, and turns
 * each event into a colored appointment whose Location holds the event id. A tap on a month inline
 * appointment looks that id up again in _eventos, while a list tap passes its selected item
 * directly.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfSchedule.XForms;

using Plugin.Toasts;

namespace Mind
{
    public partial class EventosPage : TabbedPage, INotifyPropertyChanged
    {
        int _idUsuario;
        List<Evento> _eventos;

        public EventosPage()
        {
            InitializeComponent();

            // Without a stored, non-null id nothing is loaded, so _eventos stays null and the
            // schedule stays empty.
            if (Application.Current.Properties.ContainsKey("user_id") && Application.Current.Properties["user_id"] != null)
            {
                _idUsuario = (int)Application.Current.Properties["user_id"];
                // The call is async void, so the constructor returns before the data arrives and
                // the page first appears without events.
                cargaEventos(_idUsuario);
            }
        }

        private async void Schedule_MonthInlineAppointmentTapped(object sender, MonthInlineAppointmentTappedEventArgs args)
        {
            ScheduleAppointment scheduleAppointment = args.Appointment as ScheduleAppointment;
            Evento evento = null;
            foreach (Evento e in _eventos)
            {
                // The match is a string comparison against the id written into Location by the
                // load loop; for example, event id 15 is matched through Location "15".
                if (e.id.ToString().Equals(scheduleAppointment.Location))
                {
                    evento = e;
                    break;
                }
            }
            await Navigation.PushAsync(new CalendarioEventoPage(evento));
        }

        public async void cargaEventos(int idUsuario)
        {
            var notificator = DependencyService.Get<IToastNotificator>();
            var notification = new Notification { Title = "Title", Description = "Description" };

            // A null reply, or one with status 0, falls through to the network-error toast; any
            // other status besides 200 shows the server's own title and message.
            JsonEventosUsuario json = await App.TodoManager.GetEventosUsuarioTasksAsync(idUsuario);

            if (json != null && json.status == 200)
            {
                List<Evento> eventos = json.data;
                await notificator.Notify(ToastNotificationType.Success, json.title, json.message, TimeSpan.FromSeconds(0.7), null, true);

                ScheduleAppointmentCollection appCollection = new ScheduleAppointmentCollection();

                ScheduleAppointment appointment = null;
                Invitacion invitacion = null;

                // A null data list is replaced with an empty list, so the view model and the loop
                // below always get a list.
                _eventos = eventos == null ? new List<Evento>() : eventos;

                BindingContext = new EventoViewModel(_eventos);

                foreach (Evento e in _eventos)
                {
                    appointment = new ScheduleAppointment();
                    // Only the first invitation decides the color; a null or empty list counts as
                    // no invitation.
                    invitacion = e.invitaciones != null ? e.invitaciones.Count > 0 ? e.invitaciones[0] : null : null;

                    // Both times must be exactly "HH:mm:ss", such as "09:30:00"; any other format
                    // makes ParseExact throw.
                    var horaInicio = DateTime.ParseExact(e.hora_inicio, "HH:mm:ss",
                        CultureInfo.InvariantCulture);
                    var horaFin = DateTime.ParseExact(e.hora_fin, "HH:mm:ss", CultureInfo.InvariantCulture);

                    // The date comes from fecha and only the hour and minute from the parsed
                    // times, so "09:30:45" starts at 09:30:00 on that day.
                    DateTime startTime = new DateTime(e.fecha.Year, e.fecha.Month, e.fecha.Day,
                        horaInicio.Hour, horaInicio.Minute, 0);
                    DateTime endTime = new DateTime(e.fecha.Year, e.fecha.Month, e.fecha.Day,
                        horaFin.Hour, horaFin.Minute, 0);

                    appointment.StartTime = startTime;
                    appointment.EndTime = endTime;

                    // Green means the first invitation's asistencia is true, red means it is
                    // false, and gray means it is unanswered or there is no invitation.
                    appointment.Color = invitacion != null ? invitacion.asistencia!=null ? invitacion.asistencia == true ? Color.Green : Color.Red : Color.Gray : Color.Gray;
                    appointment.Subject = e.titulo;
                    appointment.Location = e.id.ToString();
                    appCollection.Add(appointment);
                }

                schedule.DataSource = appCollection;
                // The tap handler is subscribed only after the events are stored and DataSource is
                // set.
                schedule.MonthInlineAppointmentTapped += Schedule_MonthInlineAppointmentTapped;
            }
            else if (json != null && json.status != 0)
            {
                await notificator.Notify(ToastNotificationType.Warning, json != null ? json.title:"Error", json != null ? json.message : "Ocurrio un error", TimeSpan.FromSeconds(2), null, true);
            }
            else
            {
                await notificator.Notify(ToastNotificationType.Warning, "Error", "Error de Red", TimeSpan.FromSeconds(1), null, true);
            }
        }

        /// <summary>
        /// Handles taps on the list bound to the view model, reading the tapped Evento from
        /// SelectedItem.
        /// </summary>
        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            var listView = (ListView)sender;
            var value = (Evento)listView.SelectedItem;
            await Navigation.PushAsync(new CalendarioEventoPage(value));
        }
    }
}
