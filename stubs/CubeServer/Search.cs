// Stand-in for the message search the game polls after game over (GET http://search.twitter.com/search.json?q=…,
// reached through the HTTP proxy setting, HTTP_PROXY): plain HTTP on 127.0.0.1, searching the messages its admin gives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace CubeServer
{
    public partial class Server
    {
        // Posted messages (user, name, text); a message's id is its place in the list, from 1.
        readonly List<string[]> m_messages = new List<string[]>();

        void Post(string user, string name, string text)
        {
            lock (m_lock)
                m_messages.Add(new[] { user, name, text });
        }

        // The messages after since_id holding q, newest first, and the query that gives only those after them.
        async Task Search(HttpContext context)
        {
            string q = context.Request.Query["q"], reply;
            int since;
            int.TryParse(context.Request.Query["since_id"], out since);
            if (context.Request.Path != "/search.json" || q == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            lock (m_lock)
            {
                var results = m_messages.Select((m, i) => new { id = i + 1, text = m[2], from_user = m[0], from_user_name = m[1] })
                    .Where(m => m.id > since && m.text.Contains(q, StringComparison.OrdinalIgnoreCase)).Reverse().ToArray();
                reply = JsonSerializer.Serialize(new { results, refresh_url = "?since_id=" + m_messages.Count + "&q=" + Uri.EscapeDataString(q) }, s_json);
                Log.WriteLine("search " + q + " since " + since + ": " + results.Length + " found");
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply);
        }
    }
}
