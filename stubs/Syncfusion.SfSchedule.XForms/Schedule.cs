// Stand-in for Syncfusion.SfSchedule.XForms (a paid control that draws a calendar on the phone): the schedule
// view with its appointments and the month inline tap the app listens to. The host lists the appointments
// as text and delivers a tap through Tap.
using System.Collections;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfSchedule.XForms
{
    public class SfSchedule : View
    {
        public IEnumerable DataSource { get; set; }

        public event EventHandler<MonthInlineAppointmentTappedEventArgs> MonthInlineAppointmentTapped;

        /// <summary>What a finger on an appointment of the month's inline list does.</summary>
        public void Tap(object appointment) =>
            MonthInlineAppointmentTapped?.Invoke(this, new MonthInlineAppointmentTappedEventArgs(appointment));
    }

    public class MonthInlineAppointmentTappedEventArgs(object appointment) : EventArgs
    {
        public object Appointment { get; } = appointment;
    }

    public class ScheduleAppointment : BindableObject
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public Color Color { get; set; }

        public string Subject { get; set; }

        public string Location { get; set; }
    }

    public class ScheduleAppointmentCollection : ObservableCollection<ScheduleAppointment>
    {
    }
}
