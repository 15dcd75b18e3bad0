// Stand-in for the launcher's box service (/api/launcher/hesap/kutu), which belongs to the game's server and
// is not part of this repository. It keeps the box counts in memory, answers each token once and hands out
// rewards drawn from the items that the overlay's demoveri/items.json names.
// Usage: mono BoxServer.exe PORT TICKET ID=COUNT...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BraroRo.Stubs
{
    public sealed class BoxServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        readonly Random random = new Random();
        readonly Dictionary<string, string> answered = new Dictionary<string, string>();
        readonly Dictionary<string, int> counts;
        readonly string ticket;
        readonly int[] rewards;

        public BoxServer(int port, string ticket, Dictionary<string, int> counts)
        {
            this.ticket = ticket;
            this.counts = counts;
            var items = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demoveri", "items.json"));
            rewards = serializer.Deserialize<Dictionary<string, object>>(items).Keys.Select(int.Parse).ToArray();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/launcher/hesap/kutu/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var counts = args.Skip(2).Select(arg => arg.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
            using (new BoxServer(int.Parse(args[0]), args[1], counts))
            {
                Console.WriteLine("http://127.0.0.1:" + args[0] + "/api/launcher/hesap/kutu");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        // One request at a time, so that no box is opened twice.
        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
        }

        void Answer(HttpListenerContext context)
        {
            string reply;
            if (context.Request.Headers["Authorization"] != "Bearer " + ticket)
            {
                context.Response.StatusCode = 401;
                reply = serializer.Serialize(new { eligible = false, error = "unauthorized" });
            }
            else
            {
                Dictionary<string, object> body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                var token = body["token"] as string;
                reply = token == null ? serializer.Serialize(new { eligible = true, counts }) : Open(body["item"].ToString(), token);
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Open(string item, string token)
        {
            string reply;
            if (answered.TryGetValue(token, out reply)) return reply;
            int left;
            counts.TryGetValue(item, out left);
            if (left <= 0)
                reply = serializer.Serialize(new { eligible = true, error = "box-not-found", boxes = 0 });
            else
            {
                var opened = Math.Min(10, left);
                counts[item] = left - opened;
                var result = Enumerable.Range(0, opened).Select(_ =>
                {
                    var bonus = random.Next(5) == 0;
                    return new
                    {
                        Success = true,
                        RewardItem = rewards[random.Next(rewards.Length)],
                        Days = random.Next(1, 31),
                        BonusItem = bonus ? rewards[random.Next(rewards.Length)] : 0,
                        BonusDays = bonus ? random.Next(1, 8) : 0
                    };
                }).ToArray();
                reply = serializer.Serialize(new { eligible = true, boxes = counts[item], counts, result });
            }
            answered[token] = reply;
            return reply;
        }
    }
}
