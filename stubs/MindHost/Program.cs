// Stand-in for the phone (see Phone.cs): starts the events app and reads orders from the keyboard.
//   MIND_REST_URL=http://127.0.0.1:8080 dotnet run --project stubs/MindHost -- [properties.json]
using MindHost;

var phone = new Phone(args.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "properties.json"));
var app = new Mind.App();
var screen = new Screen(phone, app);
screen.Start();
Console.WriteLine(Screen.Help);
Console.Write(screen.Show());
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    try
    {
        screen.Run(line);
    }
    catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentOutOfRangeException)
    {
        Console.WriteLine("  ! " + ex.Message);
    }

    Console.Write(screen.Show());
}

// Closing the app: the phone saves its Properties, as on going to sleep.
app.SendSleep();
phone.Settle();
