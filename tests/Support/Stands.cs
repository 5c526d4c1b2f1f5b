using System;
using System.Linq;
using ChatService;
using Collector;

namespace PlatformChat.Tests.Support
{
    /// <summary>
    /// The stand-ins the tests run against, started once per test run on loopback ports the system picks;
    /// the settings that point the code at them are set before any of it runs.
    /// </summary>
    public static class Stands
    {
        private static readonly Lazy<CollectorApp> LazyCollector = new Lazy<CollectorApp>(() =>
        {
            var collector = new CollectorApp(new[] { "--urls", "http://127.0.0.1:0" });
            collector.App.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("RALLERO_SDK_URL", collector.App.Urls.First());
            return collector;
        });

        private static readonly Lazy<ChatServiceApp> LazyChat = new Lazy<ChatServiceApp>(() =>
        {
            var chat = new ChatServiceApp(new[] { "--urls", "http://127.0.0.1:0" });
            chat.App.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("CHAT_SERVICE_URL", chat.App.Urls.First() + "/chat-service");
            return chat;
        });

        public static CollectorApp Collector => LazyCollector.Value;

        /// <summary>The chat service stand-in; one for the whole run, so tests leave its data as they find it or use their own.</summary>
        public static ChatServiceApp Chat => LazyChat.Value;
    }
}
