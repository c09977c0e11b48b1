/*
 * Unit tests for the pure rules of the translator: settings and vocabulary persistence, CSV
 * export, licence checks, script and URL detection, LanguageTool fix merging, language lookups and
 * the Persian idiom engine. The tests that touch disk wrap themselves in TempHome, so saved files
 * land in a throwaway folder and the real user config is never read or written. The other tests
 * call static helpers directly and need no setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace CornerTranslator.Tests
{
    /// <summary>Points ApplicationData at a fresh folder for one test.</summary>
    public sealed class TempHome : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value from
        /// before the override; a null here makes Dispose remove the variable again.
        /// </summary>
        private readonly string? _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// CreateTempSubdirectory gives a new uniquely named folder per instance, so tests never
        /// see each other's files.
        /// </summary>
        public string Dir { get; } = Directory.CreateTempSubdirectory("ct-tests").FullName;
        public TempHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
            // Recursive delete removes whatever the test saved, including nested folders.
            Directory.Delete(Dir, true);
        }
    }

    public class RuleTests
    {
        [Fact]
        public void Settings_history_and_vocabulary_round_trip_and_default_when_missing()
        {
            using var home = new TempHome();
            // With no saved file yet, the loaders are expected to fall back to defaults: target
            // "fa" and an empty history.
            Assert.Equal("fa", SettingsService.LoadSettings().TargetLang);
            Assert.Empty(SettingsService.LoadHistory());

            SettingsService.SaveSettings(new AppSettings { TargetLanguage = "de", ExcludedProcesses = { "notepad" } });
            // The Persian text checks that the saved history keeps non-Latin characters intact.
            SettingsService.SaveHistory(new List<HistoryItem> { new HistoryItem { SourceText = "hello", TranslatedText = "سلام" } });
            SettingsService.SaveVocab(new List<VocabItem> { new VocabItem { Word = "book", Mastered = true } });

            var settings = SettingsService.LoadSettings();
            Assert.Equal("de", settings.TargetLang);
            Assert.Equal(new[] { "notepad" }, settings.ExcludedProcesses);
            Assert.Equal("سلام", SettingsService.LoadHistory()[0].TranslatedText);
            Assert.True(SettingsService.LoadVocab()[0].Mastered);
        }

        [Fact]
        public void Vocabulary_export_quotes_fields_and_keeps_persian()
        {
            using var home = new TempHome();
            string path = Path.Combine(home.Dir, "v.csv");
            // The word holds embedded quotes and the meaning holds a comma, the two cases that
            // break naive CSV.
            SettingsService.ExportVocabCsv(new List<VocabItem> { new VocabItem { Word = "say \"hi\"", Meaning = "سلام, درود" } }, path);

            byte[] bytes = File.ReadAllBytes(path);
            // The first three bytes must be the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            // Rows are split on CRLF, and index 1 is read, so one line (a header) is expected
            // before the first data row.
            string[] lines = File.ReadAllText(path, Encoding.UTF8).Split("\r\n");
            // Every field is quoted and inner quotes are doubled: say "hi" becomes "say ""hi""",
            // while the comma stays inside its quoted field and the trailing comma shows more
            // columns follow.
            Assert.StartsWith("\"say \"\"hi\"\"\",\"سلام, درود\",", lines[1]);
        }

        [Fact]
        public void Licence_refuses_every_key_and_keeps_ai_locked()
        {
            // Even a key shaped like a PRO key is refused, and any stored key leaves both Pro and
            // AI locked.
            Assert.False(LicenseService.ValidateKey("PRO-1234-5678"));
            var settings = new AppSettings { LicenseKey = "anything" };
            Assert.False(LicenseService.IsProUnlocked(settings));
            Assert.False(settings.EffectiveAllowsAi);
        }

        [Fact]
        public void Script_and_url_checks()
        {
            // With four Persian letters against two Latin ones the text counts as mostly Persian;
            // against five Latin letters it does not, and empty text is never Persian.
            Assert.True(TranslationService.IsMostlyPersianOrArabic("سلام hi"));
            Assert.False(TranslationService.IsMostlyPersianOrArabic("hello سلام"));
            Assert.False(TranslationService.IsMostlyPersianOrArabic(""));
            Assert.True(TranslationService.ContainsUrl("see www.example.org now"));
            Assert.False(TranslationService.ContainsUrl("file.txt"));
            Assert.True(LanguageDetector.ContainsCyrillic("Привет"));
        }

        [Fact]
        public void LanguageTool_fixes_apply_last_first_and_skip_overlaps()
        {
            // Trace on "the bok bok is": the fixes apply from the highest offset down, so earlier
            // offsets stay valid; offset 12 has no replacement and is left, offset 4 length 7
            // turns "bok bok" into "book", offset 2 length 3 overlaps that span and is skipped,
            // offset 0 capitalises, giving "The book is".
            string json = "{\"matches\":[{\"offset\":0,\"length\":1,\"replacements\":[{\"value\":\"T\"}]}," +
                          "{\"offset\":4,\"length\":7,\"replacements\":[{\"value\":\"book\"}]}," +
                          "{\"offset\":2,\"length\":3,\"replacements\":[{\"value\":\"X\"}]}," +
                          "{\"offset\":12,\"length\":2,\"replacements\":[]}]}";
            Assert.Equal("The book is", TranslationService.ApplyLanguageToolFixes("the bok bok is", json));
            // A reply without matches leaves the text unchanged.
            Assert.Equal("same", TranslationService.ApplyLanguageToolFixes("same", "{}"));
        }

        [Fact]
        public void Targets_and_display_names()
        {
            // Codes are compared case-insensitively, and "auto" is valid only as a source.
            Assert.True(SupportedLanguages.IsValidTarget("DE"));
            Assert.False(SupportedLanguages.IsValidTarget("auto"));
            // An unknown code comes back upper-cased, and blank input gives an empty name.
            Assert.Equal("XX", SupportedLanguages.GetDisplayName("xx"));
            Assert.Equal("", SupportedLanguages.GetDisplayName(" "));
            Assert.True(SupportedLanguages.IsRtlLanguage("AR"));
        }

        [Fact]
        public void Persian_idioms_need_a_whole_match_and_an_english_or_german_target()
        {
            // A known idiom is answered directly only for an en or de target, and only when the
            // whole input matches it.
            Assert.Null(PersianEngine.TryBuildDirectMatch("عالیه", "fr", "Natural"));
            Assert.Null(PersianEngine.TryBuildDirectMatch("عالیه علی", "en", "Natural"));
            // Target and tone are both accepted in any case, and the target is normalised to lower
            // case.
            var formal = PersianEngine.TryBuildDirectMatch("عالیه", "EN", "formal");
            Assert.Equal("en", formal.EffectiveTargetLang);
            // The main translation is never repeated among the alternatives.
            Assert.DoesNotContain(formal.TranslatedText, formal.Alternatives);
            // Before machine translation the colloquial phrase gets a fixed polite prefix in
            // Natural tone, while Formal tone rewrites the second clause into the fuller form
            // shown.
            Assert.StartsWith("حتماً، با کمال میل،", PersianEngine.PreparePersianForMachineTranslation("چشم، الان میام", "Natural"));
            Assert.Equal("ممنونم، لطفاً صبر بفرمایید", PersianEngine.PreparePersianForMachineTranslation("ممنونم، صبر کن", "Formal"));
        }
    }
}
