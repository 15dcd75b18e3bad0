using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BraroRo
{
    internal static class BoxService
    {
        public static Uri Endpoint { get; set; }

        public static string Ticket { get; set; }

        // Item 0 without a token asks for the status; an item with its token opens up to ten boxes of that kind.
        public static BoxReply Request(int item, string token)
        {
            var serializer = new JavaScriptSerializer();
            var body = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> { { "item", item }, { "token", token } }));
            var request = (HttpWebRequest)WebRequest.Create(Endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + Ticket;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException error)
            {
                // An error status still carries the service's JSON reply; a transport failure has no response.
                if (error.Response == null) throw;
                response = (HttpWebResponse)error.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return serializer.Deserialize<BoxReply>(reader.ReadToEnd());
        }
    }

    internal sealed class BoxReply
    {
        public BoxReply()
        {
            boxes = -1;
        }

        public bool eligible { get; set; }

        public string error { get; set; }

        public int boxes { get; set; }

        public Dictionary<string, int> counts { get; set; }

        public Reward[] result { get; set; }
    }

    internal sealed class Reward
    {
        public bool Success { get; set; }

        public int RewardItem { get; set; }

        public int Days { get; set; }

        public int BonusItem { get; set; }

        public int BonusDays { get; set; }
    }
}
