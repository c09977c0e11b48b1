/*
 * Data shared by the windows and services: the saved settings, history and vocabulary entries,
 * a translation result with its dictionary groups, the language list items and the clipboard
 * event payload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CornerTranslator
{
    /// <summary>
    /// Loaded and saved whole by SettingsService as JSON. Each initializer below is the value a
    /// fresh install gets, and System.Text.Json keeps it for any key the saved file lacks. The
    /// [JsonIgnore] aliases read and write the same property as the saved name, so a value is
    /// stored only once.
    /// </summary>
    public class AppSettings
    {
        public string SourceLang { get; set; } = "auto";
        public string TargetLang { get; set; } = "fa";
        /// <summary>The drop handler's name for TargetLang.</summary>
        [JsonIgnore]
        public string TargetLanguage { get => TargetLang; set => TargetLang = value; }
        public string LastForeignTarget { get; set; } = "en";
        public bool SmartAutoFlip { get; set; } = true;
        public bool AutoLanguageSwap { get; set; } = true;
        public bool UseSourceExpander { get; set; } = true;

        /// <summary>"Google" or "OpenAI" (MainWindow.EngineGoogle / EngineOpenAiCompatible).</summary>
        public string EngineMode { get; set; } = "Google";
        /// <summary>
        /// Alias of EngineMode that is kept out of the file. Setting Engine = "OpenAI" changes
        /// EngineMode, and EngineMode is what gets saved.
        /// </summary>
        [JsonIgnore]
        public string Engine { get => EngineMode; set => EngineMode = value; }
        public string ApiKey { get; set; } = "";
        [JsonIgnore]
        public string OpenAiApiKey { get => ApiKey; set => ApiKey = value; }
        public string AiModel { get; set; } = "gemini-2.5-flash";
        [JsonIgnore]
        public string OpenAiModel { get => AiModel; set => AiModel = value; }
        /// <summary>
        /// OpenAiPromptService.ChatAsync trims trailing slashes and then appends /chat/completions.
        /// A value with or without a final slash therefore reaches the same endpoint, whose path
        /// ends in /v1/chat/completions for this default.
        /// </summary>
        public string OpenAiBaseUrl { get; set; } = "https://api.openai.com/v1";
        /// <summary>"Natural", "Casual" or "Formal".</summary>
        public string AiTone { get; set; } = "Natural";
        public string LicenseKey { get; set; } = "";
        /// <summary>AI features follow the licence: open in a personal build or with Pro unlocked.</summary>
        [JsonIgnore]
        public bool EffectiveAllowsAi => !LicenseService.IsCommercialBuild || LicenseService.IsProUnlocked(this);

        public bool AlwaysOnTop { get; set; } = true;
        public bool StartCollapsed { get; set; }
        /// <summary>"TopLeft", "TopRight", "BottomLeft" or "BottomRight".</summary>
        public string CornerPosition { get; set; } = "BottomRight";
        /// <summary>
        /// The last saved window size; 420 by 560 is the size on first start.
        /// </summary>
        public double WindowWidth { get; set; } = 420;
        public double WindowHeight { get; set; } = 560;
        /// <summary>"CtrlAltT", "CtrlShiftT" or "None".</summary>
        public string HotkeyPreset { get; set; } = "CtrlAltT";

        public bool AutoTranslateSelection { get; set; } = true;
        public bool AutoWatchClipboard { get; set; }
        /// <summary>"SmartPill" or "ModifierOnly".</summary>
        public string HighlightMode { get; set; } = "SmartPill";
        public bool HoverToExpandPill { get; set; } = true;
        public string TranslateHighlightKey { get; set; } = "Alt";
        public string SaveVocabHighlightKey { get; set; } = "CtrlAlt";
        /// <summary>
        /// Starts as an empty list, so code can add to it even when the saved file has no such key.
        /// </summary>
        public List<string> ExcludedProcesses { get; set; } = new List<string>();

        public bool SlowSpeechMode { get; set; }
        public bool TtsMaleVoice { get; set; }
        public bool FlashcardAutoSpeak { get; set; } = true;
        /// <summary>
        /// Saved as a plain counter, while the day it belongs to is kept in DailyReviewDate, so the
        /// two must be updated together.
        /// </summary>
        public int DailyReviewCount { get; set; }
        /// <summary>Day (yyyy-MM-dd) that DailyReviewCount counts.</summary>
        public string DailyReviewDate { get; set; } = "";
        /// <summary>Ids of the vocabulary items whose cards were open when the window closed.</summary>
        public List<string> ActiveVocabWords { get; set; } = new List<string>();

        /// <summary>"Dark" or "Light".</summary>
        public string ThemePreset { get; set; } = "Dark";
        /// <summary>"Blue", "Violet", "Teal", "Rose" or "Amber".</summary>
        public string AccentPreset { get; set; } = "Blue";
        /// <summary>"Acrylic", "Mica" or "MicaAlt".</summary>
        public string GlassBackdrop { get; set; } = "Acrylic";
        public double GlassTintOpacity { get; set; } = 0.85;
        public string DismissedChangelogVersion { get; set; } = "";
    }

    /// <summary>
    /// One entry of the list saved as history.json. Timestamp is a plain string, so its format is
    /// whatever the writer puts there.
    /// </summary>
    public class HistoryItem
    {
        public string SourceText { get; set; } = "";
        public string TranslatedText { get; set; } = "";
        public string SourceLang { get; set; } = "";
        public string TargetLang { get; set; } = "";
        public string Timestamp { get; set; } = "";
    }

    public class VocabItem
    {
        /// <summary>
        /// Each new VocabItem gets a 32-hex-digit id, since the N format has no hyphens. When
        /// loading, the deserializer overwrites it with the saved Id. Only entries whose JSON lacks
        /// Id receive a fresh one, and a different one on every load.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Word { get; set; } = "";
        public string Meaning { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Example { get; set; } = "";
        public string Language { get; set; } = "";
        public string TargetLanguage { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public bool Mastered { get; set; }
        public int ReviewCount { get; set; }
        /// <summary>
        /// Unlike the other strings it defaults to null instead of an empty string, so a missing
        /// value stays null rather than empty.
        /// </summary>
        public string? NextReviewAt { get; set; }
    }

    /// <summary>
    /// Shared shape for TranslationResult.Dictionary and Definitions: a part-of-speech label with
    /// its meanings in order.
    /// </summary>
    public class DictionaryGroup
    {
        public string PartOfSpeech { get; set; } = "";
        public List<string> Meanings { get; set; } = new List<string>();
    }

    /// <summary>
    /// Every string and every list starts empty. A failed result (Success false, ErrorMessage set)
    /// can therefore be read without null checks.
    /// </summary>
    public class TranslationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = "";
        public string TranslatedText { get; set; } = "";
        public string DetectedSourceLang { get; set; } = "";
        public string DetectedSourceLabel { get; set; } = "";
        public string EffectiveTargetLang { get; set; } = "";
        public bool IsRtl { get; set; }
        public string EngineUsed { get; set; } = "";
        public bool IsFromCache { get; set; }
        public long LatencyMs { get; set; }
        public string GrammarNote { get; set; } = "";
        public string Transliteration { get; set; } = "";
        public string BackTranslation { get; set; } = "";
        public List<string> Alternatives { get; set; } = new List<string>();
        public List<DictionaryGroup> Dictionary { get; set; } = new List<DictionaryGroup>();
        public List<DictionaryGroup> Definitions { get; set; } = new List<DictionaryGroup>();
        public List<string> Examples { get; set; } = new List<string>();
        public string AudioUrl { get; set; } = "";
        public string USPhonetic { get; set; } = "";
        public string UKPhonetic { get; set; } = "";
        public string USAudioUrl { get; set; } = "";
        public string UKAudioUrl { get; set; } = "";
    }

    public class LanguageItem
    {
        public string Code { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    /// <summary>
    /// Carries no data beyond EventArgs, so subscribers learn only that a capture happened.
    /// </summary>
    public class ClipboardCapturedEventArgs : EventArgs
    {
    }
}
