using Microsoft.AspNetCore.Builder;
using MindHost;

namespace Mind.Tests;

/// <summary>The events server stand-in on a free port, with the app pointed at it (MIND_REST_URL).</summary>
public sealed class EventsServerFixture : IDisposable
{
    private readonly WebApplication _app;

    public EventsServerFixture()
    {
        Server = new EventsServer.Events(Path.Combine(AppContext.BaseDirectory, "data.json"));
        _app = Server.Build("http://127.0.0.1:0");
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
        Environment.SetEnvironmentVariable("MIND_REST_URL", Url);
    }

    public EventsServer.Events Server { get; }

    public string Url { get; }

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>A phone with the app open on it, as the host runs it.</summary>
public sealed class Handset
{
    public Handset(string properties = null)
    {
        PropertiesFile = properties ?? Path.Combine(Directory.CreateTempSubdirectory("mind-phone").FullName, "properties.json");
        Phone = new Phone(PropertiesFile);
        App = new App();
        Screen = new Screen(Phone, App);
        Screen.Start();
    }

    public string PropertiesFile { get; }

    public Phone Phone { get; }

    public App App { get; }

    public Screen Screen { get; }

    /// <summary>Runs the orders and gives what the screen shows after the last one, with what was logged.</summary>
    public string Do(params string[] orders)
    {
        foreach (var order in orders) Screen.Run(order);
        return Screen.Show();
    }

    public Handset SignedIn(string user = "ana", string password = "ana123")
    {
        Do($"type Email / Usuario = {user}", $"type Contraseña = {password}", "press Login");
        return this;
    }

    /// <summary>Closes the app as the phone does, saving its Properties.</summary>
    public void Close()
    {
        App.SendSleep();
        Phone.Settle();
    }
}
