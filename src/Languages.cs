/*
 * Language tables and script checks: the source list and extra targets the UI offers, display
 * names, right-to-left codes, script detection for the writing checker, and the coaching lines
 * the polish view appends when no AI correction is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CornerTranslator
{
    public static class SourceLanguages
    {
        public const string EnglishSource = "en";
        public const string FaSource = "fa";
        public const string PersianSource = "fa";
    }

    public static class SupportedLanguages
    {
        public static readonly List<LanguageItem> SourceLanguages = new List<LanguageItem>
        {
            new LanguageItem { Code = "auto", DisplayName = "تشخیص خودکار" },
            new LanguageItem { Code = "en", DisplayName = "انگلیسی" },
            new LanguageItem { Code = "de", DisplayName = "آلمانی" },
            new LanguageItem { Code = "fa", DisplayName = "فارسی" },
            new LanguageItem { Code = "fr", DisplayName = "فرانسوی" },
            new LanguageItem { Code = "ar", DisplayName = "عربی" },
        };

        /// <summary>Targets beyond the fa / en / de pills, offered in the ▾ menus.</summary>
        public static readonly List<LanguageItem> ExtraTargetLanguages = new List<LanguageItem>
        {
            new LanguageItem { Code = "fr", DisplayName = "فرانسوی" },
            new LanguageItem { Code = "es", DisplayName = "اسپانیایی" },
            new LanguageItem { Code = "it", DisplayName = "ایتالیایی" },
            new LanguageItem { Code = "tr", DisplayName = "ترکی" },
            new LanguageItem { Code = "ar", DisplayName = "عربی" },
            new LanguageItem { Code = "ru", DisplayName = "روسی" },
        };

        private static readonly string[] MainTargets = { "fa", "en", "de" };
        private static readonly string[] RtlCodes = { "fa", "ar", "he", "ur" };

        /// <summary>The Persian name of a code, the upper-cased code when unknown, "" for blank.</summary>
        public static string GetDisplayName(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";
            var item = SourceLanguages.Concat(ExtraTargetLanguages).FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
            return item != null ? item.DisplayName : code.ToUpperInvariant();
        }

        public static bool IsRtlLanguage(string code) => RtlCodes.Contains((code ?? "").ToLowerInvariant());

        /// <summary>True for fa, en, de and the extra targets; "auto", blank and unknown codes are not targets.</summary>
        public static bool IsValidTarget(string code)
        {
            string c = (code ?? "").ToLowerInvariant();
            return MainTargets.Contains(c) || ExtraTargetLanguages.Any(l => l.Code == c);
        }
    }

    public static class LanguageDetector
    {
        /// <summary>Arabic-script letters, which Persian text is written in.</summary>
        public static bool ContainsPersian(string text) => (text ?? "").Any(ch => ch >= '\u0600' && ch <= '\u06FF' || ch >= '\uFB50' && ch <= '\uFEFF');

        public static bool ContainsCyrillic(string text) => (text ?? "").Any(ch => ch >= '\u0400' && ch <= '\u04FF');
    }

    public static class EnglishLexiconService
    {
        public record CoachingSentence(string En, string Fa);

        private static readonly CoachingSentence[] Sentences =
        {
            new CoachingSentence("Tip: read it aloud once to check the rhythm.", "نکته: یک بار بلند بخوانید تا آهنگ جمله را بسنجید."),
            new CoachingSentence("Tip: shorter sentences are easier to follow.", "نکته: جمله‌های کوتاه‌تر راحت‌تر فهمیده می‌شوند."),
            new CoachingSentence("Tip: prefer active verbs over passive ones.", "نکته: فعل معلوم را به مجهول ترجیح دهید."),
        };

        /// <summary>One coaching line, changing from day to day.</summary>
        public static CoachingSentence GetCoachingSentence() => Sentences[DateTime.Today.DayOfYear % Sentences.Length];
    }
}
