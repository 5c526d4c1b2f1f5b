// Starts the DCS collector stand-in: dotnet run --project stubs/Collector --urls http://127.0.0.1:PORT
Collector.CollectorApp collector = new Collector.CollectorApp(args);
collector.App.Run();
