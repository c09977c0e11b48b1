/*
 * Gathers text from a selection, the clipboard or a screen snip and sends it to translation.
 * Hotkey and clipboard text goes through the selection watcher or a retrying clipboard read. That
 * text is trimmed, capped at 4000 characters and passed to TranslateExternalTextAsync, which fills
 * the source box and translates with history saved. The snip button instead translates the
 * captured text and pastes the result back into the window that was in front when it was clicked.
 * OCR results and pill clicks open the selection popup, and _lastClipboardText keeps clipboard
 * repeats from being translated twice.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Text;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;

namespace CornerTranslator
{
    public partial class MainWindow : Window
    {
        private async void OnImageSnipClick(object sender, RoutedEventArgs e)
        {
            // The foreground window is read before the awaited capture, so the paste later targets
            // the window that was active at click time.
            nint foregroundHwnd = Win32Interop.GetForegroundWindow();
            string? captured = await _selectionWatcher.CaptureSelectionTextOnlyAsync(allowSelectAllFallback: false);
            if (!string.IsNullOrWhiteSpace(captured))
            {
                await TranslateAndReplaceInWindowAsync(captured, foregroundHwnd);
            }
        }

        private async void OnPillHotkeyTriggered(object? sender, EventArgs e)
        {
            // While the popup is visible, the hotkey calls SaveCurrentToVocab on it and returns,
            // so a second press does not capture a new selection.
            if (_selectionPopup is not null && _selectionPopup.IsVisible)
            {
                _selectionPopup.SaveCurrentToVocab(true);
                return;
            }

            await _selectionWatcher.CaptureCurrentSelectionAsync(saveToVocab: true);
        }

        private async void OnTranslateHotkeyTriggered(object? sender, EventArgs e)
        {
            // The selection is tried first with clipboard side effects allowed; if it gives null
            // or whitespace, the current clipboard text is used instead.
            string? text = await _selectionWatcher.CaptureSelectionTextOnlyAsync(allowSelectAllFallback: false);
            if (string.IsNullOrWhiteSpace(text))
            {
                text = await TryReadClipboardTextAsync();
            }
            if (string.IsNullOrWhiteSpace(text)) return;

            string trimmed = text.Trim();
            // Text longer than 4000 characters after trimming is dropped with no feedback, so 4001
            // characters simply returns.
            if (trimmed.Length > 4000) return;

            await TranslateExternalTextAsync(trimmed);
        }

        private async void PerformSnippingOcrAsync(System.Drawing.Bitmap? cropped, Win32Interop.POINT anchorPt)
        {
            // The snipping flag is cleared before any awaited work, so it resets even when OCR
            // later throws.
            _isSnippingActive = false;
            try
            {
                // The using block disposes the cropped bitmap after OCR and the popup call finish,
                // whichever branch runs.
                using (cropped)
                {
                    // تشخیص متن (OCR) با سرویس آماده:
                    var ocrResult = await OcrService.RecognizeAsync(cropped, _settings, _translator, CancellationToken.None);

                    if (ocrResult.Success && !string.IsNullOrWhiteSpace(ocrResult.Text))
                    {
                        await _selectionPopup.ShowForSelectionAsync(ocrResult.Text, anchorPt, IntPtr.Zero, false, ocrResult.EngineLabel);
                    }
                    else
                    {
                        RestoreAndFocus();
                        // The status line shows the OCR error message when one is given, otherwise
                        // a fixed fallback text, and the amber resource colours both status and
                        // toast.
                        _lblStatus.Text = string.IsNullOrEmpty(ocrResult.ErrorMessage) ? "متنی روی تصویر پیدا نشد" : ocrResult.ErrorMessage;
                        _lblStatus.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Amber");
                        ShowToast("متنی در کادر تشخیص داده نشد", "Glass_Amber");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowToast("خطا در OCR: " + ex.Message, "Glass_Amber");
            }
        }

        private async void HandlePillClickAsync(string text, Win32Interop.POINT cursorPt, nint sourceHwnd, bool saveToVocab)
        {
            // The popup opens only when auto-translate is on or the click asked for a vocabulary
            // save; otherwise the click does nothing and the pill stays.
            if (_settings.AutoTranslateSelection || saveToVocab)
            {
                _floatingPill.HidePill();
                await _selectionPopup.ShowForSelectionAsync(text, cursorPt, sourceHwnd, saveToVocab, null);
            }
        }

        private async void OnClipboardCaptured(object? sender, ClipboardCapturedEventArgs e)
        {
            if (!_settings.AutoWatchClipboard) return;
            // Clipboard changes are skipped while the watcher's SuppressClipboardEvents flag is
            // set.
            if (_selectionWatcher != null && _selectionWatcher.SuppressClipboardEvents) return;

            string? text = await TryReadClipboardTextAsync();
            if (string.IsNullOrWhiteSpace(text)) return;

            string trimmed = text.Trim();
            if (trimmed.Length > 4000) return;
            // Ordinal comparisons against the last self-copied and last handled text skip repeats,
            // so copying the same word twice translates it once.
            if (string.Equals(trimmed, _lastSelfCopiedText, StringComparison.Ordinal)) return;
            if (string.Equals(trimmed, _lastClipboardText, StringComparison.Ordinal)) return;

            // Ignore a bare link
            if (!trimmed.Contains(" ") && (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                return;

            // The text is remembered only after passing every filter, so a rejected link does not
            // replace the last handled text.
            _lastClipboardText = trimmed;
            await TranslateExternalTextAsync(trimmed);
        }

        private async Task TranslateAndReplaceInWindowAsync(string? sourceText, nint targetHwnd)
        {
            if (string.IsNullOrWhiteSpace(sourceText)) return;

            try
            {
                // A new settings object is built with SmartAutoFlip on and only the engine, key,
                // model, base URL, tone and last foreign target copied; other fields keep their
                // defaults.
                var api = new AppSettings 
                { 
                    SmartAutoFlip = true,
                    LastForeignTarget = _settings.LastForeignTarget,
                    EngineMode = _settings.EngineMode,
                    ApiKey = _settings.ApiKey,
                    AiModel = _settings.AiModel,
                    OpenAiBaseUrl = _settings.OpenAiBaseUrl,
                    AiTone = _settings.AiTone
                };
                // The source language is "auto"; mostly Persian or Arabic text targets
                // LastForeignTarget, and any other text targets TargetLang.
                var result = await _translator.TranslateAsync(
                    sourceText, 
                    "auto", 
                    TranslationService.IsMostlyPersianOrArabic(sourceText) ? _settings.LastForeignTarget : _settings.TargetLang, 
                    api,
                    CancellationToken.None);

                if (result.Success && !string.IsNullOrWhiteSpace(result.TranslatedText))
                {
                    // Paste and history happen only for a successful, non-blank result, and any
                    // exception ends the method with its message in an amber toast.
                    await _selectionWatcher.PasteTranslationToWindowAsync(targetHwnd, result.TranslatedText.Trim());
                    AddToHistory(sourceText.Trim(), result.TranslatedText.Trim(), result.DetectedSourceLang, result.EffectiveTargetLang);
                }
            }
            catch (Exception ex) { ShowToast(ex.Message, "Glass_Amber"); }
        }

        private async Task TranslateExternalTextAsync(string? trimmed)
        {
            if (string.IsNullOrWhiteSpace(trimmed)) return;

            // A hidden window is shown without activation so focus stays in the other program, and
            // the DWM styling is reapplied.
            if (!IsVisible)
            {
                ShowActivated = false;
                Show();
                ThemeManager.ApplyDwmToWindow(this, _settings);
            }
            if (_isCollapsed) ExpandFromPill(false);

            _isUpdatingUi = true;
            _txtSource.Text = trimmed;
            UpdateSourceTextVisuals(trimmed);
            _isUpdatingUi = false;
            
            // Stopping the debounce timer drops any pending delayed run, leaving the direct call
            // below as the one translation.
            _debounceTimer.Stop();
            await RunTranslationAsync(trimmed, saveToHistory: true);
        }

        private async void RunTranslateButton_Click(object sender, RoutedEventArgs e)
        {
            _debounceTimer.Stop();
            await RunTranslationAsync(_txtSource.Text, saveToHistory: true);
        }
    }
}
