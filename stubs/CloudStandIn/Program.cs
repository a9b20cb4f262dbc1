// Stand-in for the cloud that Mind.Data calls, which can't be reached from here: the accounts server
// (token refresh, password sign-in, logout), the REST tables and RPCs, file storage, the GitHub REST API
// (under /github) and the GitHub OAuth endpoints (device flow, authorization code, refresh); the web site's
// Google sign-in broker (/api/auth, signing in the --google-account at once) and update check (/api/updates);
// the site's /api/ai and the model provider's /v1/messages, which accepts only the key given with --modelkey.
// Everything is kept in memory, per user, for as long as the process runs. It listens on 127.0.0.1 only.
//   dotnet run --project stubs/CloudStandIn -- [--urls http://127.0.0.1:54321] [--apikey KEY] [--modelkey KEY]
//     [--google-account EMAIL] [--google-name NAME] [--latest-version 1.2.0]

var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:54321";
var apiKey = args.SkipWhile(a => a != "--apikey").Skip(1).FirstOrDefault() ?? CloudStandIn.Cloud.DefaultApiKey;
var cloud = new CloudStandIn.Cloud(apiKey) { ModelKey = args.SkipWhile(a => a != "--modelkey").Skip(1).FirstOrDefault() };
cloud.GoogleAccount = args.SkipWhile(a => a != "--google-account").Skip(1).FirstOrDefault() ?? cloud.GoogleAccount;
cloud.GoogleName = args.SkipWhile(a => a != "--google-name").Skip(1).FirstOrDefault() ?? cloud.GoogleName;
cloud.LatestVersion = args.SkipWhile(a => a != "--latest-version").Skip(1).FirstOrDefault() ?? cloud.LatestVersion;
var app = cloud.Build(url);
await app.StartAsync();
Console.WriteLine($"Cloud stand-in on {app.Urls.First()} (apikey {apiKey})");
await app.WaitForShutdownAsync();
