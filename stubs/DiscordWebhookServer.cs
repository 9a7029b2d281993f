// Stand-in for Discord's webhook service: an HTTP listener on 127.0.0.1 that takes a webhook POST
// ({"content": "..."}), prints the message and answers 204 No Content.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using UnityEngine;

public static class DiscordWebhookServer
{
    public static void Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        Debug.Log($"Discord stand-in listening on http://127.0.0.1:{port}/");
    }

    private static void Serve(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var message = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(body);
            Debug.Log("[Discord] " + message["content"]);
            context.Response.StatusCode = 204;
            context.Response.Close();
        }
    }
}
