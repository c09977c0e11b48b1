/*
 * Keeps settings, history and vocabulary as JSON files in the app's folder under the user's
 * application data. A missing or unreadable file loads defaults or an empty list. Also writes the
 * vocabulary CSV export and the current user's autostart entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace CornerTranslator
{
    public static class SettingsService
    {
        private const string AppName = "CornerTranslator";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);

        public static AppSettings LoadSettings() => Load<AppSettings>("settings.json") ?? new AppSettings();
        public static void SaveSettings(AppSettings settings) => Save("settings.json", settings);
        public static List<HistoryItem> LoadHistory() => Load<List<HistoryItem>>("history.json") ?? new List<HistoryItem>();
        public static void SaveHistory(List<HistoryItem> history) => Save("history.json", history);
        public static List<VocabItem> LoadVocab() => Load<List<VocabItem>>("vocab.json") ?? new List<VocabItem>();
        public static void SaveVocab(List<VocabItem> vocab) => Save("vocab.json", vocab);

        private static T? Load<T>(string fileName) where T : class
        {
            try
            {
                string path = Path.Combine(DataDirectory, fileName);
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : null;
            }
            catch { return null; }
        }

        private static void Save<T>(string fileName, T value)
        {
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(Path.Combine(DataDirectory, fileName), JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
        }

        /// <summary>UTF-8 with a byte order mark, so spreadsheet programs read the Persian text.</summary>
        public static void ExportVocabCsv(List<VocabItem> items, string path)
        {
            var sb = new StringBuilder("Word,Meaning,Language,TargetLanguage,Notes,Example,Mastered,ReviewCount,CreatedAt\r\n");
            foreach (var v in items)
            {
                var fields = new[] { v.Word, v.Meaning, v.Language, v.TargetLanguage, v.Notes, v.Example, v.Mastered ? "yes" : "no", v.ReviewCount.ToString(), v.CreatedAt };
                sb.Append(string.Join(",", fields.Select(CsvField))).Append("\r\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        private static string CsvField(string? value)
        {
            string s = value ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>Adds or removes the app under the current user's Run key.</summary>
        public static void SetAutoStart(bool enabled, string exePath)
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled) key.SetValue(AppName, "\"" + exePath + "\"");
            else key.DeleteValue(AppName, false);
        }
    }
}
