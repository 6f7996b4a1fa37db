using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BradaBex.Core
{
    // Posts messages to a Discord webhook. The full URL is a secret (it authenticates
    // the post) — it is registered with SafeLog so it is redacted from every log and
    // status line automatically.
    public static class Discord
    {
        /// <summary>
        /// One shared client for all posts; a post taking longer than 10 seconds throws and is
        /// logged as failed.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Test seam: replace the actual network POST (null in production = real HttpClient).
        public static Func<string, StringContent, Task<bool>> Send;

        private static async Task<bool> DefaultSend(string url, StringContent c)
        {
            HttpResponseMessage r = await Http.PostAsync(url, c);
            return r.IsSuccessStatusCode;
        }

        // Direct URL wins; otherwise the first https:// line of an optional file;
        // empty string, missing file, or no https line → null (silent no-op).
        public static string Hook(ServerProfile p)
        {
            if (!string.IsNullOrWhiteSpace(p.DiscordWebhook))
            {
                return p.DiscordWebhook.Trim();
            }

            if (string.IsNullOrWhiteSpace(p.DiscordWebhookFile))
            {
                return null;
            }

            try
            {
                string h = System.IO.File.ReadAllLines(p.DiscordWebhookFile).Select(
                    l => l.Trim()).FirstOrDefault(l => l.StartsWith("https://"));
                // Registered before it is returned so that any later log of it is already
                // redacted.
                SafeLog.AddSecret(h);
                return h;
            }
            catch { return null; }
        }

        public static async Task<bool> Post(ServerProfile p, string msg)
        {
            if (!p.DiscordEnabled)
            {
                return false;
            }

            string hook = Hook(p);
            if (string.IsNullOrWhiteSpace(hook))
            {
                return false;
            }

            return await PostUrl(hook, msg);
        }

        // Post to a raw webhook URL (blank = no-op, like Post).
        public static async Task<bool> PostUrl(string hook, string msg)
        {
            if (string.IsNullOrWhiteSpace(hook))
            {
                return false;
            }

            hook = hook.Trim();
            SafeLog.AddSecret(hook);
            try
            {
                // Redacted before posting, so a secret in the message is never sent; 1900
                // characters stays under Discord's 2000 limit.
                string body = SafeLog.Redact(msg), content = body.Length > 1900 ? body.Substring(0, 1900)
                    : body;
                // Serializing an anonymous object escapes quotes and newlines in the message.
                string json = JsonSerializer.Serialize(new { username = "BradaBex", content });
                Func<string, StringContent, Task<bool>> send = Send ?? DefaultSend;
                // Send is read at call time, so a test can swap it between posts.
                return await send(
                    hook, new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch (Exception e)
            {
                // Exception text can contain the URL, so it is redacted before logging.
                SafeLog.Write("Discord post failed: " + SafeLog.Redact(e.Message));
                return false;
            }
        }
    }
}
