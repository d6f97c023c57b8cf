// Stand-in for OpenAI's chat completions API, which can't be reached here: a small HTTP server on loopback.
// Its reply is computed from the prompts that ChatGPTIntegration sends; words stand in for tokens.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class OpenAIServer
{
    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5005/";
        Start(prefix);
        Console.WriteLine($"Listening on {prefix}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                Answer(await listener.GetContextAsync());
            }
        });
    }

    private static void Answer(HttpListenerContext context)
    {
        object reply;
        if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/v1/chat/completions")
        {
            var messages = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())["messages"];
            var userPrompts = messages.Where(m => (string)m["role"] == "user").Select(m => (string)m["content"]).ToList();
            string content = Complete(userPrompts.Last(), userPrompts.Where(p => p.StartsWith("EN ")).Select(p => p.Substring(3)));
            // Unlike the real API, prompt_tokens is the word count of every message, system and
            // assistant ones included.
            int promptTokens = messages.Sum(m => Words((string)m["content"]).Count());
            reply = new
            {
                choices = new[] { new { message = new { role = "assistant", content } } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = Words(content).Count() }
            };
        }
        else
        {
            reply = new { error = new { message = $"Unknown path {context.Request.Url.AbsolutePath}" } };
            context.Response.StatusCode = 404;
        }
        byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    private static string Complete(string prompt, IEnumerable<string> gameTexts)
    {
        // Unlike a model, the stub echoes the text back behind the language in brackets, so
        // "Translate the following to French: Build a depot" gives "[French] Build a depot".
        var translation = Regex.Match(prompt, @"^Translate the following to (.+?): (.*)$", RegexOptions.Singleline);
        if (translation.Success)
        {
            return $"[{translation.Groups[1].Value}] {translation.Groups[2].Value}";
        }
        if (prompt.StartsWith("EN "))
        {
            return "ACK";
        }
        if (prompt.StartsWith("VOCABULARY"))
        {
            var words = gameTexts.SelectMany(Words).GroupBy(word => word.ToLowerInvariant());
            return string.Join("\n", words.Select(word => $"{word.Key} - used {word.Count()} times"));
        }
        return prompt;
    }

    private static IEnumerable<string> Words(string text) => Regex.Matches(text, @"\w+").Select(match => match.Value);
}
