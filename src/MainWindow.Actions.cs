/*
 * Copies the settings panel's controls into the shared _settings object, saves it through
 * SettingsService, and then reapplies everything that depends on it: theme, window glass, popup
 * and pill backdrops, the selection watcher, autostart, the global hotkey, the indicators and the
 * corner position. License display and activation read LicenseService and save an accepted key
 * through the same SettingsService call. ShowToast and ExitApplication are small helpers used by
 * the rest of the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CornerTranslator
{
    public partial class MainWindow
    {
        #region Settings Actions
        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // A null SelectedValue leaves the stored setting as it was instead of clearing it, and
            // the other combo boxes below work the same way.
            if (_cmbHighlightMode.SelectedValue != null)
                _settings.HighlightMode = _cmbHighlightMode.SelectedValue.ToString();
            // IsChecked is a nullable bool, so comparing it with true turns an indeterminate
            // (null) state into false.
            _settings.HoverToExpandPill = _chkHoverExpandPill.IsChecked == true;
            if (_cmbCornerPos.SelectedValue != null)
                _settings.CornerPosition = _cmbCornerPos.SelectedValue.ToString();
            if (_cmbHotkey.SelectedValue != null)
                _settings.HotkeyPreset = _cmbHotkey.SelectedValue.ToString();

            if (_cmbTranslateHighlightKey.SelectedValue != null)
                _settings.TranslateHighlightKey = _cmbTranslateHighlightKey.SelectedValue.ToString();
            if (_cmbSaveVocabHighlightKey.SelectedValue != null)
                _settings.SaveVocabHighlightKey = _cmbSaveVocabHighlightKey.SelectedValue.ToString();

            // Normalize: two functions always need two DIFFERENT keys.
            if (string.Equals(_settings.TranslateHighlightKey, _settings.SaveVocabHighlightKey, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case. If both keys are "CtrlAlt", save-vocab becomes
                // "AltShift". If both are any other value, for example "AltShift", save-vocab
                // becomes "CtrlAlt", so the two keys always differ after this step.
                _settings.SaveVocabHighlightKey = string.Equals(_settings.TranslateHighlightKey, "CtrlAlt", StringComparison.OrdinalIgnoreCase)
                    ? "AltShift"
                    : "CtrlAlt";
            }

            // کدورت شیشه را مستقیم از روی اسلایدر (مقدار واقعی) بخوان، نه هیچ ضرب ثابتی.
            _settings.GlassTintOpacity = _sldGlassTint.Value;
            _settings.SmartAutoFlip = _chkSmartFlip.IsChecked == true;
            _settings.AutoTranslateSelection = _chkAutoSelection.IsChecked == true;
            _settings.AutoWatchClipboard = _chkAutoWatch.IsChecked == true;
            _settings.SlowSpeechMode = _chkSlowSpeech.IsChecked == true;
            _settings.FlashcardAutoSpeak = _chkFlashAutoSpeakSetting.IsChecked == true;
            _settings.StartCollapsed = _chkStartCollapsed.IsChecked == true;

            if (_cmbEngine.SelectedValue != null)
                _settings.EngineMode = _cmbEngine.SelectedValue.ToString();
            _settings.ApiKey = _txtApiKey.Text != null ? _txtApiKey.Text.Trim() : "";
            // The fallback model name is used only when Text is null. An empty text box stores an
            // empty string.
            _settings.AiModel = _txtAiModel.Text != null ? _txtAiModel.Text.Trim() : "gemini-2.5-flash";
            _settings.OpenAiBaseUrl = _txtOpenAiBase.Text != null ? _txtOpenAiBase.Text.Trim() : "https://api.openai.com/v1";
            if (_cmbAiTone.SelectedValue != null)
                _settings.AiTone = _cmbAiTone.SelectedValue.ToString();

            // Saving comes before the apply steps, so the new values are already persisted even if
            // a later step throws.
            SettingsService.SaveSettings(_settings);
            ThemeManager.ApplyTheme(_settings);
            ThemeManager.ApplyDwmToWindow(this, _settings);

            // The null-conditional calls skip the popup or pill when it has not been created yet.
            _selectionPopup?.RefreshGlassBackdrop();
            _floatingPill?.RefreshGlassBackdrop();

            // The watcher configuration is applied first, and then its enabled state is set from
            // AutoTranslateSelection.
            ApplyWatcherConfig();
            _selectionWatcher.SetEnabled(_settings.AutoTranslateSelection);

            // The running program's own path is the one passed to the autostart setting.
            var exePath = Environment.ProcessPath;
            SettingsService.SetAutoStart(_chkAutoStart.IsChecked == true, exePath);

            // The hotkey is registered again so that a changed HotkeyPreset takes effect without a
            // restart.
            RegisterGlobalHotkey();

            UpdateSmartFlipVisual();
            UpdateWatchIndicators();
            UpdateEngineBadge();
            UpdateMainSlowVisual();
            SnapToCorner();

            _settingsOverlay.Visibility = Visibility.Collapsed;
            UpdateHeaderTabsVisual();

            ShowToast("✓ تنظیمات ذخیره و اعمال شد", "Glass_Success");
        }

        private void UpdateLicenseStatusVisual()
        {
            if (_lblLicenseStatus == null) return;
            // In a non-commercial build the full-version status is shown whatever key is stored.
            if (!LicenseService.IsCommercialBuild)
            {
                _lblLicenseStatus.Text = "وضعیت: نسخه کامل شخصی (تمام امکانات باز است)";
                _lblLicenseStatus.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Success");
                return;
            }
            if (LicenseService.IsProUnlocked(_settings))
            {
                _lblLicenseStatus.Text = "وضعیت: نسخه Pro فعال\u200Cشده روی این سیستم ✓";
                _lblLicenseStatus.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Success");
                return;
            }
            // The free-tier word limit shown here is the literal 20 formatted into the message.
            _lblLicenseStatus.Text = string.Format("وضعیت: نسخه رایگان (حداکثر {0} لغت) — برای باز شدن همه امکانات کد Pro بزنید", 20);
            _lblLicenseStatus.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Amber");
        }

        private void BtnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // A missing text box or null text becomes an empty key, which still goes through
            // ValidateKey.
            string key = _txtLicenseKey != null && _txtLicenseKey.Text != null ? _txtLicenseKey.Text.Trim() : "";
            if (LicenseService.ValidateKey(key))
            {
                // The key is stored and saved only after it validates. A rejected key changes
                // neither _settings nor the saved file.
                _settings.LicenseKey = key;
                SettingsService.SaveSettings(_settings);
                UpdateLicenseStatusVisual();
                ShowToast("نسخه Pro با موفقیت فعال شد ✓", "Glass_Success");
            }
            else
            {
                _lblLicenseStatus.Text = "کد لایسنس برای این شناسه دستگاه معتبر نیست";
                _lblLicenseStatus.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Amber");
            }
        }
        #endregion

        private void ShowToast(string msg, string colorKey)
        {
            // Passes the shared toast border, text block and timer to UiEffects, which handles the
            // display.
            UiEffects.ShowGlassToast(_toastBorder, _toastText, _toastTimer, msg, colorKey);
        }

        private void ExitApplication()
        {
            // The flag is set before Close and Shutdown run.
            _isShuttingDown = true;
            Close();
            Application.Current.Shutdown();
        }
    }
}
