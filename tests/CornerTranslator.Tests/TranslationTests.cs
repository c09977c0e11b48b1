/*
 * End-to-end tests that send TranslationService requests to a local StubServer rather than a real
 * backend. xUnit builds a new class instance for each test, so each test gets its own stub, and
 * the constructor points CORNER_TRANSLATE_URL at it. The AI tests instead route through the stub's
 * /v1 path via settings built by Ai(). Parallel runs are off for the whole assembly because these
 * tests and TempHome change process-wide environment variables.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CornerTranslator.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CornerTranslator.Tests
{
    public sealed class TranslationTests : IDisposable
    {
        /// <summary>
        /// Each test's own stub keeps its request counter and failure switch separate from other
        /// tests.
        /// </summary>
        private readonly StubServer _stub = new StubServer();

        public TranslationTests()
        {
            // The default engine reads this URL at request time, as the unreachable-server test
            // shows by changing it mid-test; the next test's constructor sets it back.
            Environment.SetEnvironmentVariable("CORNER_TRANSLATE_URL", _stub.Url);
        }

        public void Dispose() => _stub.Dispose();

        /// <summary>
        /// Selects the OpenAI-style engine against the stub; the model name later shows up as
        /// LastRouteLabel.
        /// </summary>
        private AppSettings Ai() => new AppSettings { EngineMode = TranslationService.EngineOpenAi, OpenAiBaseUrl = _stub.Url + "/v1", AiModel = "stub-model" };

        [Fact]
        public async Task English_text_is_translated_to_Persian_and_cached()
        {
            var translator = new TranslationService();
            var res = await translator.TranslateAsync("Hello world", "auto", "fa", new AppSettings(), CancellationToken.None);
            // The second identical call must come from the cache: one cache entry and just one
            // request reach the stub.
            var again = await translator.TranslateAsync("Hello world", "auto", "fa", new AppSettings(), CancellationToken.None);

            Assert.True(res.Success);
            Assert.Equal("سلام دنیا", res.TranslatedText);
            Assert.Equal("slam dnya", res.Transliteration);
            Assert.Equal("en", res.DetectedSourceLang);
            // IsRtl follows the effective target, here Persian.
            Assert.True(res.IsRtl);
            Assert.True(again.IsFromCache);
            Assert.Equal(1, translator.CacheCount);
            Assert.Equal(1, _stub.Requests);
        }

        [Fact]
        public async Task Persian_text_flips_to_the_last_foreign_target()
        {
            // Persian input with a Persian target flips the target to the last foreign language
            // used, so the result is German and left-to-right.
            var settings = new AppSettings { LastForeignTarget = "de" };
            var res = await new TranslationService().TranslateAsync("کتاب خوب", "auto", "fa", settings, CancellationToken.None);

            Assert.Equal("buch gut", res.TranslatedText);
            Assert.Equal("de", res.EffectiveTargetLang);
            Assert.False(res.IsRtl);
        }

        [Fact]
        public async Task Free_tier_sends_colloquial_persian_unexpanded()
        {
            var translator = new TranslationService();
            // With default settings the colloquial text goes out unexpanded, so the echoed result
            // matches the input and no expansion characters are counted.
            var res = await translator.TranslateAsync("چشم، الان میام", "auto", "en", new AppSettings(), CancellationToken.None);

            Assert.Equal("چشم، الان میام", res.TranslatedText);
            Assert.Equal(0, translator.LastExpansionAddedChars);
        }

        [Fact]
        public async Task Same_language_on_both_sides_flips_by_script()
        {
            // When source and target are equal, the target is picked by script: Latin text goes to
            // Persian, Persian text to LastForeignTarget.
            var res = await new TranslationService().TranslateAsync("good book", "en", "en", new AppSettings(), CancellationToken.None);
            Assert.Equal("fa", res.EffectiveTargetLang);
            Assert.Equal("خوب کتاب", res.TranslatedText);
            var fa = await new TranslationService().TranslateAsync("کتاب خوب", "fa", "fa", new AppSettings { LastForeignTarget = "de" }, CancellationToken.None);
            Assert.Equal("de", fa.EffectiveTargetLang);
        }

        [Fact]
        public async Task Known_Persian_idiom_is_answered_without_the_server()
        {
            var settings = new AppSettings { AiTone = "Casual" };
            // The idiom engine answers in Casual tone without any request reaching the stub.
            var res = await new TranslationService().TranslateAsync("عالیه", "fa", "en", settings, CancellationToken.None);

            Assert.Equal("Persian Smart Engine", res.EngineUsed);
            Assert.Equal("Awesome!", res.TranslatedText);
            Assert.Equal(0, _stub.Requests);
        }

        [Fact]
        public async Task Ai_engine_translates_through_the_chat_endpoint()
        {
            var translator = new TranslationService();
            var res = await translator.TranslateAsync("Good morning", "en", "de", Ai(), CancellationToken.None);

            Assert.Equal("Gut morgen", res.TranslatedText);
            // On the AI route the label is the configured model name.
            Assert.Equal("stub-model", translator.LastRouteLabel);
        }

        [Fact]
        public async Task Server_errors_are_reported_and_not_cached()
        {
            // Every stub reply now fails with HTTP 500.
            _stub.FailWithStatus = 500;
            var translator = new TranslationService();
            var google = await translator.TranslateAsync("hello", "en", "fa", new AppSettings(), CancellationToken.None);
            var ai = await translator.TranslateAsync("hello", "en", "fa", Ai(), CancellationToken.None);
            // Whitespace-only input also fails; none of the three failures may be cached.
            var empty = await translator.TranslateAsync("  ", "en", "fa", new AppSettings(), CancellationToken.None);

            Assert.False(google.Success);
            Assert.Equal("HTTP 500", google.ErrorMessage);
            Assert.False(ai.Success);
            Assert.NotEmpty(ai.ErrorMessage);
            Assert.False(empty.Success);
            Assert.Equal(0, translator.CacheCount);
        }

        [Fact]
        public async Task Unreachable_server_gives_an_error_and_cancellation_throws()
        {
            var translator = new TranslationService();
            // Nothing is expected to listen on port 1, so the connection fails and must come back
            // as an error result rather than an exception.
            Environment.SetEnvironmentVariable("CORNER_TRANSLATE_URL", "http://127.0.0.1:1");
            var res = await translator.TranslateAsync("hello", "en", "fa", new AppSettings(), CancellationToken.None);
            Assert.False(res.Success);
            Assert.NotEmpty(res.ErrorMessage);

            // An already-cancelled token must throw rather than return an error result; ThrowsAny
            // also accepts TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                translator.TranslateAsync("world", "en", "fa", new AppSettings(), new CancellationToken(true)));
        }

        [Fact]
        public async Task Polish_and_back_translation_read_the_ai_json_replies()
        {
            using var http = new System.Net.Http.HttpClient();
            // An empty API key is passed, so the stub must accept requests without one.
            var polish = await OpenAiPromptService.PolishWritingAsync(http, _stub.Url + "/v1", "", "m", "src", "the the book is good", "Formal", CancellationToken.None);
            var back = await OpenAiPromptService.TranslateBackAsync(http, _stub.Url + "/v1", "", "m", "سلام دنیا", "fa", "en", CancellationToken.None);
            // A base URL that does not reach the chat endpoint yields null instead of throwing.
            var missing = await OpenAiPromptService.TranslateBackAsync(http, _stub.Url + "/nowhere", "", "m", "سلام", "fa", "en", CancellationToken.None);

            Assert.Equal(("the the book is good", true, "The book is good."), polish!.Value);
            Assert.Equal(("hello world", false), back!.Value);
            Assert.Null(missing);
        }

        [Fact]
        public async Task Engine_test_uses_the_saved_settings_and_throws_when_they_fail()
        {
            // TempHome isolates the saved settings that this overload loads from disk instead of
            // taking them as an argument.
            using var home = new TempHome();
            SettingsService.SaveSettings(Ai());
            var translator = new TranslationService();
            var res = await translator.TranslateAsync("hello", SourceLanguages.EnglishSource, SourceLanguages.PersianSource, false, CancellationToken.None);

            Assert.Equal("سلام", res.TranslatedText);
            Assert.Equal("stub-model", translator.LastRouteLabel);

            // Once the saved base URL no longer reaches the endpoint, this overload throws an
            // InvalidOperationException with a fixed Persian message instead of returning an error
            // result.
            var moved = Ai();
            moved.OpenAiBaseUrl = _stub.Url + "/nowhere";
            SettingsService.SaveSettings(moved);
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                translator.TranslateAsync("hello", SourceLanguages.EnglishSource, SourceLanguages.PersianSource, false, CancellationToken.None));
            Assert.Equal("پاسخی از موتور هوش مصنوعی نرسید", ex.Message);
        }
    }
}
