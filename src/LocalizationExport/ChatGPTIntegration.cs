/*
 * Sends English game text to a chat completions endpoint to get translations or a glossary of key
 * terms, and reports token usage for each result. GetTranslation and ConstructGlossary build
 * prompts and pass them to ProcessPrompt, which serializes a request, posts it with
 * UnityWebRequest and reads back the first reply with its token counts. ConstructGlossary keeps a
 * local message history, so each request includes every earlier prompt and reply. GetTokenCost
 * turns the token counts into an approximate USD cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine.Networking;
using UnityEngine;

namespace Utils.Localization
{
    /// <summary>
    /// Holds no mutable state; each call builds its own request, so calls don't depend on one
    /// another.
    /// </summary>
    public static class ChatGPTIntegration
    {
        /// <summary>
        /// Read again on every access, so changing the environment variable takes effect on the
        /// next request without a restart.
        /// </summary>
        private static string apiUrl => Environment.GetEnvironmentVariable("OPENAI_API_URL") ?? "https://api.openai.com/v1/chat/completions";
        /// <summary>
        /// Sent as the Bearer token in the Authorization header of every request.
        /// </summary>
        private const string apiKey = "not-disclosed";
        private const string gptModel = "gpt-4o";
        /// <summary>
        /// Used only by GetTranslation; the glossary flow supplies its own system instruction.
        /// </summary>
        private const string systemInstructions = "The GPT's primary role is to act as a translator for the indie game 'Rail Route.' It translates English text into various languages, specifically focusing on Chinese (Simplified, Traditional, and Hong Kong SAR China), Czech, Dutch, French, German, Hungarian, Italian, Japanese, Korean, Norwegian, Polish, Portuguese, Russian, Spanish, and Swedish. The GPT should ensure accurate and contextually appropriate translations, adapting game jargon and terminology effectively across these languages. It must avoid misunderstandings and ambiguities in translation, providing seamless localization support for the game. Upon receiving text for translation, it will respond only with the translated text, adding no additional commentary or information.";

        // Approximate costs per token in USD
        private static float costPerInputToken => 0.000005f;  // $5 per million input tokens
        private static float costPerOutputToken => 0.000015f; // $15 per million output tokens

        /// <summary>
        /// Sends one stateless request with no history. It returns ProcessPrompt's tuple of reply
        /// text, input tokens and output tokens, or null when the request fails or the reply can't
        /// be parsed.
        /// </summary>
        public static async Task<Tuple<string, int, int>> GetTranslation(string englishText, string toLanguage)
        {
            string prompt = $"Translate the following to {toLanguage}: {englishText}";
            return await ProcessPrompt(systemInstructions, prompt);
        }

        /// <summary>
        /// Works in two phases: one "EN" request per text, each with the growing history, then a
        /// single "VOCABULARY" request that asks for the glossary. The result is the reply split
        /// into lines plus the summed token counts.
        /// </summary>
        public static async Task<Tuple<List<string>, int, int>> ConstructGlossary(List<string> inGameTexts)
        {
            // The model tells the phases apart by the "EN" and "VOCABULARY" prefixes on the
            // prompts, so those prefixes must stay in step with the prompt strings below.
            string glossaryInstruction = "The GPT's primary role is to act as a translator advisor for the indie game 'Rail Route.' In this phase it identifies key words and terms that are used in the game to be translated first. Later, all translations will use the translation as vocabulary to use the words uniformly accross all translated texts..\nThe main goal is to ensure accurate and contextually appropriate translations, adapting game jargon and terminology effectively across all game languages.\nIt must avoid misunderstandings and ambiguities in translation, providing seamless localization support for the game.\nOn the other hand, terms and words not used in game shall not be part of the output as their translation will not help to codify the game jargonThe vocabulary shall contain true names of particular game buildings, upgrades, actions, ui elements, game mechanics etc.\nThe vocabulary shall not contain words that are not used in game but are just commonly used in field.\nIn the first phase all prompts start with 'EN'. The following text comes from from Rail Route. GPT just reads the text and identifies key words in it. It responds only ACKIn the second phase the prompt starts with VOCABULARY. GPT selects most relevant and specific key words and prints them according to further instructions.";

            int totalInputTokens = 0;
            int totalOutputTokens = 0;
            // The history resent on every call, so the input tokens per call grow with the number
            // of texts already sent.
            var conversation = new List<OpenAIMessage>();

            foreach (string inGameText in inGameTexts)
            {
                string prompt = $"EN {inGameText}";
                var result = await ProcessPrompt(glossaryInstruction, prompt, conversation);
                // Any failed request ends the whole glossary and returns null, and the tokens
                // already used are not reported.
                if (result == null)
                {
                    return null;
                }
                var (response, inputTokens, outputTokens) = result;
                // Added only after the call returns, so the prompt isn't sent twice: ProcessPrompt
                // already appends the current prompt itself.
                conversation.Add(new OpenAIMessage("user", prompt));
                conversation.Add(new OpenAIMessage("assistant", response));
                Debug.Log(prompt + " " + response);
                totalInputTokens += inputTokens;
                totalOutputTokens += outputTokens;
            }
            {
                // Runs once after the loop with the full "EN" history, so the model picks terms
                // only from texts it has already seen.
                string prompt = "VOCABULARY Now return most important and specific glossary terms, both nouns and verbs. The more specific words you identify, the better.\nStick only to words that were in the EN prompts, do not come up with other general terms. \n\nOutput format: term - explanation. One each line. Try to explain short. Never use terms not present in previous prompts";
                var result = await ProcessPrompt(glossaryInstruction, prompt, conversation);
                if (result == null)
                {
                    return null;
                }
                var (response, inputTokens, outputTokens) = result;
                Debug.Log(response);
                totalInputTokens += inputTokens;
                totalOutputTokens += outputTokens;

                // Parse the response into individual terms and definitions
                var terms = response.Split("\n");

                // Splitting on "\n" can also yield empty or blank entries when the reply has blank
                // lines.
                return new Tuple<List<string>, int, int>(terms.ToList(), totalInputTokens, totalOutputTokens);
            }

        }


        /// <summary>
        /// Builds the message list in the order system instruction, then the history (none when
        /// null), then the new user prompt. Returns null after logging when the HTTP call fails or
        /// the reply has no choices. Other exceptions are logged and rethrown.
        /// </summary>
        private static async Task<Tuple<string, int, int>> ProcessPrompt(string systemInstruction, string prompt, List<OpenAIMessage> conversation = null)
        {
            // The reply is capped at 4000 tokens.
            var request = new OpenAIRequest(gptModel, new[]
                {
                new OpenAIMessage("system", systemInstruction),
            }.Concat(conversation ?? new List<OpenAIMessage>()).Append(new OpenAIMessage("user", prompt)).ToArray(), 4000);


            string jsonRequest = JsonConvert.SerializeObject(request);

            // The upload and download handlers are replaced below, so the request body is the JSON
            // built above.
            UnityWebRequest webRequest = UnityWebRequest.Post(apiUrl, "POST");
            try
            {

                byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonRequest);
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                webRequest.SetRequestHeader("Content-Type", "application/json");
                webRequest.SetRequestHeader("Authorization", $"Bearer {apiKey}");

                // Send the request and wait for the response
                var operation = webRequest.SendWebRequest();
                // Polls the operation and yields between checks, so the caller is not blocked
                // while the request is in flight.
                while (!operation.isDone)
                {
                    await Task.Yield();
                }

                // Logs the error, status code and body together, so an HTTP failure can be
                // diagnosed from the log alone.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError("Error: " + webRequest.error);
                    Debug.LogError("Response Code: " + webRequest.responseCode);
                    Debug.LogError("Response: " + webRequest.downloadHandler.text);
                    return null;
                }

                OpenAIResponse response = JsonConvert.DeserializeObject<OpenAIResponse>(webRequest.downloadHandler.text);
                // Null, missing or empty choices are treated as a bad format instead of throwing.
                if (response != null && response.choices != null && response.choices.Count > 0)
                {
                    // Only the first choice is used, along with the token counts reported by the
                    // server for the whole request.
                    return new Tuple<string, int, int>(response.choices[0].message.content, response.usage.prompt_tokens, response.usage.completion_tokens);
                }
                else
                {
                    Debug.LogError("Error: Invalid response format");
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning(ex);
                throw;
            }
            finally
            {
                // Setting these before Dispose also disposes both handlers, including on the error
                // and exception paths.
                webRequest.disposeUploadHandlerOnDispose = true;
                webRequest.disposeDownloadHandlerOnDispose = true;
                webRequest.Dispose();
            }
        }

        // Function to calculate the total cost of tokens used
        public static float GetTokenCost(int inputTokens, int outputTokens)
        {
            // Example: 1000 input and 200 output tokens give 1000 × 0.000005 + 200 × 0.000015 =
            // 0.005 + 0.003 = 0.008 USD.
            float inputCost = inputTokens * costPerInputToken;
            float outputCost = outputTokens * costPerOutputToken;
            return inputCost + outputCost;
        }

        #region Nested Response Classes

        /// <summary>
        /// Field names match the JSON keys of the request, because Json.NET serializes them as
        /// written.
        /// </summary>
        [System.Serializable]
        private class OpenAIRequest
        {
            public string model;
            public OpenAIMessage[] messages;
            public int max_tokens;
            public int frequency_penalty;
            public int presence_penalty;
            /// <summary>
            /// Sent as integers, so only whole values can be expressed.
            /// </summary>
            public int temperature = 1;
            public int top_p = 1;

            public OpenAIRequest(string model, OpenAIMessage[] messages, int max_tokens)
            {
                this.model = model;
                this.messages = messages;
                this.max_tokens = max_tokens;
            }
        }

        [System.Serializable]
        private class OpenAIMessage
        {
            public string role;
            public string content;

            public OpenAIMessage(string role, string content)
            {
                this.role = role;
                this.content = content;
            }
        }
        [System.Serializable]
        private class MessageContent
        {
            public string text;
            public string type;

            public MessageContent(string text, string type)
            {
                this.text = text;
                this.type = type;
            }
        }

        /// <summary>
        /// Holds only the fields that are read: the reply choices and the token usage.
        /// </summary>
        [System.Serializable]
        private class OpenAIResponse
        {
            public List<Choice> choices;
            public Usage usage;
        }

        [System.Serializable]
        private class Choice
        {
            public Message message;
        }

        [System.Serializable]
        private class Message
        {
            public string content;
        }

        /// <summary>
        /// prompt_tokens counts every message sent, including the history, and completion_tokens
        /// counts the reply.
        /// </summary>
        [System.Serializable]
        private class Usage
        {
            public int prompt_tokens;
            public int completion_tokens;
        }

        #endregion
    }
}
