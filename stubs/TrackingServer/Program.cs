// Stand-in for the tracking server the app talks to: the command-line start.
// dotnet run --project stubs/TrackingServer -- --urls http://127.0.0.1:5080 [--seed path/to/seed.json]
namespace TrackingServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            IConfiguration options = new ConfigurationBuilder().AddCommandLine(args).Build();
            await using RunningServer server = await Server.StartAsync(options["urls"] ?? "http://127.0.0.1:5080", options["seed"]);
            Console.WriteLine($"Tracking server stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
            await server.WaitForShutdownAsync();
        }
    }
}
