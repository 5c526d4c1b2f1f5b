using System;
using System.Net;
using System.Net.Sockets;
using ChatService;
using Collector;

namespace PlatformChat.Tests.Support
{
    /// <summary>
    /// The stand-ins the tests run against, started once per test run on free loopback ports;
    /// the settings that point the code at them are set before any of it runs.
    /// </summary>
    public static class Stands
    {
        private static readonly Lazy<CollectorApp> LazyCollector = new Lazy<CollectorApp>(() =>
        {
            var url = "http://127.0.0.1:" + FreePort();
            var collector = new CollectorApp(new[] { "--urls", url });
            collector.App.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("RALLERO_SDK_URL", url);
            return collector;
        });

        private static readonly Lazy<ChatServiceApp> LazyChat = new Lazy<ChatServiceApp>(() =>
        {
            var url = "http://127.0.0.1:" + FreePort();
            var chat = new ChatServiceApp(new[] { "--urls", url });
            chat.App.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("CHAT_SERVICE_URL", url + "/chat-service");
            return chat;
        });

        public static CollectorApp Collector => LazyCollector.Value;

        /// <summary>The chat service stand-in; one for the whole run, so tests leave its data as they find it or use their own.</summary>
        public static ChatServiceApp Chat => LazyChat.Value;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
