// The stand-in host's launcher: starts the collector and chat stand-ins on 127.0.0.1, points the app at them
// (RALLERO_SDK_URL, CHAT_SERVICE_URL), launches MainActivity through the Android host stand-in and prints what the
// app shows until Ctrl+C or stdin closes; --once prints it and exits.
// dotnet run --project stubs/Start [-- --once]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AndroidHost;
using PlatformChat.Droid;
using Xamarin.Forms;

var once = args.Contains("--once");
var quiet = new[] { "--Logging:LogLevel:Default=Warning" };
var collector = new Collector.CollectorApp(new[] { "--urls", "http://127.0.0.1:0" }.Concat(quiet).ToArray());
collector.App.StartAsync().GetAwaiter().GetResult();
var collectorUrl = collector.App.Urls.First();
Environment.SetEnvironmentVariable("RALLERO_SDK_URL", collectorUrl);
var chat = new ChatService.ChatServiceApp(new[] { "--urls", "http://127.0.0.1:0" }.Concat(quiet).ToArray());
chat.App.StartAsync().GetAwaiter().GetResult();
var chatUrl = chat.App.Urls.First();
Environment.SetEnvironmentVariable("CHAT_SERVICE_URL", chatUrl + "/chat-service");
Console.WriteLine($"collector {collectorUrl}, chat service {chatUrl}/chat-service");

Host.Launch<MainActivity>();
var stop = new ManualResetEventSlim();
// The stand-ins' hosts stop on Ctrl+C or SIGTERM.
chat.App.Lifetime.ApplicationStopping.Register(stop.Set);
new Thread(() =>
{
    while (Console.In.Read() != -1)
    {
    }
    stop.Set();
}) { IsBackground = true }.Start();
string shown = null;
do
{
    var screen = Host.RunOnMainThread(Describe);
    if (screen != shown)
        Console.WriteLine(shown = screen);
}
while (!once && !stop.Wait(500));

static string Describe()
{
    var page = Application.Current.MainPage;
    var lines = new List<string> { page.GetType().Name };
    while (((page as Shell)?.CurrentPage ?? (page as NavigationPage)?.CurrentPage) is Page inner)
        lines[0] += " > " + (page = inner).GetType().Name;
    foreach (var element in Descendants(page))
    {
        if (element is Label label)
            lines.Add("  Label: " + label.Text);
        else if (element is Entry entry)
            lines.Add($"  Entry: {entry.Text} ({entry.Placeholder})");
        else if (element is Button button)
            lines.Add("  Button: " + button.Text);
    }
    lines.AddRange(Host.Dialogs.Select(d => $"  Dialog: {d.Title} {d.Message} [{string.Join(" | ", d.Buttons)}]"));
    return string.Join(Environment.NewLine, lines);
}

static IEnumerable<Element> Descendants(Element root) =>
    ((IElementController)root).LogicalChildren.SelectMany(child => new[] { child }.Concat(Descendants(child)));
