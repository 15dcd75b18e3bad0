using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using BraroRo.Stubs;
using Xunit;

namespace BraroRo.Tests
{
    public class BoxServiceTests : IDisposable
    {
        const string Ticket = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        readonly BoxServer server;

        public BoxServiceTests()
        {
            var port = FreePort();
            server = new BoxServer(port, Ticket, new Dictionary<string, int> { { "17012", 12 }, { "17013", 0 } });
            BoxService.Endpoint = new Uri("http://127.0.0.1:" + port + "/api/launcher/hesap/kutu");
            BoxService.Ticket = Ticket;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void StatusGivesTheCounts()
        {
            var status = BoxService.Request(0, null);

            Assert.True(status.eligible);
            Assert.Null(status.error);
            Assert.Equal(-1, status.boxes);
            Assert.Equal(12, status.counts["17012"]);
        }

        [Fact]
        public void OpenGivesTheRewardsOnceForEachToken()
        {
            var items = new JavaScriptSerializer().Deserialize<Dictionary<string, Item>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demoveri", "items.json")));
            var token = Guid.NewGuid().ToString("N");

            var opened = BoxService.Request(17012, token);
            Assert.Null(opened.error);
            Assert.Equal(2, opened.boxes);
            Assert.Equal(10, opened.result.Length);
            Assert.All(opened.result, reward => Assert.True(reward.Success && reward.Days >= 1 && items.ContainsKey(reward.RewardItem.ToString())));

            var again = BoxService.Request(17012, token);
            Assert.Equal(opened.result.Select(reward => reward.RewardItem), again.result.Select(reward => reward.RewardItem));
            Assert.Equal(2, BoxService.Request(0, null).counts["17012"]);

            Assert.Equal(2, BoxService.Request(17012, Guid.NewGuid().ToString("N")).result.Length);
            var empty = BoxService.Request(17013, Guid.NewGuid().ToString("N"));
            Assert.Equal("box-not-found", empty.error);
            Assert.Equal(0, empty.boxes);
        }

        [Fact]
        public void WrongTicketIsUnauthorizedAndNoServiceThrows()
        {
            BoxService.Ticket = new string('f', 64);
            var refused = BoxService.Request(0, null);
            Assert.False(refused.eligible);
            Assert.Equal("unauthorized", refused.error);

            server.Dispose();
            Assert.Throws<WebException>(() => BoxService.Request(17012, Guid.NewGuid().ToString("N")));
        }
    }
}
