// The library's example: translates each text into the language given, then builds the glossary of all the texts.
// Usage: dotnet run --project example -- <language> <text>...
using Utils.Localization;

// Only the texts are read here; with no texts the loop never runs, so args[0] is never read.
var texts = args.Skip(1).ToList();
int inputTokens = 0;
int outputTokens = 0;
foreach (string text in texts)
{
    var translation = await ChatGPTIntegration.GetTranslation(text, args[0]);
    if (translation == null)
    {
        // A failed request ends the run with exit code 1, so no glossary is built.
        return 1;
    }
    Console.WriteLine($"{text} => {translation.Item1}");
    inputTokens += translation.Item2;
    outputTokens += translation.Item3;
}
var glossaryResult = await ChatGPTIntegration.ConstructGlossary(texts);
if (glossaryResult == null)
{
    return 1;
}
var (glossary, glossaryInputTokens, glossaryOutputTokens) = glossaryResult;
glossary.ForEach(Console.WriteLine);
inputTokens += glossaryInputTokens;
outputTokens += glossaryOutputTokens;
// Totals cover every translation request plus the glossary request.
Console.WriteLine($"Tokens: {inputTokens} in, {outputTokens} out, {ChatGPTIntegration.GetTokenCost(inputTokens, outputTokens)} USD");
return 0;
