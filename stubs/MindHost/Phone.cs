// Stand-in for the phone that loads the events app (Xamarin.Forms needs a platform to run): the platform
// services Forms asks for, one main thread, the app's Properties kept in a file, toasts, alerts and opened
// links written down as text. Screen.cs shows the pages as text and takes typed input.
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Toasts;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace MindHost;

public sealed class Phone : SynchronizationContext, IPlatformServices, IToastNotificator, IDeserializer, ISystemResourcesProvider
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();
    private readonly string _propertiesFile;
    private int _running;

    public Phone(string propertiesFile)
    {
        _propertiesFile = propertiesFile;
        SetSynchronizationContext(this);
        Device.PlatformServices = this;
        Device.SetIdiom(TargetIdiom.Phone);
        DependencyService.RegisterSingleton<IToastNotificator>(this);
        DependencyService.RegisterSingleton<IDeserializer>(this);
        DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (_, alert) =>
        {
            Log.Add($"alerta: {alert.Title} — {alert.Message} [{alert.Cancel}]");
            alert.SetResult(false);
        });
    }

    /// <summary>What the person saw pass by: toasts, alerts and links opened, in order.</summary>
    public List<string> Log { get; } = [];

    // ---- The main thread: everything the app posts runs here, one at a time ----

    public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

    public override void Send(SendOrPostCallback d, object state) => d(state);

    public override void OperationStarted() => Interlocked.Increment(ref _running);

    public override void OperationCompleted() => Interlocked.Decrement(ref _running);

    /// <summary>Runs what the app posted until it has nothing left to do (its async handlers have ended).</summary>
    public void Settle(TimeSpan? timeout = null)
    {
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        while (DateTime.UtcNow < until)
        {
            if (_queue.TryTake(out var work, 50))
                work.Callback(work.State);
            else if (Volatile.Read(ref _running) == 0 && _queue.Count == 0)
                return;
        }
    }

    public bool IsInvokeRequired => Current != this;

    public void BeginInvokeOnMainThread(Action action) => Post(_ => action(), null);

    public void StartTimer(TimeSpan interval, Func<bool> callback) =>
        Task.Delay(interval).ContinueWith(_ => Post(_ => { if (callback()) StartTimer(interval, callback); }, null));

    // ---- What Forms asks of a platform ----

    public string RuntimePlatform => "Host";

    public OSAppTheme RequestedTheme => OSAppTheme.Light;

    public void OpenUriAction(Uri uri) => Log.Add($"enlace: {uri}");

    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Large => 22, NamedSize.Title => 28, NamedSize.Header => 18,
        _ => 14,
    };

    public Color GetNamedColor(string name) => Color.Default;

    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(100, 20));

    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

    public string GetHash(string input) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

    public string GetMD5Hash(string input) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(input)));

    public Ticker CreateTicker() => new HostTicker();

    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

    public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage here.");

    public void QuitApplication() => Log.Add("salir");

    public IResourceDictionary GetSystemResources() => new ResourceDictionary();

    private sealed class HostTicker : Ticker
    {
        protected override void EnableTimer() { }

        protected override void DisableTimer() { }
    }

    // ---- Toasts ----

    public Task<bool> Notify(ToastNotificationType type, string title, string description, TimeSpan duration, object context = null, bool clickable = true)
    {
        Log.Add($"aviso {type}: {title} — {description}");
        return Task.FromResult(false);
    }

    // ---- The platform's store for Application.Properties: a JSON file, each value with its type ----

    public Task<IDictionary<string, object>> DeserializePropertiesAsync()
    {
        IDictionary<string, object> properties = new Dictionary<string, object>();
        if (File.Exists(_propertiesFile))
        {
            foreach (var (key, value) in JObject.Parse(File.ReadAllText(_propertiesFile)))
                properties[key] = value is JObject typed ? typed["v"].ToObject(Type.GetType((string)typed["t"])) : null;
        }

        return Task.FromResult(properties);
    }

    public Task SerializePropertiesAsync(IDictionary<string, object> properties)
    {
        var json = new JObject();
        foreach (var (key, value) in properties)
            json[key] = value is null ? JValue.CreateNull() : new JObject { ["t"] = value.GetType().FullName, ["v"] = JToken.FromObject(value) };
        File.WriteAllText(_propertiesFile, json.ToString(Formatting.Indented));
        return Task.CompletedTask;
    }
}
