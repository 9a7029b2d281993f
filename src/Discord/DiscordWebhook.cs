/*
 * Writes a hand-built JSON body as the POST, then blocks for the response and logs its status;
 * GetResponse throws a WebException on a 4xx or 5xx answer, and nothing here catches it.
 */
namespace Discord;

using System.IO;
using System.Net;
using System.Text;
using UnityEngine;

public abstract class DiscordWebhook
{
    // Posts the text as a webhook message: {"content": "..."}.
    public static void Send(string url, string content)
    {
        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url.Trim());
        httpWebRequest.Method = "POST";
        httpWebRequest.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes("{\"content\": \"" + Escape(content) + "\"}");
        using (Stream stream = httpWebRequest.GetRequestStream())
        {
            stream.Write(body, 0, body.Length);
        }
        using HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
        Debug.Log("Webhook answered " + (int)httpWebResponse.StatusCode);
    }

    private static string Escape(string s)
    {
        var escaped = new StringBuilder();
        foreach (char c in s)
        {
            escaped.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? $"\\u{(int)c:x4}" : c.ToString());
        }
        return escaped.ToString();
    }
}
