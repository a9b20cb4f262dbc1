// Stand-in for the phone's screen and fingers (see Phone.cs): shows the app's current page as text and
// carries out typed input on it.
using System.Collections;
using System.Text;
using Syncfusion.SfSchedule.XForms;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace MindHost;

public sealed class Screen(Phone phone, Application app)
{
    private Page _shown;
    private int _logged;

    public const string Help =
        "órdenes: type CAMPO = TEXTO | press BOTÓN | tap FILA | pick FILA | menu ELEMENTO | appointment N | scan TEXTO | back | show | quit";

    /// <summary>The page the person is looking at: inside navigation and the menu's detail, down to a page or tabs.</summary>
    public Page Current => Leaf(app.MainPage);

    /// <summary>Brings the app up, as the phone does when it is opened.</summary>
    public void Start()
    {
        app.SendStart();
        Settle();
    }

    /// <summary>Carries out one typed order and waits until the app is done with it.</summary>
    public void Run(string command)
    {
        var (verb, rest) = command.Trim().Split(' ', 2) is [var v, var r] ? (v, r.Trim()) : (command.Trim(), "");
        switch (verb)
        {
            case "type":
                var parts = rest.Split(" = ", 2);
                var entry = Find<Entry>(e => Named(e, parts[0]) || e.Placeholder == parts[0]);
                entry.Text = parts.Length > 1 ? parts[1] : "";
                break;
            case "press":
                // A finger on a real button makes Xamarin.Forms send Pressed and Released around
                // Clicked. Only Clicked is sent here, so handlers of the other two never run, and
                // a disabled button is not found at all, giving an error rather than an ignored
                // tap.
                var button = Find<Button>(b => (Named(b, rest) || b.Text == rest) && b.IsEnabled);
                ((IButtonController)button).SendClicked();
                break;
            case "tap":
                var (list, row) = Rows().ElementAt(Number(rest) - 1);
                list.NotifyRowTapped(row, null);
                break;
            case "pick":
                var picker = Find<Picker>(_ => true);
                picker.SelectedIndex = Number(rest) - 1;
                break;
            case "menu":
                var menu = Flyout() ?? throw new InvalidOperationException("No hay menú en esta pantalla.");
                var list2 = Find<ListView>(_ => true, menu.Flyout);
                list2.SelectedItem = list2.ItemsSource.Cast<Mind.MasterPageItem>().First(item => item.Title == rest);
                break;
            case "appointment":
                var schedule = Find<SfSchedule>(_ => true);
                schedule.Tap(schedule.DataSource.Cast<object>().ElementAt(Number(rest) - 1));
                break;
            case "scan":
                (Current as ZXingScannerPage ?? throw new InvalidOperationException("No hay escáner en pantalla.")).Deliver(rest);
                break;
            case "back":
                // On a phone the back key goes through the page's SendBackButtonPressed, so an
                // OnBackButtonPressed override can keep the page open. Here the page is popped
                // directly, bypassing that override.
                Current.Navigation.PopAsync();
                break;
            case "show" or "":
                break;
            default:
                throw new InvalidOperationException(Help);
        }

        Settle();
    }

    /// <summary>What the person sees: the lines logged since last time, then the page.</summary>
    public string Show()
    {
        var text = new StringBuilder();
        foreach (var line in phone.Log.Skip(_logged)) text.Append("  » ").AppendLine(line);
        _logged = phone.Log.Count;

        var page = Current;
        text.Append("== ").Append(page.Title ?? "").Append(" (").Append(page.GetType().Name).AppendLine(")");
        if (Flyout() is { } flyout)
            text.Append("menú: ").AppendLine(string.Join(" | ", Find<ListView>(_ => true, flyout.Flyout).ItemsSource.Cast<Mind.MasterPageItem>().Select(item => item.Title)));
        var row = 0;
        Render(page, text, ref row);
        return text.ToString();
    }

    /// <summary>
    /// Lets the app run until it is idle; then a page that came to the front gets its Appearing, as a
    /// renderer would give it, and every page can show alerts.
    /// </summary>
    private void Settle()
    {
        for (var i = 0; i < 10; i++)
        {
            phone.Settle();
            foreach (var page in Pages(app.MainPage)) page.IsPlatformEnabled = true;
            var current = Current;
            if (current == _shown) return;
            if (_shown is not null) ((IPageController)_shown).SendDisappearing();
            _shown = current;
            ((IPageController)current).SendAppearing();
        }
    }

    private static Page Leaf(Page page) => page switch
    {
        NavigationPage navigation => Leaf(navigation.CurrentPage),
        FlyoutPage flyout => Leaf(flyout.Detail),
        _ => page,
    };

    private FlyoutPage Flyout() => Pages(app.MainPage).OfType<FlyoutPage>().LastOrDefault(f => Leaf(f) == Current);

    private static IEnumerable<Page> Pages(Page page)
    {
        if (page is null) yield break;
        yield return page;
        IEnumerable<Page> children = page switch
        {
            NavigationPage navigation => navigation.Navigation.NavigationStack,
            FlyoutPage flyout => [flyout.Flyout, flyout.Detail],
            TabbedPage tabs => tabs.Children,
            _ => [],
        };
        foreach (var child in children.SelectMany(Pages)) yield return child;
    }

    private static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        foreach (var child in ((IElementController)element).LogicalChildren.ToList().SelectMany(Visible)) yield return child;
    }

    private T Find<T>(Func<T, bool> match, Page page = null) where T : Element =>
        Visible(page ?? Current).OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException($"No hay ese {typeof(T).Name} en pantalla.");

    private bool Named(Element element, string name) => Current.FindByName(name) == element;

    /// <summary>Every list row on the page, numbered in the order they are shown.</summary>
    private IEnumerable<(ListView List, int Row)> Rows() =>
        Visible(Current).OfType<ListView>().SelectMany(list => Items(list).Select((_, row) => (list, row)));

    private static IEnumerable<object> Items(ListView list) => list.ItemsSource?.Cast<object>() ?? [];

    private static void Render(Element root, StringBuilder text, ref int row)
    {
        foreach (var element in Visible(root))
        {
            switch (element)
            {
                case Page { Parent: TabbedPage } tab:
                    text.Append("-- pestaña ").AppendLine(tab.Title);
                    break;
                case Label label when Readable(label.Text):
                    text.Append("label: ").AppendLine(label.Text.ReplaceLineEndings(" / "));
                    break;
                case Entry entry:
                    text.Append("entry ").Append(entry.Placeholder).Append(": ").AppendLine(entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "••••" : entry.Text);
                    break;
                case Button button:
                    text.Append("button [").Append(button.Text).AppendLine(button.IsEnabled ? "]" : "] (desactivado)");
                    break;
                case Picker picker:
                    text.Append("picker ").Append(picker.Title).AppendLine(":");
                    for (var i = 0; i < picker.Items.Count; i++)
                        text.Append(i == picker.SelectedIndex ? "  * " : "    ").Append(i + 1).Append(") ").AppendLine(picker.Items[i].Trim().ReplaceLineEndings(" / "));
                    break;
                case ListView list:
                    foreach (var item in Items(list))
                    {
                        var cell = (Cell)(list.ItemTemplate?.CreateContent() ?? new TextCell { Text = item.ToString() });
                        cell.BindingContext = item;
                        var texts = cell is ViewCell view ? Visible(view.View).OfType<Label>().Select(l => l.Text).Where(Readable) : [((TextCell)cell).Text];
                        text.Append("row ").Append(++row).Append(": ").AppendLine(string.Join(" · ", texts));
                    }

                    break;
                case SfSchedule schedule:
                    var n = 0;
                    foreach (var appointment in schedule.DataSource?.Cast<ScheduleAppointment>() ?? [])
                        text.Append("appointment ").Append(++n).Append(": ").Append(appointment.Subject).Append(' ')
                            .Append(appointment.StartTime.ToString("dd/MM/yyyy HH:mm")).Append('-').Append(appointment.EndTime.ToString("HH:mm"))
                            .Append(' ').AppendLine(ColorName(appointment.Color));
                    break;
            }
        }
    }

    /// <summary>Glyphs of the icon font (the private use area) are pictures, not text.</summary>
    private static bool Readable(string text) => !string.IsNullOrEmpty(text) && !text.All(c => c is >= '\uE000' and <= '\uF8FF');

    private static string ColorName(Color color) =>
        color == Color.Green ? "verde" : color == Color.Red ? "rojo" : color == Color.Gray ? "gris" : color.ToHex();

    private static int Number(string text) => int.Parse(text.Trim());
}
