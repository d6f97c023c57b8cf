// Tests of ChatGPTIntegration's jobs, against the chat completions stand-in started in-process on loopback.
using System.Net;
using System.Net.Sockets;
using Utils.Localization;
using Xunit;

public class ChatGPTIntegrationTests
{
    private static readonly string server = $"http://127.0.0.1:{FreePort()}/";

    static ChatGPTIntegrationTests()
    {
        OpenAIServer.Start(server);
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused loopback port. The listener is
    /// stopped at once, so the port is free for HttpListener to take or, in the failure test, has
    /// nothing listening on it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void GetTokenCostPricesInputAndOutputTokens()
    {
        // A million input tokens cost 5 USD and a million output tokens cost 15 USD, each to
        // within 0.0001.
        Assert.Equal(5, ChatGPTIntegration.GetTokenCost(1000000, 0), 0.0001);
        Assert.Equal(15, ChatGPTIntegration.GetTokenCost(0, 1000000), 0.0001);
    }

    [Fact]
    public async Task GetTranslationReturnsTheReplyWithItsTokens()
    {
        // ChatGPTIntegration reads its endpoint from this process-wide environment variable, so
        // each test sets it before the call it makes.
        Environment.SetEnvironmentVariable("OPENAI_API_URL", server + "v1/chat/completions");
        // 103 words of the system instructions and 7 of the prompt in; "[French] Build a depot" out.
        Assert.Equal(Tuple.Create("[French] Build a depot", 110, 4), await ChatGPTIntegration.GetTranslation("Build a depot", "French"));
    }

    [Fact]
    public async Task GetTranslationIsNullWhenTheRequestFails()
    {
        foreach (string url in new[] { server + "v1/unknown", $"http://127.0.0.1:{FreePort()}/v1/chat/completions" })
        {
            Environment.SetEnvironmentVariable("OPENAI_API_URL", url);
            Assert.Null(await ChatGPTIntegration.GetTranslation("Build a depot", "French"));
        }
    }

    [Fact]
    public async Task ConstructGlossarySendsTheGameTextsWithItsVocabularyPromptOrIsNullWhenARequestFails()
    {
        Environment.SetEnvironmentVariable("OPENAI_API_URL", server + "v1/chat/completions");
        var (glossary, _, _) = await ChatGPTIntegration.ConstructGlossary(new List<string> { "Build a depot", "Upgrade the depot" });
        Assert.Contains("build - used 1 times", glossary);
        Assert.Contains("depot - used 2 times", glossary);
        Assert.Contains("upgrade - used 1 times", glossary);
        Environment.SetEnvironmentVariable("OPENAI_API_URL", server + "v1/unknown");
        Assert.Null(await ChatGPTIntegration.ConstructGlossary(new List<string> { "Build a depot" }));
    }
}
