/*
 * Runs the translator window: reading clipboard text, placing the window in a configured screen
 * corner, switching between the full panel and a small draggable pill, and translating as the user
 * types. Typing restarts a debounce timer. The timer tick, Enter or a language change calls
 * RunTranslationAsync, which cancels the earlier request through the shared _cts and then fills
 * the output, phonetics, detail chips and status line. The _isUpdatingUi flag is raised around
 * programmatic changes so the selection and text handlers neither save settings nor start another
 * translation. Settings and vocabulary changes are saved through SettingsService straight after
 * each edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using Brush = System.Windows.Media.Brush;
using Forms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace CornerTranslator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the first non-blank clipboard text it can find, or null. It tries WPF's Unicode,
        /// ANSI and default text formats, then the raw Win32 Unicode format, and finally HTML with
        /// its tags stripped.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> TryReadClipboardTextAsync()
        {
            // The clipboard can be held open by another process, so each pass is retried up to 8
            // times. The waits are 80 ms when OpenClipboard fails and 100 ms after an exception,
            // which gives at most about 0.8 s of waiting before the HTML fallback runs.
            for (int i = 0; i < 8; i++)
            {
                bool opened = false;
                string? rawText = null;
                try
                {
                    if (System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.UnicodeText))
                    {
                        string txt = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText);
                        if (!string.IsNullOrWhiteSpace(txt))
                            return txt;
                    }
                    if (System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.Text))
                    {
                        string ansiText = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Text);
                        if (!string.IsNullOrWhiteSpace(ansiText))
                            return ansiText;
                    }
                    if (System.Windows.Clipboard.ContainsText())
                    {
                        string defaultText = System.Windows.Clipboard.GetText();
                        if (!string.IsNullOrWhiteSpace(defaultText))
                            return defaultText;
                    }
                    // Marks that the raw Win32 path has started, so the catch block knows to
                    // attempt CloseClipboard.
                    opened = true;
                    if (OpenClipboard(IntPtr.Zero))
                    {
                        const uint CF_UNICODETEXT = 13;
                        IntPtr h = GetClipboardData(CF_UNICODETEXT);
                        if (h != IntPtr.Zero)
                        {
                            // GetClipboardData returns a global memory handle. It has to be locked
                            // to get a readable pointer and unlocked in the finally block, whether
                            // or not the text turns out to be usable.
                            IntPtr p = GlobalLock(h);
                            if (p != IntPtr.Zero)
                            {
                                try
                                {
                                    // Reads a null-terminated UTF-16 string from the locked
                                    // memory, which is the layout of CF_UNICODETEXT.
                                    string? txt = Marshal.PtrToStringUni(p);
                                    if (!string.IsNullOrWhiteSpace(txt))
                                        rawText = txt;
                                }
                                finally
                                {
                                    try { GlobalUnlock(h); } catch { }
                                }
                            }
                        }
                        CloseClipboard();
                        if (rawText != null) return rawText;
                    }
                    else
                    {
                        await System.Threading.Tasks.Task.Delay(80);
                    }
                }
                catch
                {
                    try { if (opened) CloseClipboard(); } catch { }
                    await System.Threading.Tasks.Task.Delay(100);
                }
            }
            try
            {
                // The HTML read is marshalled onto the application's UI dispatcher, and any
                // failure inside yields an empty string. A missing or non-string HTML payload
                // therefore falls through to returning null.
                string html = System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    try
                    {
                        var obj = System.Windows.Clipboard.GetDataObject();
                        if (obj != null && obj.GetDataPresent(System.Windows.DataFormats.Html))
                        {
                            return obj.GetData(System.Windows.DataFormats.Html) as string ?? "";
                        }
                    }
                    catch { }
                    return "";
                });
                if (!string.IsNullOrWhiteSpace(html))
                {
                    // Removes every angle-bracketed tag with a simple regex and keeps the text
                    // between tags. HTML entities are left as they are. For example, "<b>hi</b>
                    // there" becomes "hi there".
                    string plain = System.Text.RegularExpressions.Regex.Replace(html, @"<[^>]+>", "");
                    if (!string.IsNullOrWhiteSpace(plain))
                        return plain.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Places the window in the configured corner of the work area of the monitor under the
        /// mouse cursor, 14 units from both edges. An unknown or null corner name falls back to
        /// bottom-right.
        /// </summary>
        private void SnapToCorner()
        {
            var screen = Forms.Screen.FromPoint(Forms.Cursor.Position);
            var area = screen.WorkingArea;
            double dpiX = 1, dpiY = 1;
            var source = PresentationSource.FromVisual(this);
            // Screen working areas are in device pixels, while Left and Top are in WPF units.
            // TransformFromDevice supplies the scale factors. At 150% scaling M11 is about 0.667,
            // so a work-area right edge of 1920 px becomes 1280. Before the window has a
            // presentation source, the factors stay at 1.
            if (source != null && source.CompositionTarget != null)
            {
                var m = source.CompositionTarget.TransformFromDevice;
                dpiX = m.M11;
                dpiY = source.CompositionTarget.TransformFromDevice.M22;
            }

            double l = area.Left * dpiX;
            double t = area.Top * dpiY;
            double r = area.Right * dpiX;
            double b = area.Bottom * dpiY;
            double margin = 14.0;

            // When collapsed, the pill's fixed 176×40 size is used instead of the current Width
            // and Height. For example, with r = 1280 and w = 176, bottom-right gives Left = 1280 −
            // 176 − 14 = 1090.
            double w = _isCollapsed ? 176.0 : Width;
            double h = _isCollapsed ? 40.0 : Height;

            string corner = _settings.CornerPosition ?? "BottomRight";
            if (string.Equals(corner, "TopLeft", StringComparison.OrdinalIgnoreCase))
            {
                Left = l + margin;
                Top = t + margin;
            }
            else if (string.Equals(corner, "TopRight", StringComparison.OrdinalIgnoreCase))
            {
                Left = r - w - margin;
                Top = t + margin;
            }
            else if (string.Equals(corner, "BottomLeft", StringComparison.OrdinalIgnoreCase))
            {
                Left = l + margin;
                Top = b - h - margin;
            }
            else
            {
                Left = r - w - margin;
                Top = b - h - margin;
            }
        }

        /// <summary>
        /// Brings the window back from hidden or pill state, focuses the input and selects its
        /// contents so new typing replaces the previous text.
        /// </summary>
        public void RestoreAndFocus()
        {
            if (!IsVisible)
            {
                ShowActivated = true;
                Show();
                // The theme is reapplied only on the path that calls Show, after the window has
                // been made visible again.
                ThemeManager.ApplyDwmToWindow(this, _settings);
            }
            if (_isCollapsed)
            {
                ExpandFromPill(true);
            }
            Activate();
            _txtSource.Focus();
            _txtSource.SelectAll();
        }

        /// <summary>
        /// Swaps the full panel for the 176×40 pill. It keeps the window's right and bottom edges
        /// fixed unless the configured corner name contains Left or Top, so the pill stays tucked
        /// in its corner. For example, with Left 900 and Width 400, oldRight is 1300 and the pill's
        /// Left becomes 1124.
        /// </summary>
        private void CollapseToPill()
        {
            // The guard makes repeated collapse requests harmless. Without it, oldRight and
            // oldBottom would be measured from the pill's own size.
            if (_isCollapsed) return;
            _isCollapsed = true;

            double oldRight = Left + Width;
            double oldBottom = Top + Height;

            _expandedRoot.Visibility = Visibility.Collapsed;
            _miniPillRoot.Visibility = Visibility.Visible;

            Width = 176.0;
            Height = 40.0;

            if (_settings.CornerPosition.IndexOf("Left", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Left = Math.Max(0, oldRight - Width);
            }
            if (_settings.CornerPosition.IndexOf("Top", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Top = Math.Max(0, oldBottom - Height);
            }

            UiEffects.AnimateScaleIn(_miniPillRoot, 0.88, 135);
        }

        /// <summary>
        /// Reverses CollapseToPill, restoring the saved window size and anchoring on the same
        /// corner edges. It then clamps the window to the screen, because the larger size can push
        /// it past an edge.
        /// </summary>
        private void ExpandFromPill(bool focusInput)
        {
            if (!_isCollapsed) return;
            _isCollapsed = false;

            double oldRight = Left + Width;
            double oldBottom = Top + Height;

            _miniPillRoot.Visibility = Visibility.Collapsed;
            _expandedRoot.Visibility = Visibility.Visible;

            // The expanded size comes from settings. ResizeThumb_DragDelta keeps these values
            // updated, so the panel reopens at the last size the user dragged it to.
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;

            if (_settings.CornerPosition.IndexOf("Left", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Left = Math.Max(0, oldRight - Width);
            }
            if (_settings.CornerPosition.IndexOf("Top", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Top = Math.Max(0, oldBottom - Height);
            }

            KeepInsideScreen();
            UiEffects.AnimateReveal(_expandedRoot, 10, 155);

            if (focusInput)
            {
                Activate();
                _txtSource.Focus();
            }
        }

        /// <summary>
        /// Clamps the window to SystemParameters.WorkArea, using its width and height as limits
        /// measured from zero. An overflowing window is pulled back to 10 units from the far edge,
        /// and a negative position is reset to 10.
        /// </summary>
        private void KeepInsideScreen()
        {
            double screenW = SystemParameters.WorkArea.Width;
            double screenH = SystemParameters.WorkArea.Height;
            
            if (Left + Width > screenW) Left = Math.Max(0, screenW - Width - 10);
            if (Top + Height > screenH) Top = Math.Max(0, screenH - Height - 10);
            if (Left < 0) Left = 10;
            if (Top < 0) Top = 10;
        }

        /// <summary>
        /// A double-click on the header collapses the window to the pill. A single press with the
        /// left button held starts a window drag. DragMove requires the button to be down, which is
        /// why ButtonState is checked.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                CollapseToPill();
            }
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Records where the press happened and captures the mouse, so the move and up events reach
        /// the pill even when the cursor leaves it during a drag.
        /// </summary>
        private void MiniPill_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _pillMouseDownPos = e.GetPosition(this);
            _pillDragged = false;
            _miniPillRoot.CaptureMouse();
        }

        private void MiniPill_MouseMove(object sender, MouseEventArgs e)
        {
            if (_miniPillRoot.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                Point current = e.GetPosition(this);
                double dx = current.X - _pillMouseDownPos.X;
                double dy = current.Y - _pillMouseDownPos.Y;

                // A 4-unit threshold separates a click from a drag. Moving the window by the same
                // offset keeps the grabbed point under the cursor, so the next delta is measured
                // from the same spot.
                if (Math.Abs(dx) > 4 || Math.Abs(dy) > 4)
                {
                    _pillDragged = true;
                    Left += dx;
                    Top += dy;
                }
            }
        }

        private void MiniPill_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_miniPillRoot.IsMouseCaptured)
            {
                _miniPillRoot.ReleaseMouseCapture();
            }
            // A release without any drag counts as a click and expands the pill. A drag leaves it
            // collapsed where it was dropped.
            if (!_pillDragged)
            {
                ExpandFromPill(true);
            }
        }

        /// <summary>
        /// The thumb sits on the left edge. Dragging left (a negative HorizontalChange) widens the
        /// window, and Left shifts by the size change so the right edge stays put. Width is limited
        /// to 340–720 and height to 380–820. A step outside a range is ignored for that axis, not
        /// clamped.
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double nw = Width - e.HorizontalChange;
            double nh = Height + e.VerticalChange;

            if (nw >= 340 && nw <= 720)
            {
                Left += (Width - nw);
                Width = nw;
                _settings.WindowWidth = nw;
            }
            if (nh >= 380 && nh <= 820)
            {
                Height = nh;
                _settings.WindowHeight = nh;
            }
            // Settings are saved on every drag delta, not once when the drag ends.
            SettingsService.SaveSettings(_settings);
        }

        /// <summary>
        /// Flips automatic translation of selected text, saves it, applies it to the selection
        /// watcher and shows a coloured toast: green when turned on, amber when turned off.
        /// </summary>
        private void BtnSelectionWatch_Click(object sender, RoutedEventArgs e)
        {
            _settings.AutoTranslateSelection = !_settings.AutoTranslateSelection;
            SettingsService.SaveSettings(_settings);
            _selectionWatcher.SetEnabled(_settings.AutoTranslateSelection);
            UpdateWatchIndicators();
            ShowToast(_settings.AutoTranslateSelection ? "هایلایت هوشمند روشن شد" : "هایلایت هوشمند خاموش شد",
                      _settings.AutoTranslateSelection ? "Glass_Success" : "Glass_Amber");
        }

        private void ShowTranslateTab()
        {
            _vocabOverlay.Visibility = Visibility.Collapsed;
            _historyOverlay.Visibility = Visibility.Collapsed;
            _settingsOverlay.Visibility = Visibility.Collapsed;
            UpdateHeaderTabsVisual();
        }

        /// <summary>
        /// Toggles always-on-top. The Topmost property and the saved setting are kept in step.
        /// </summary>
        private void BtnPin_Click(object sender, RoutedEventArgs e)
        {
            _settings.AlwaysOnTop = !_settings.AlwaysOnTop;
            Topmost = _settings.AlwaysOnTop;
            SettingsService.SaveSettings(_settings);
            UpdatePinVisual();
        }

        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            CollapseToPill();
        }

        /// <summary>
        /// Only hides the window. RestoreAndFocus can show it again with its state intact.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Unlike History and Settings, the vocabulary button does not toggle. It always opens the
        /// list view, resets the flashcard panel and its toggle label, and repopulates the list
        /// from _vocab.
        /// </summary>
        private void BtnVocab_Click(object sender, RoutedEventArgs e)
        {
            _settingsOverlay.Visibility = Visibility.Collapsed;
            _historyOverlay.Visibility = Visibility.Collapsed;
            _flashcardPanel.Visibility = Visibility.Collapsed;
            _vocabScroll.Visibility = Visibility.Visible;
            _btnFlashToggle.Content = "▶ شروع تمرین";
            UpdateVocabFilterVisuals();
            _vocabOverlay.Visibility = Visibility.Visible;
            PopulateVocabOverlay();
            UpdateHeaderTabsVisual();
            UiEffects.AnimateReveal(_vocabOverlay, 8, 150);
        }

        private void BtnHistory_Click(object sender, RoutedEventArgs e)
        {
            _settingsOverlay.Visibility = Visibility.Collapsed;
            _vocabOverlay.Visibility = Visibility.Collapsed;
            // A second click on an already open history overlay closes it. The list is rebuilt
            // only when the overlay opens.
            if (_historyOverlay.Visibility == Visibility.Visible)
            {
                _historyOverlay.Visibility = Visibility.Collapsed;
                UpdateHeaderTabsVisual();
            }
            else
            {
                PopulateHistoryOverlay();
                _historyOverlay.Visibility = Visibility.Visible;
                UpdateHeaderTabsVisual();
                UiEffects.AnimateReveal(_historyOverlay, 8, 150);
            }
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            _historyOverlay.Visibility = Visibility.Collapsed;
            _vocabOverlay.Visibility = Visibility.Collapsed;
            if (_settingsOverlay.Visibility == Visibility.Visible)
            {
                _settingsOverlay.Visibility = Visibility.Collapsed;
                UpdateHeaderTabsVisual();
            }
            else
            {
                // The settings controls are refreshed from _settings before the overlay is shown,
                // so they show the values currently saved.
                ApplySettingsToUi();
                _settingsOverlay.Visibility = Visibility.Visible;
                UpdateHeaderTabsVisual();
                UiEffects.AnimateReveal(_settingsOverlay, 8, 150);
            }
        }

        /// <summary>
        /// Sets the target language from the clicked pill's Tag. English and German are also
        /// remembered as LastForeignTarget, which BtnSwap_Click uses when automatic detection gives
        /// no usable language.
        /// </summary>
        private void TargetPillButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || b.Tag == null) return;
            string lang = b.Tag.ToString()!;
            _settings.TargetLang = lang;
            if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) || string.Equals(lang, "de", StringComparison.OrdinalIgnoreCase))
            {
                _settings.LastForeignTarget = lang;
            }
            UpdateTargetPillVisuals();
            SettingsService.SaveSettings(_settings);
            TriggerImmediateTranslation();
        }

        /// <summary>
        /// Swaps source and target languages. With source set to auto, the last detected language
        /// is used if it is a valid target, otherwise LastForeignTarget. A candidate that is still
        /// not a valid target becomes "fa". For example, auto with detected "en" and target "fa"
        /// gives source "fa" and target "en".
        /// </summary>
        private void BtnSwap_Click(object sender, RoutedEventArgs e)
        {
            string cur = _settings.SourceLang;
            string oldTarget = _settings.TargetLang;

            if (string.Equals(cur, "auto", StringComparison.OrdinalIgnoreCase))
            {
                cur = SupportedLanguages.IsValidTarget(_lastDetectedLang) ? _lastDetectedLang : _settings.LastForeignTarget;
            }

            // Raised so that setting _cmbSource.SelectedValue does not fire
            // LanguageSelectionChanged, which would save and translate before the swap is
            // complete.
            _isUpdatingUi = true;
            _settings.SourceLang = oldTarget;
            _settings.TargetLang = SupportedLanguages.IsValidTarget(cur) ? cur : "fa";
            if (string.Equals(_settings.TargetLang, "en", StringComparison.OrdinalIgnoreCase) || string.Equals(_settings.TargetLang, "de", StringComparison.OrdinalIgnoreCase))
            {
                _settings.LastForeignTarget = _settings.TargetLang;
            }
            _cmbSource.SelectedValue = _settings.SourceLang;
            // If the new source value is not in the combo box, selection falls back to the first
            // entry instead of staying empty.
            if (_cmbSource.SelectedIndex < 0) _cmbSource.SelectedIndex = 0;
            UpdateTargetPillVisuals();
            _isUpdatingUi = false;

            // The current translation becomes the new input. The TextChanged handler starts the
            // debounce timer, and TriggerImmediateTranslation then stops it and translates at
            // once.
            if (!string.IsNullOrWhiteSpace(_txtOutput.Text))
            {
                string oldOut = _txtOutput.Text;
                _txtSource.Text = oldOut;
            }
            SettingsService.SaveSettings(_settings);
            TriggerImmediateTranslation();
        }

        private void BtnSmartFlip_Click(object sender, RoutedEventArgs e)
        {
            _settings.SmartAutoFlip = !_settings.SmartAutoFlip;
            SettingsService.SaveSettings(_settings);
            UpdateSmartFlipVisual();
            TriggerImmediateTranslation();
        }

        /// <summary>
        /// Handles user changes to the source combo box. Programmatic changes made while
        /// _isUpdatingUi is set are ignored.
        /// </summary>
        private void LanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi) return;
            if (_cmbSource.SelectedValue != null)
            {
                _settings.SourceLang = _cmbSource.SelectedValue.ToString()!;
            }
            SettingsService.SaveSettings(_settings);
            TriggerImmediateTranslation();
        }

        private void TxtSource_TextChanged(object sender, TextChangedEventArgs e)
        {
            string txt = _txtSource.Text ?? "";
            // Placeholder, character count and text direction are updated even during programmatic
            // changes. Only the translation work below is skipped.
            UpdateSourceTextVisuals(txt);

            if (_isUpdatingUi) return;
            _debounceTimer.Stop();
            
            // Blank input cancels any request in flight and clears the output, details, labels and
            // audio URL instead of sending whitespace for translation.
            if (string.IsNullOrWhiteSpace(txt))
            {
                CancelPendingTranslation();
                _txtOutput.Text = "";
                _lblOutputPlaceholder.Visibility = Visibility.Visible;
                _mainBackTransBox.Visibility = Visibility.Collapsed;
                _dictContainer.Visibility = Visibility.Collapsed;
                _lblDetectedLang.Text = "";
                _lblStatus.Text = "";
                _lastMainAudioUrl = "";
                UpdateMainStarVisual();
                return;
            }
            _debounceTimer.Start();
        }

        /// <summary>
        /// An empty box shows the placeholder and uses right-to-left. Non-empty text is
        /// right-to-left only when it is mostly Persian or Arabic, so "hello" is left-to-right and
        /// a Persian sentence stays right-to-left.
        /// </summary>
        private void UpdateSourceTextVisuals(string txt)
        {
            _lblSourcePlaceholder.Visibility = string.IsNullOrEmpty(txt) ? Visibility.Visible : Visibility.Collapsed;
            _lblCharCount.Text = string.IsNullOrEmpty(txt) ? "" : $"{txt.Length}";
            bool isFa = TranslationService.IsMostlyPersianOrArabic(txt);
            _txtSource.FlowDirection = (!string.IsNullOrEmpty(txt) && !isFa) ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        }

        /// <summary>
        /// Ctrl+Enter copies the translation and collapses to the pill. Plain Enter translates at
        /// once. Both are marked handled so no newline is typed. Other modifier combinations reach
        /// the text box unchanged.
        /// </summary>
        private void TxtSource_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                CopyOutputToClipboard();
                CollapseToPill();
                return;
            }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                TriggerImmediateTranslation();
            }
        }

        /// <summary>
        /// Runs the translation for the text as it stands when the pause ends, first making sure
        /// the translate view is on screen.
        /// </summary>
        private async void DebounceTimer_Tick(object? sender, EventArgs e)
        {
            _debounceTimer.Stop();
            if (_tabTranslate.Visibility != Visibility.Visible)
            {
                ShowTranslateTab();
            }

            string txt = _txtSource.Text ?? "";
            UpdateSourceTextVisuals(txt);
            await RunTranslationAsync(txt, true);
        }

        /// <summary>
        /// The same as the debounce path but without waiting. The timer is stopped first so a
        /// pending tick does not translate the same text again.
        /// </summary>
        private async void TriggerImmediateTranslation()
        {
            _debounceTimer.Stop();
            if (_tabTranslate.Visibility != Visibility.Visible)
            {
                ShowTranslateTab();
            }

            string txt = _txtSource.Text ?? "";
            UpdateSourceTextVisuals(txt);

            if (string.IsNullOrWhiteSpace(txt))
            {
                CancelPendingTranslation();
                _txtOutput.Text = "";
                _lblOutputPlaceholder.Visibility = Visibility.Visible;
                _mainBackTransBox.Visibility = Visibility.Collapsed;
                _dictContainer.Visibility = Visibility.Collapsed;
                _lblDetectedLang.Text = "";
                _lblStatus.Text = "";
                _lastMainAudioUrl = "";
                UpdateMainStarVisual();
                return;
            }
            await RunTranslationAsync(txt, true);
        }

        /// <summary>
        /// Cancels and disposes the current token source. A running RunTranslationAsync still holds
        /// its own token, sees the cancellation after its await and returns without touching the
        /// UI.
        /// </summary>
        private void CancelPendingTranslation()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }

        private async Task RunTranslationAsync(string text, bool saveToHistory)
        {
            CancelPendingTranslation();

            // Text containing a URL is not sent for translation. The output is cleared and the
            // status and pill show an amber notice.
            if (TranslationService.ContainsUrl(text))
            {
                _txtOutput.Text = "";
                _lblOutputPlaceholder.Visibility = Visibility.Visible;
                _mainBackTransBox.Visibility = Visibility.Collapsed;
                _dictContainer.Visibility = Visibility.Collapsed;
                _lblStatus.Text = "منبع یک لینک (URL/HTTPS) است — ترجمه متنی انجام نشد";
                _lblStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Amber");
                _lblDetectedLang.Text = "";
                _lastMainAudioUrl = "";
                _miniPillText.Text = "لینک/URL: بدون ترجمه";
                UpdateMainStarVisual();
                return;
            }

            // Reads the source combo's current value into settings, with _isUpdatingUi raised
            // while doing so.
            _isUpdatingUi = true;
            if (_cmbSource.SelectedValue != null)
            {
                _settings.SourceLang = _cmbSource.SelectedValue.ToString()!;
            }
            _isUpdatingUi = false;

            // Each run gets a fresh token source stored in _cts, so the next call to
            // CancelPendingTranslation stops this one.
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _lblStatus.Text = _settings.Engine == EngineOpenAiCompatible ? "در حال پردازش و بازنویسی با هوش مصنوعی..." : "در حال استعلام...";
            _lblStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Accent");
            
            string srcFinal, tgtFinal;
            // The text is passed through the source expander only when AI features are allowed
            // and the expander setting is on. Otherwise the raw text is sent.
            string effectiveText = (_settings.EffectiveAllowsAi && _settings.UseSourceExpander) ? PersianEngine.PreparePersianForMachineTranslation(text, _settings.AiTone) : text;

            if (_settings.SmartAutoFlip)
            {
                bool isFa = TranslationService.IsMostlyPersianOrArabic(effectiveText);
                srcFinal = isFa ? SourceLanguages.FaSource : _settings.SourceLang;
                tgtFinal = isFa ? SourceLanguages.FaSource : _settings.TargetLang;
            }
            else
            {
                srcFinal = _settings.SourceLang;
                tgtFinal = _settings.TargetLang;
            }

            // A target of auto is not a language the request can use, so it is resolved to "fa".
            if (string.Equals(tgtFinal, "auto", StringComparison.OrdinalIgnoreCase))
            {
                tgtFinal = "fa";
            }

            if (srcFinal.ToLower() == tgtFinal.ToLower() && srcFinal != SourceLanguages.FaSource && _settings.SmartAutoFlip)
            {
                srcFinal = SourceLanguages.FaSource;
                tgtFinal = SourceLanguages.FaSource;
            }

            DateTime t0 = DateTime.UtcNow;
            try
            {
                TranslationResult res = await _translator.TranslateAsync(effectiveText, srcFinal, tgtFinal, saveToHistory, ct);
                // A newer request has started, so this late result is dropped and does not
                // overwrite newer output.
                if (ct.IsCancellationRequested) return;
                double latencyMs = (DateTime.UtcNow - t0).TotalMilliseconds;
                _lastDetectedLang = res.DetectedSourceLang;
                _lastEffectiveTargetLang = res.EffectiveTargetLang;
                if (saveToHistory && res.Success) AddToHistory(text, res.TranslatedText, res.DetectedSourceLang, res.EffectiveTargetLang);

                _txtOutput.Text = res.TranslatedText;
                _lblOutputPlaceholder.Visibility = string.IsNullOrEmpty(res.TranslatedText) ? Visibility.Visible : Visibility.Collapsed;
                _txtOutput.FlowDirection = res.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                
                _lblDetectedLang.Text = $"منبع: {res.DetectedSourceLabel} → {res.EffectiveTargetLang.ToUpper()} {(res.IsFromCache ? "(آفلاین کش)" : "")}";
                
                _lastMainAudioUrl = res.AudioUrl ?? "";
                // The phonetic panel is shown when either the US or the UK transcription exists.
                // Each audio button is visible only when its own URL exists, and its Tag holds
                // that URL.
                bool hasIntl = !string.IsNullOrEmpty(res.USPhonetic) || !string.IsNullOrEmpty(res.UKPhonetic);
                
                if (hasIntl)
                {
                    _mainPhoneticPanel.Visibility = Visibility.Visible;
                    _mainUsPhonetic.Text = string.IsNullOrEmpty(res.USPhonetic) ? "" : $"/{res.USPhonetic}/";
                    _mainUsAudio.Visibility = !string.IsNullOrEmpty(res.USAudioUrl) ? Visibility.Visible : Visibility.Collapsed;
                    if (!string.IsNullOrEmpty(res.USAudioUrl)) _mainUsAudio.Tag = res.USAudioUrl;

                    _mainUkPhonetic.Text = string.IsNullOrEmpty(res.UKPhonetic) ? "" : $"/{res.UKPhonetic}/";
                    _mainUkAudio.Visibility = !string.IsNullOrEmpty(res.UKAudioUrl) ? Visibility.Visible : Visibility.Collapsed;
                    if (!string.IsNullOrEmpty(res.UKAudioUrl)) _mainUkAudio.Tag = res.UKAudioUrl;
                }
                else
                {
                    _mainPhoneticPanel.Visibility = Visibility.Collapsed;
                }

                RenderRichOutputDetails(res, res.IsRtl);
                
                // A null dictionary is replaced with an empty list. BuildMainNotesSummary then
                // returns an empty string and the note border stays collapsed.
                string notes = BuildMainNotesSummary(res.Dictionary ?? new List<DictionaryGroup>());
                _lastMainNotes = notes;
                _lastMainExample = (res.Examples != null && res.Examples.Count > 0) ? res.Examples[0] : "";
                _vocabNoteBorder.Visibility = string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible;
                _vocabNoteBlock.Text = notes;
                UpdateMainStarVisual();

                // The back-translation box appears only when AI is allowed and the result includes
                // one. With the auto-check box ticked, a deeper check runs in the background
                // without being awaited.
                if (_settings.EffectiveAllowsAi && res.BackTranslation != "")
                {
                    _mainBackTransBox.Visibility = Visibility.Visible;
                    _mainBackTransBlock.Text = res.BackTranslation;
                    if (_mainBackAutoCheck.IsChecked == true)
                    {
                        _ = RunMainBackCheckAsync();
                    }
                }
                else
                {
                    _mainBackTransBox.Visibility = Visibility.Collapsed;
                }

                UpdateCacheInfoLabel();
                // The status shows the elapsed milliseconds with thousands separators, for example
                // "1,234". A zero duration shows a plain ready message.
                _lblStatus.Text = latencyMs > 0 ? $"پاسخ نهایی در {latencyMs:N0} میلی‌ثانیه" : "پاسخ نهایی آماده است";
                _lblStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Success");
                // The collapsed pill shows the result shortened by TruncateStr to a length of 20.
                _miniPillText.Text = TruncateStr(res.TranslatedText, 20);

                if (_changelogContainer.Visibility != Visibility.Visible && _settings.DismissedChangelogVersion != AppVersion.Version)
                {
                    _changelogContainer.Visibility = Visibility.Collapsed;
                    _changelogTextBlock.Text =
                        "🚀 گلس ترنسلیتور (نسخه ۲.۳)\n" +
                        "• موتور هوشمند PowerToys-style برای سطوح UIA امن، Chrome/Electron و خودکار بستن پنجره گلس هنگام کپی.\n" +
                        "• نمایش Badge دائمی CopyShortcut بالای هر متن سرژ (اند گلب).\n" +
                        "• آپدیت خودکار: بررسی لحظه‌ای نسخه جدید و دانلود پشتیبان تلگرام.";
                    _chkDismissChangelog.IsChecked = true;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "خطای شبکه یا پاسخ موتور: " + ex.Message;
                _lblStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Rose");
            }
        }

        /// <summary>
        /// Creates a button that fills the engine, model and base URL fields in one click. It does
        /// not save anything; the values are persisted when TestEngineConnectionAsync runs or
        /// settings are otherwise saved.
        /// </summary>
        private Button CreateAiPresetBtn(string label, string engineMode, string model, string baseUrl)
        {
            var btn = CreateMiniTextButton(label, $"تنظیم سریع {label}");
            btn.Margin = new Thickness(0, 0, 5, 4);
            btn.Click += (_, _) =>
            {
                _cmbEngine.SelectedValue = engineMode;
                _txtAiModel.Text = model;
                _txtOpenAiBase.Text = baseUrl;
                UpdateAiConfigVisibility();
            };
            return btn;
        }

        /// <summary>
        /// Copies the engine fields into settings and saves them, then translates a fixed English
        /// sentence into Persian as a probe. No history is saved and there is no cancellation. The
        /// result line shows the route, the translation and how many characters the expander added.
        /// </summary>
        private async Task TestEngineConnectionAsync()
        {
            _isUpdatingUi = true;
            // Any engine selection other than the OpenAI-compatible one is saved as the Google
            // engine.
            _settings.Engine = Equals(_cmbEngine.SelectedValue, EngineOpenAiCompatible) ? EngineOpenAiCompatible : EngineGoogle;
            _settings.OpenAiModel = _txtAiModel.Text.Trim();
            _settings.OpenAiBaseUrl = _txtOpenAiBase.Text.Trim();
            _settings.OpenAiApiKey = _txtApiKey.Text.Trim();
            _isUpdatingUi = false;
            SettingsService.SaveSettings(_settings);

            _lblEngineTestStatus.Text = "در حال تست اتصال...";
            _lblEngineTestStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Accent");

            try
            {
                var res = await _translator.TranslateAsync(
                    "The early bird catches the worm.",
                    SourceLanguages.EnglishSource,
                    SourceLanguages.PersianSource,
                    false,
                    CancellationToken.None);

                _lblEngineTestStatus.Text = $"✓ موفق ({_translator.LastRouteLabel}): {res.TranslatedText}\nبازنویسی منابع: +{_translator.LastExpansionAddedChars} کاراکتر";
                _lblEngineTestStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Success");
            }
            catch (Exception ex)
            {
                _lblEngineTestStatus.Text = "خطا در اتصال به موتور: " + ex.Message;
                _lblEngineTestStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Rose");
            }
        }

        private void UpdateCacheInfoLabel()
        {
            if (_lblCacheInfo != null)
            {
                _lblCacheInfo.Text = $"حافظه کش آفلاین: {_translator.CacheCount} عبارت ذخیره شده";
            }
        }

        /// <summary>
        /// Shows a polished version of the translated output in the polish overlay. With AI allowed
        /// and the OpenAI-compatible engine selected, the AI service is used. Otherwise
        /// Latin-script text is checked with the LanguageTool endpoint, and FallbackPolishSentence
        /// is used on errors or when nothing changes.
        /// </summary>
        private async Task RunPolishWritingAsync()
        {
            if (!_settings.EffectiveAllowsAi)
            {
                MessageBox.Show("ویرایشگر حرفه‌ای فقط در نسخه Pro در دسترس است (Premium EDT).", "Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtOutput.Text))
            {
                MessageBox.Show("ابتدا متن ترجمه را وارد کنید.", "هشدار", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _polishLoader.Visibility = Visibility.Visible;
            _btnPolish.IsEnabled = false;
            string raw = _txtOutput.Text;

            if (_settings.Engine == EngineOpenAiCompatible && _settings.EffectiveAllowsAi)
            {
                // Style index 1 maps to Formal and 2 to Academic. Any other index, including -1
                // for no selection, maps to Casual.
                string style = _cmbPolishStyle.SelectedIndex == 1 ? "Formal" : (_cmbPolishStyle.SelectedIndex == 2 ? "Academic" : "Casual");
                var ai = await OpenAiPromptService.PolishWritingAsync(
                    _httpClient, _settings.OpenAiBaseUrl, _settings.OpenAiApiKey, _settings.OpenAiModel,
                    _txtSource.Text, raw, style, CancellationToken.None);

                if (ai != null)
                {
                    _txtPolishOriginal.Text = ai.Value.Original;
                    _txtPolishCorrected.Text = ai.Value.Available ? ai.Value.Corrected : "امکان اصلاح در متن وجود ندارد.";
                }
                else
                {
                    _txtPolishOriginal.Text = raw;
                    _txtPolishCorrected.Text = raw + " " + (_settings.OpenAiModel.EndsWith("nano") ? EnglishLexiconService.GetCoachingSentence().En : "Your sentence is clear and ready for use.");
                }
                _polishLoader.Visibility = Visibility.Collapsed;
                _btnPolish.IsEnabled = true;
                _polishOverlay.Visibility = Visibility.Visible;
                return;
            }

            // The checker path accepts only text without Persian or Cyrillic characters.
            bool validLatin = !LanguageDetector.ContainsPersian(raw) && !LanguageDetector.ContainsCyrillic(raw);
            if (!validLatin)
            {
                MessageBox.Show("ویرایشگر متنی فعلاً تنها برای متون انگلیسی پشتیبانی می‌شود.", "پشتیبانی", MessageBoxButton.OK, MessageBoxImage.Information);
                _polishLoader.Visibility = Visibility.Collapsed;
                _btnPolish.IsEnabled = true;
                return;
            }

            string url = (Environment.GetEnvironmentVariable("CORNER_LANGUAGETOOL_URL") ?? "https://api.languagetool.org").TrimEnd('/') + "/v2/check";
            // The form fields sent are the text, a language code derived from the output's
            // language (none becomes "en") and the "picky" check level.
            var parts = new List<KeyValuePair<string, string>>{
                new KeyValuePair<string, string>("text", raw),
                new KeyValuePair<string, string>("language", LanguageForLanguageTool(_lastEffectiveTargetLang ?? "en")),
                new KeyValuePair<string, string>("enabledOnly", "false"),
                new KeyValuePair<string, string>("level", "picky"),
            };

            try
            {
                using HttpContent c = new FormUrlEncodedContent(parts);
                using HttpResponseMessage r = await _httpClient.PostAsync(url, c);
                string body = await r.Content.ReadAsStringAsync();

                if (!r.IsSuccessStatusCode)
                {
                    string fallback = FallbackPolishSentence(raw);
                    _txtPolishOriginal.Text = raw;
                    _txtPolishCorrected.Text = fallback;
                    _polishLoader.Visibility = Visibility.Collapsed;
                    _btnPolish.IsEnabled = true;
                    _polishOverlay.Visibility = Visibility.Visible;
                    return;
                }

                // If applying the returned matches leaves the text unchanged apart from
                // surrounding whitespace, the fallback sentence is shown instead.
                string ltCorrected = TranslationService.ApplyLanguageToolFixes(raw, body);
                if (string.Equals(ltCorrected.Trim(), raw.Trim(), StringComparison.Ordinal))
                {
                    ltCorrected = FallbackPolishSentence(raw);
                }
                _txtPolishOriginal.Text = raw;
                _txtPolishCorrected.Text = ltCorrected;
            }
            catch
            {
                _txtPolishOriginal.Text = raw;
                _txtPolishCorrected.Text = FallbackPolishSentence(raw);
            }
            finally
            {
                _polishLoader.Visibility = Visibility.Collapsed;
                _btnPolish.IsEnabled = true;
                _polishOverlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Asks the AI service to translate the output back into the source language. The
        /// back-translation box stays visible only when issues are reported, and then shows the
        /// cleaned text in amber. A null reply or one without issues hides the box.
        /// </summary>
        private async Task RunMainBackCheckAsync()
        {
            if (!_settings.EffectiveAllowsAi)
            {
                MessageBox.Show("ترجمه معکوس هوشمند فقط در نسخه Pro فعال است.", "Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (string.IsNullOrWhiteSpace(_txtSource.Text) || string.IsNullOrWhiteSpace(_txtOutput.Text))
            {
                return;
            }
            // The source comes from the combo box, or LastForeignTarget when nothing is selected.
            // Auto becomes English because the back-translation needs a concrete language.
            string src = (_cmbSource.SelectedValue != null) ? _cmbSource.SelectedValue.ToString()! : (_settings.LastForeignTarget ?? SourceLanguages.EnglishSource);
            if (string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase)) src = SourceLanguages.EnglishSource;

            string output = _txtOutput.Text;
            string target = _settings.TargetLang;

            _mainBackLoader.Visibility = Visibility.Visible;
            var back = await OpenAiPromptService.TranslateBackAsync(_httpClient, _settings.OpenAiBaseUrl, _settings.OpenAiApiKey, _settings.OpenAiModel, output, target, src, CancellationToken.None);
            if (back == null || !back.Value.HasIssues)
            {
                _mainBackTransBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                _mainBackTransBox.Visibility = Visibility.Visible;
                _mainBackTransBlock.Text = back.Value.Clean;
                // The brush falls back to Gold when the theme has no Glass_Amber resource.
                _mainBackTransBlock.Foreground = (Brush?)TryFindResource("Glass_Amber") ?? System.Windows.Media.Brushes.Gold;
            }
            _mainBackLoader.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the detail area from scratch on each result, in this order: alternatives,
        /// grammar note, dictionary groups, then at most two definitions and two examples. When
        /// none of these are present the container is collapsed.
        /// </summary>
        private void RenderRichOutputDetails(TranslationResult res, bool isRtl)
        {
            _dictStack.Children.Clear();
            bool hasAlt = res.Alternatives != null && res.Alternatives.Count > 0;
            bool hasDict = res.Dictionary != null && res.Dictionary.Count > 0;
            bool hasDef = res.Definitions != null && res.Definitions.Count > 0;
            bool hasEx = res.Examples != null && res.Examples.Count > 0;
            bool hasGrammar = !string.IsNullOrWhiteSpace(res.GrammarNote);

            if (!hasAlt && !hasDict && !hasDef && !hasEx && !hasGrammar)
            {
                _dictContainer.Visibility = Visibility.Collapsed;
                return;
            }
            _dictContainer.Visibility = Visibility.Visible;

            // Alternatives
            if (hasAlt)
            {
                var altPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 5), FlowDirection = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
                var altHeader = new TextBlock { Text = "پیشنهادهای دیگر (کلیک برای انتخاب و کپی):", FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) };
                altHeader.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextMuted");
                altPanel.Children.Add(altHeader);
                
                var pill = new WrapPanel();
                for (int i = 0; i < res.Alternatives!.Count; i++)
                {
                    string altText = res.Alternatives[i];
                    var btn = new Button
                    {
                        Content = altText,
                        FontSize = 11,
                        Padding = new Thickness(8, 2.5, 8, 2.5),
                        Margin = new Thickness(0, 0, 5, 4),
                        BorderThickness = new Thickness(1),
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    btn.SetResourceReference(Button.BackgroundProperty, "Glass_AccentSoft");
                    btn.SetResourceReference(Button.ForegroundProperty, "Glass_TextPrimary");
                    btn.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
                    ApplyFlatRoundedTemplate(btn, 6);

                    string captured = altText;
                    // Picking an alternative replaces the main output and copies it, so the chosen
                    // wording is what Ctrl+Enter and the copy button use.
                    btn.Click += (_, _) =>
                    {
                        _txtOutput.Text = captured;
                        CopyOutputToClipboard();
                    };
                    pill.Children.Add(btn);
                }
                altPanel.Children.Add(pill);
                _dictStack.Children.Add(altPanel);
            }
            
            // Grammar note
            if (hasGrammar)
            {
                var gramBlock = new TextBlock
                {
                    Text = $"💡 {res.GrammarNote}",
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    FlowDirection = FlowDirection.RightToLeft,
                    Margin = new Thickness(0, 0, 0, 5)
                };
                gramBlock.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Amber");
                _dictStack.Children.Add(gramBlock);
            }

            // Dictionary
            if (hasDict)
            {
                for (int g = 0; g < res.Dictionary!.Count; g++)
                {
                    var grp = res.Dictionary[g];
                    var groupPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 2, 0, 3), FlowDirection = isRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
                    
                    var posTitle = new TextBlock
                    {
                        Text = grp.PartOfSpeech + ":",
                        FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    posTitle.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Accent");
                    groupPanel.Children.Add(posTitle);

                    var chipsWrap = new WrapPanel();
                    // Each meaning becomes a chip. Clicking a chip copies that meaning only and
                    // leaves the main output unchanged.
                    for (int m = 0; m < grp.Meanings.Count; m++)
                    {
                        string meaning = grp.Meanings[m];
                        var chip = new Button
                        {
                            Content = meaning,
                            FontSize = 11,
                            Padding = new Thickness(8, 2.5, 8, 2.5),
                            Margin = new Thickness(0, 0, 5, 4),
                            BorderThickness = new Thickness(1),
                            Cursor = System.Windows.Input.Cursors.Hand,
                            ToolTip = "کلیک برای کپی این معنی"
                        };
                        chip.SetResourceReference(Button.BackgroundProperty, "Glass_ChipBg");
                        chip.SetResourceReference(Button.ForegroundProperty, "Glass_TextPrimary");
                        chip.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
                        ApplyFlatRoundedTemplate(chip, 6);

                        chip.Click += (_, _) =>
                        {
                            try
                            {
                                // The copied value is stored before the clipboard write, so
                                // _lastSelfCopiedText already holds it when the clipboard changes.
                                // Clipboard failures are swallowed, so a locked clipboard gives no
                                // toast and no error.
                                _lastSelfCopiedText = meaning.Trim();
                                Clipboard.SetText(meaning.Trim());
                                // Toast text is cut at 26 characters. A 30-character meaning shows
                                // its first 26 characters followed by "...".
                                ShowToast("✓ کپی شد: " + (meaning.Length > 26 ? meaning.Substring(0, 26) + "..." : meaning), "Glass_Success");
                            }
                            catch { }
                        };
                        chipsWrap.Children.Add(chip);
                    }
                    groupPanel.Children.Add(chipsWrap);
                    _dictStack.Children.Add(groupPanel);
                }
            }
            
            // Definitions & Examples
            if (hasDef)
            {
                // At most two definition groups are shown, and only the first meaning of each. A
                // group with no meanings adds nothing.
                for (int d = 0; d < Math.Min(res.Definitions!.Count, 2); d++)
                {
                    var definition = res.Definitions[d];
                    if (definition.Meanings.Count > 0)
                    {
                        var defBlock = new TextBlock
                        {
                            Text = $"تعریف ({definition.PartOfSpeech}): {definition.Meanings[0]}",
                            FontSize = 11,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 3, 0, 2)
                        };
                        defBlock.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextSecondary");
                        _dictStack.Children.Add(defBlock);
                    }
                }
            }
            
            if (hasEx)
            {
                for (int e = 0, ce = Math.Min(res.Examples!.Count, 2); e < ce; e++)
                {
                    var exBlock = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 11,
                        Margin = new Thickness(0, 4, 0, 1),
                        FlowDirection = TranslationService.IsMostlyPersianOrArabic(res.Examples[e]) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
                    };

                    var label = new Run("مثال: ");
                    label.SetResourceReference(TextElement.ForegroundProperty, "Glass_Success");
                    label.FontWeight = FontWeights.SemiBold;

                    var content = new Run(res.Examples[e]);
                    content.SetResourceReference(TextElement.ForegroundProperty, "Glass_TextMuted");

                    exBlock.Inlines.Add(label);
                    exBlock.Inlines.Add(content);
                    _dictStack.Children.Add(exBlock);
                }
            }
        }

        /// <summary>
        /// Builds a one-line note from the first two dictionary groups. Meanings are joined with
        /// the Persian comma and groups with " | ". For example, noun [run, race] and verb [run]
        /// give "noun: run، race | verb: run". Null or empty input gives "".
        /// </summary>
        private static string BuildMainNotesSummary(List<DictionaryGroup> groups)
        {
            var bits = new List<string>();
            if (groups != null && groups.Count > 0)
            {
                int take = Math.Min(groups.Count, 2);
                for (int i = 0; i < take; i++)
                {
                    bits.Add($"{groups[i].PartOfSpeech}: {string.Join("، ", groups[i].Meanings)}");
                }
            }
            return string.Join(" | ", bits);
        }

        /// <summary>
        /// Does a linear, case-insensitive search of the vocabulary, matching the trimmed text
        /// against either the saved word or its meaning.
        /// </summary>
        private bool IsWordInVocab(string wordOrPhrase)
        {
            if (string.IsNullOrWhiteSpace(wordOrPhrase)) return false;
            string q = wordOrPhrase.Trim();
            for (int i = 0; i < _vocab.Count; i++)
            {
                if (string.Equals(_vocab[i].Word, q, StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(_vocab[i].Meaning, q, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the item ends up saved and false when it was removed or refused. An
        /// existing word is updated when forceSaveOnly is set and removed otherwise, which makes
        /// the call a toggle. Words are matched case-insensitively.
        /// </summary>
        private bool SaveOrToggleVocabItem(VocabItem item, bool forceSaveOnly)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Word)) return false;

            for (int i = 0; i < _vocab.Count; i++)
            {
                if (string.Equals(_vocab[i].Word, item.Word, StringComparison.OrdinalIgnoreCase))
                {
                    if (forceSaveOnly)
                    {
                        // The meaning is always overwritten. Notes and example are replaced only
                        // when the incoming value is not blank, so an update with empty fields
                        // keeps the old ones.
                        _vocab[i].Meaning = item.Meaning;
                        if (!string.IsNullOrWhiteSpace(item.Notes)) _vocab[i].Notes = item.Notes;
                        if (!string.IsNullOrWhiteSpace(item.Example)) _vocab[i].Example = item.Example;
                        SettingsService.SaveVocab(_vocab);
                        RefreshVocabIfOpen();
                        return true;
                    }
                    else
                    {
                        _vocab.RemoveAt(i);
                        SettingsService.SaveVocab(_vocab);
                        RefreshVocabIfOpen();
                        return false;
                    }
                }
            }
            // The 20-word free limit applies only to new words, so updates and removals still work
            // when the list is full.
            if (!LicenseService.IsProUnlocked(_settings) && _vocab.Count >= 20)
            {
                _lblStatus.Text = $"سقف نسخه رایگان ({20} لغت) پر شد — در تنظیمات Pro را فعال کنید";
                _lblStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Glass_Amber");
                return false;
            }
            // New words go at index 0, so the list keeps the newest first.
            _vocab.Insert(0, item);
            SettingsService.SaveVocab(_vocab);
            RefreshVocabIfOpen();
            return true;
        }

        /// <summary>
        /// Repopulates the vocabulary list only when it is visible, and always refreshes the star
        /// and header tabs, which depend on the vocabulary count and contents.
        /// </summary>
        private void RefreshVocabIfOpen()
        {
            if (_vocabOverlay != null && _vocabOverlay.Visibility == Visibility.Visible)
            {
                PopulateVocabOverlay();
            }
            UpdateMainStarVisual();
            UpdateHeaderTabsVisual();
        }

        /// <summary>
        /// The star shows as saved when either the trimmed input or the trimmed output matches a
        /// saved word or meaning. The null checks let this run before the star controls exist.
        /// </summary>
        private void UpdateMainStarVisual()
        {
            if (_btnMainStar == null || _iconMainStar == null || _lblMainStarText == null) return;
            string sourceText = _txtSource.Text?.Trim() ?? "";
            string outputText = _txtOutput.Text?.Trim() ?? "";
            bool isActive = (!string.IsNullOrEmpty(sourceText) && IsWordInVocab(sourceText)) || (!string.IsNullOrEmpty(outputText) && IsWordInVocab(outputText));

            _lblMainStarText.Text = isActive ? "ذخیره شده" : "ذخیره";
            _lblMainStarText.SetResourceReference(TextBlock.ForegroundProperty, isActive ? "Glass_Amber" : "Glass_TextSecondary");
            _iconMainStar.SetResourceReference(Shape.FillProperty, isActive ? "Glass_Amber" : "Glass_TextSecondary");
        }
    }
}
