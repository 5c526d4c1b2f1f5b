// Stand-in for the DCS collector that the Rallero DCS2 SDK posts to. It takes metric, log and
// config records on 127.0.0.1, keeps them in memory by kind and source, and prints one line per
// record. Not the real collector: no storage, no token check beyond a bearer token's presence.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Collector
{
    public class CollectorApp
    {
        /// <summary>A record as received, with the bearer token it came with.</summary>
        public record Received(string Token, JsonElement Record);

        /// <summary>Records received, keyed by "kind/source" (e.g. "log/samplemessenger").</summary>
        public ConcurrentDictionary<string, ConcurrentQueue<Received>> Records { get; } =
            new ConcurrentDictionary<string, ConcurrentQueue<Received>>();

        public WebApplication App { get; }

        public CollectorApp(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            App = builder.Build();
            foreach (var kind in new[] { "metric", "log", "config" })
            {
                App.MapPost("/" + kind + "/{source}", (HttpContext context, string source) => Receive(context, kind, source));
            }
            App.MapFallback(() => Results.Text("no collector endpoint at this path", statusCode: 404));
        }

        public IReadOnlyList<Received> Get(string kind, string source) =>
            Records.TryGetValue(kind + "/" + source, out var queue) ? queue.ToList() : new List<Received>();

        private async Task<IResult> Receive(HttpContext context, string kind, string source)
        {
            var authorization = context.Request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(authorization.Substring(7)))
                return Results.Unauthorized();

            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            JsonElement array;
            try
            {
                array = JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException e)
            {
                return Results.BadRequest(e.Message);
            }
            if (array.ValueKind != JsonValueKind.Array)
                return Results.BadRequest("a JSON array of records is expected");

            var queue = Records.GetOrAdd(kind + "/" + source, _ => new ConcurrentQueue<Received>());
            foreach (var record in array.EnumerateArray())
            {
                queue.Enqueue(new Received(authorization.Substring(7), record.Clone()));
                Console.WriteLine($"{kind} {source} {record.GetRawText()}");
            }
            return Results.Ok();
        }
    }
}
