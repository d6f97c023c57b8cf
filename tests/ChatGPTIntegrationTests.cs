// Tests of ChatGPTIntegration's jobs.
using Utils.Localization;
using Xunit;

public class ChatGPTIntegrationTests
{
    [Fact]
    public void GetTokenCostPricesInputAndOutputTokens()
    {
        Assert.Equal(5, ChatGPTIntegration.GetTokenCost(1000000, 0), 0.0001);
        Assert.Equal(15, ChatGPTIntegration.GetTokenCost(0, 1000000), 0.0001);
    }
}
