// Stand-in for the events server the mobile app calls (see Events.cs).
//   dotnet run --project stubs/EventsServer -- [--urls http://127.0.0.1:8080] [--data data.json]
var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:8080";
var data = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var app = new EventsServer.Events(data).Build(url);
await app.StartAsync();
Console.WriteLine($"Events server stand-in on {app.Urls.First()} (data {data})");
await app.WaitForShutdownAsync();
