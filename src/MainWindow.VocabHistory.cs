/*
 * Runs the vocabulary panel, its flashcard review, CSV export, the translation history and the
 * paste, clear, copy and speak buttons. `_vocab` is the shared word store, and `GetFilteredVocab`
 * narrows it by `_vocabFilter` and the search box for the list, the flashcards and the export
 * alike. Every save, edit, toggle or delete writes through `SettingsService` and then rebuilds the
 * list from scratch, so the cards always reflect `_vocab`. Flashcards walk `_flashDeck` by
 * `_flashIndex`; finishing or deleting rebuilds the deck from current data. History is kept
 * newest-first in `_history`, capped at 30, and saved after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using UiBrushes = System.Windows.Media.Brushes;
using WpfClipboard = System.Windows.Clipboard;
using WpfPoint = System.Windows.Point;

namespace CornerTranslator
{
    public partial class MainWindow : Window
    {
        // ===== ذخیره ترجمه اصلی در «کلمات من» با دکمه ★ =====
        private void BtnMainStar_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes are trimmed with null treated as empty. Nothing is saved unless both the
            // source and the translation have text.
            string src = _txtSource.Text == null ? "" : _txtSource.Text.Trim();
            string outText = _txtOutput.Text == null ? "" : _txtOutput.Text.Trim();
            if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(outText)) return;

            // Decides which side is Persian: the last detected language is "fa" in any case, or
            // the source text itself is mostly Persian or Arabic script. When true, word and
            // meaning are swapped so that Word holds the foreign text and Meaning the Persian
            // side. For example, source "سلام" translated to "hello" is stored as Word "hello" and
            // Meaning "سلام".
            bool sourceIsFa = string.Equals(_lastDetectedLang, "fa", StringComparison.OrdinalIgnoreCase)
                              || TranslationService.IsMostlyPersianOrArabic(src);

            // The language fields follow the same swap: Language names Word's language and
            // TargetLanguage names Meaning's. Notes and example come from the last main
            // translation. The "N" Guid format gives 32 hex digits without hyphens, and this Id is
            // what ActiveVocabWords tracks.
            VocabItem item = new VocabItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Word = sourceIsFa ? outText : src,
                Meaning = sourceIsFa ? src : outText,
                Notes = _lastMainNotes,
                Example = _lastMainExample,
                Language = sourceIsFa ? _lastEffectiveTargetLang : _lastDetectedLang,
                TargetLanguage = sourceIsFa ? "fa" : _lastEffectiveTargetLang,
                CreatedAt = DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
                Mastered = false,
                ReviewCount = 0
            };
            // The return value picks the toast. True shows the "added to my words" message in the
            // amber resource; false shows the "removed" message in the secondary text colour.
            bool added = SaveOrToggleVocabItem(item, false);
            ShowToast(added ? "★ به «کلمات من» اضافه شد" : "از «کلمات من» حذف شد", added ? "Glass_Amber" : "Glass_TextSecondary");
        }


        /// <summary>
        /// Maps a language code to the badge label. de, en and fa in any case get Persian names.
        /// Any other non-blank code is shown upper-cased, e.g. "fr" becomes "FR". Null or blank
        /// falls back to a generic "word" label.
        /// </summary>
        private static string FormatVocabLanguage(string lang)
        {
            if (string.Equals(lang, "de", StringComparison.OrdinalIgnoreCase)) return "آلمانی";
            if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)) return "انگلیسی";
            if (string.Equals(lang, "fa", StringComparison.OrdinalIgnoreCase)) return "فارسی";
            if (!string.IsNullOrWhiteSpace(lang)) return lang.ToUpperInvariant();
            return "لغت";
        }

        /// <summary>
        /// Returns the example to display. A non-blank Example field wins. Otherwise it looks for
        /// the "مثال:" marker inside Notes and returns the trimmed text after its first occurrence.
        /// A null item, blank notes or notes without the marker all give an empty string, which
        /// callers treat as no example.
        /// </summary>
        private static string GetCleanExample(VocabItem item)
        {
            if (item == null) return "";
            if (!string.IsNullOrWhiteSpace(item.Example)) return item.Example.Trim();
            if (string.IsNullOrWhiteSpace(item.Notes)) return "";
            string notes = item.Notes.Trim();
            int idx = notes.IndexOf("مثال:");
            if (idx >= 0) return notes.Substring(idx + "مثال:".Length).Trim();
            return "";
        }

        /// <summary>
        /// Highlights the one filter button whose value equals `_vocabFilter`. An unrecognised
        /// filter value leaves all three in the inactive style.
        /// </summary>
        private void UpdateVocabFilterVisuals()
        {
            StyleVocabFilterBtn(_btnFilterAll, _vocabFilter == "all");
            StyleVocabFilterBtn(_btnFilterMastered, _vocabFilter == "mastered");
            StyleVocabFilterBtn(_btnFilterLearning, _vocabFilter == "learning");
        }

        /// <summary>
        /// Null buttons are skipped. Active uses the dark accent background with white text.
        /// Inactive uses card and secondary-text resources. Because the inactive branch sets
        /// Foreground through a resource reference, it replaces the plain white brush left by an
        /// earlier active state.
        /// </summary>
        private static void StyleVocabFilterBtn(Button btn, bool active)
        {
            if (btn == null) return;
            if (active)
            {
                btn.SetResourceReference(Button.BackgroundProperty, "Glass_AccentDark");
                btn.Foreground = UiBrushes.White;
            }
            else
            {
                btn.SetResourceReference(Button.BackgroundProperty, "Glass_Card");
                btn.SetResourceReference(Button.ForegroundProperty, "Glass_TextSecondary");
            }
        }

        /// <summary>
        /// Builds the list shared by the overlay, flashcards and CSV export, keeping `_vocab`
        /// order. "learning" drops mastered items, "mastered" drops the rest, and any other value
        /// such as "all" keeps both. A non-empty query then keeps only items whose Word or Meaning
        /// contains it. Both sides are lower-cased with invariant culture, and a null Word or
        /// Meaning counts as empty.
        /// </summary>
        private List<VocabItem> GetFilteredVocab()
        {
            // A missing search box or null text means no query, so only the mastered filter
            // applies.
            string q = _txtVocabSearch != null && _txtVocabSearch.Text != null ? _txtVocabSearch.Text.Trim().ToLowerInvariant() : "";
            List<VocabItem> filtered = new List<VocabItem>();
            for (int i = 0; i < _vocab.Count; i++)
            {
                VocabItem v = _vocab[i];
                if (_vocabFilter == "learning" && v.Mastered) continue;
                if (_vocabFilter == "mastered" && !v.Mastered) continue;
                if (!string.IsNullOrEmpty(q))
                {
                    string w = v.Word == null ? "" : v.Word.ToLowerInvariant();
                    string m = v.Meaning == null ? "" : v.Meaning.ToLowerInvariant();
                    if (!w.Contains(q) && !m.Contains(q)) continue;
                }
                filtered.Add(v);
            }
            return filtered;
        }

        /// <summary>
        /// Clears and rebuilds every card on each call, so callers never patch individual cards.
        /// The header count and streak label are computed over all of `_vocab`, not over the
        /// filtered subset shown below them.
        /// </summary>
        private void PopulateVocabOverlay()
        {
            _vocabListStack.Children.Clear();
            int learning = 0;
            int mastered = 0;
            // For example, 5 saved words with 2 mastered show "3 to practise • 2 learned". With 4
            // words all mastered, learning is 0 and the congratulation line shows 4. An empty
            // vocabulary gets its own message first.
            for (int i = 0; i < _vocab.Count; i++)
            {
                if (_vocab[i].Mastered) mastered++; else learning++;
            }
            if (_vocab.Count == 0) _lblVocabCount.Text = "هنوز کلمه‌ای ذخیره نکرده‌اید";
            else if (learning == 0) _lblVocabCount.Text = string.Format("آفرین! همه {0} کلمه را یاد گرفتید ✓", mastered);
            else _lblVocabCount.Text = string.Format("{0} کلمه برای تمرین  •  {1} یادگرفته", learning, mastered);
            // `EnsureTodayReviewDate` runs before `DailyReviewCount` is read. The label shows the
            // count only when it is above zero; otherwise it shows a hint about smart review with
            // auto-pronunciation and the Space key.
            EnsureTodayReviewDate();
            _lblDailyStreak.Text = _settings.DailyReviewCount > 0 ? string.Format("🔥 امروز {0} لغت مرور شد", _settings.DailyReviewCount) : "مرور هوشمند با تلفظ خودکار و کلید Space";
            UpdateHeaderTabsVisual();

            List<VocabItem> filtered = GetFilteredVocab();
            // This raw trimmed query, not lower-cased, is used only to choose the empty-state
            // message.
            string q = _txtVocabSearch != null && _txtVocabSearch.Text != null ? _txtVocabSearch.Text.Trim() : "";

            // An empty result shows one explanatory card and returns early. Messages are chosen in
            // order: an active search; an empty vocabulary; the learning filter with everything
            // mastered; otherwise the mastered or all filter with nothing in it.
            if (filtered.Count == 0)
            {
                Border emptyCard = new Border();
                emptyCard.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
                emptyCard.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
                emptyCard.BorderThickness = new Thickness(1);
                emptyCard.CornerRadius = new CornerRadius(10);
                emptyCard.Padding = new Thickness(14, 18, 14, 18);
                emptyCard.Margin = new Thickness(0, 14, 0, 0);

                StackPanel emptyStack = new StackPanel();
                TextBlock eTitle = new TextBlock();
                eTitle.FontSize = 12.5;
                eTitle.FontWeight = FontWeights.SemiBold;
                eTitle.TextAlignment = TextAlignment.Center;
                eTitle.TextWrapping = TextWrapping.Wrap;
                eTitle.FlowDirection = FlowDirection.RightToLeft;
                eTitle.Margin = new Thickness(0, 0, 0, 6);
                eTitle.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextPrimary");

                TextBlock eHint = new TextBlock();
                eHint.FontSize = 11;
                eHint.TextAlignment = TextAlignment.Center;
                eHint.TextWrapping = TextWrapping.Wrap;
                eHint.FlowDirection = FlowDirection.RightToLeft;
                eHint.LineHeight = 18;
                eHint.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextMuted");

                if (!string.IsNullOrEmpty(q))
                {
                    eTitle.Text = "کلمه‌ای با این جستجو پیدا نشد";
                    eHint.Text = "عبارت جستجو را تغییر دهید یا فیلتر «همه» را انتخاب کنید.";
                }
                else if (_vocab.Count == 0)
                {
                    eTitle.Text = "کلمات مهم را برای مرور ذخیره کنید";
                    eHint.Text = "روی هر کلمه دکمه ★ دکمه جادویی یا Ctrl+Alt+هایلایت بزنید\nیا بعد از ترجمه روی دکمه ★ ذخیره کلیک کنید.";
                }
                else if (_vocabFilter == "learning")
                {
                    eTitle.Text = "همه کلماتتان را یاد گرفتید ✓";
                    eHint.Text = "برای مرور دوباره می‌توانید تب «یاد گرفتم ✓» یا «همه» را باز کنید.";
                }
                else
                {
                    eTitle.Text = "هنوز کلمه‌ای در این بخش نیست";
                    eHint.Text = "با دکمه «▶ شروع تمرین» مرور کنید و کلمات آسان را «✓ بلدم» بزنید.";
                }

                emptyStack.Children.Add(eTitle);
                emptyStack.Children.Add(eHint);
                emptyCard.Child = emptyStack;
                _vocabListStack.Children.Add(emptyCard);
                return;
            }

            // Each card has a top row with the language badge, word and action buttons. Its bottom
            // row swaps between the read-only meaning panel and an inline editor.
            for (int idx = 0; idx < filtered.Count; idx++)
            {
                VocabItem item = filtered[idx];
                Border card = new Border();
                card.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
                // Mastered words get the success-coloured border, so they stand apart from words
                // still being learned.
                card.SetResourceReference(Border.BorderBrushProperty, item.Mastered ? "Glass_Success" : "Glass_Border");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(10);
                card.Padding = new Thickness(11, 9, 11, 9);
                card.Margin = new Thickness(0, 0, 0, 7);

                Grid g = new Grid();
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid topGrid = new Grid();
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel leftStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Border langBadge = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1.5, 6, 1.5),
                    Margin = new Thickness(0, 0, 7, 0)
                };
                langBadge.SetResourceReference(Border.BackgroundProperty, "Glass_AccentSoft");
                langBadge.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
                TextBlock langText = new TextBlock
                {
                    Text = FormatVocabLanguage(item.Language),
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold
                };
                langText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Accent");
                langBadge.Child = langText;

                TextBlock word = new TextBlock();
                word.Text = item.Word;
                word.FontSize = 13.5;
                word.FontWeight = FontWeights.SemiBold;
                word.TextWrapping = TextWrapping.Wrap;
                // Direction is judged per string, so Persian or Arabic text runs right-to-left and
                // other text left-to-right.
                word.FlowDirection = TranslationService.IsMostlyPersianOrArabic(item.Word) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                word.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextPrimary");

                leftStack.Children.Add(langBadge);
                leftStack.Children.Add(word);
                Grid.SetColumn(leftStack, 0);
                topGrid.Children.Add(leftStack);

                StackPanel btnStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // This local is declared inside the loop body. Each card's closures capture it, so
                // each card's buttons act on their own item.
                VocabItem captured = item;

                Button btnMastered = new Button
                {
                    Content = captured.Mastered ? "تمرین مجدد" : "✓ بلدم",
                    BorderThickness = new Thickness(1),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(7, 2.5, 7, 2.5),
                    Margin = new Thickness(0, 0, 3, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                if (captured.Mastered)
                {
                    btnMastered.SetResourceReference(Button.BackgroundProperty, "Glass_Card");
                    btnMastered.SetResourceReference(Button.ForegroundProperty, "Glass_TextSecondary");
                }
                else
                {
                    btnMastered.SetResourceReference(Button.BackgroundProperty, "Glass_AccentSoft");
                    btnMastered.SetResourceReference(Button.ForegroundProperty, "Glass_Accent");
                }
                btnMastered.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
                ApplyFlatRoundedTemplate(btnMastered, 6);
                btnMastered.Click += delegate(object s, RoutedEventArgs ev)
                {
                    ToggleMastered(captured);
                };

                // دکمه تلفظ فقط با آیکون بلندگو و موج، بدون متن
                Button btnSpeak = CreateVectorButton("M3,8 H6.5 L11,4 V16 L6.5,12 H3 V8 Z M13.5,6.5 C14.8,7.8 14.8,12.2 13.5,13.5 M15.8,4.5 C18,6.8 18,13.2 15.8,15.5", true, "تلفظ", out System.Windows.Shapes.Path _pVocalSpeaker);
                // The three icon buttons share a fixed 22 by 22 size, so they line up with the
                // text button in the row.
                btnSpeak.Width = 22;
                btnSpeak.Height = 22;
                // Speaks the non-Persian side. When Language is exactly "fa" (case-sensitive),
                // Meaning is spoken as English. Otherwise Word is spoken in the item's own
                // Language, with the male-voice setting passed through.
                btnSpeak.Click += async delegate(object s, RoutedEventArgs ev)
                {
                    string speech = captured.Language == "fa" ? captured.Meaning : captured.Word;
                    string speakLang = captured.Language == "fa" ? "en" : captured.Language;
                    await _translator.SpeakAsync(speech, speakLang, _settings.TtsMaleVoice);
                };

                // دکمه ویرایش: آیکون مداد به‌جای کلمه +
                Button btnEdit = CreateVectorButton("M3,13.8 L12.2,4.6 L15.4,7.8 L6.2,17 H3 V13.8 Z M13.4,3.4 L14.8,2 L18,5.2 L16.6,6.6 Z", true, "ویرایش معنی و مثال", out System.Windows.Shapes.Path _pPencilEdit);
                btnEdit.Width = 22;
                btnEdit.Height = 22;

                // دکمه حذف: آیکون سطل زباله به‌جای حرف ✕
                Button btnDelete = CreateVectorButton("M4,5 H16 M7,5 V3.5 H13 V5 M6,5 L6.8,16 H13.2 L14,5", true, "حذف کلمه", out System.Windows.Shapes.Path _pTrashDel);
                btnDelete.Width = 22;
                btnDelete.Height = 22;
                // Reads whether the Id was active before removing it, because afterwards it can no
                // longer be checked. The item then leaves both `_vocab` and ActiveVocabWords, and
                // both files are saved. Active overlays are restored only for a previously active
                // word. If the flashcard panel is visible, the deck is rebuilt without the word;
                // otherwise the list is redrawn.
                btnDelete.Click += delegate(object s, RoutedEventArgs ev)
                {
                    bool wasActive = _settings.ActiveVocabWords.Contains(captured.Id);
                    _vocab.Remove(captured);
                    _settings.ActiveVocabWords.Remove(captured.Id);
                    SettingsService.SaveVocab(_vocab);
                    SettingsService.SaveSettings(_settings);
                    if (wasActive)
                    {
                        RestoreActiveVocabOverlaysAfterWindowClose();
                    }
                    if (_flashcardPanel.Visibility == Visibility.Visible)
                    {
                        StartFlashcards();
                    }
                    else
                    {
                        PopulateVocabOverlay();
                    }
                };

                btnStack.Children.Add(btnMastered);
                btnStack.Children.Add(btnSpeak);
                btnStack.Children.Add(btnEdit);
                btnStack.Children.Add(btnDelete);
                Grid.SetColumn(btnStack, 1);
                topGrid.Children.Add(btnStack);

                Grid.SetRow(topGrid, 0);
                g.Children.Add(topGrid);

                StackPanel meaningPanel = new StackPanel();
                meaningPanel.Margin = new Thickness(0, 6, 0, 0);

                TextBlock meaning = new TextBlock();
                meaning.Text = item.Meaning;
                meaning.FontSize = 12.5;
                meaning.FontWeight = FontWeights.Medium;
                meaning.TextWrapping = TextWrapping.Wrap;
                meaning.FlowDirection = TranslationService.IsMostlyPersianOrArabic(item.Meaning) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                meaning.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Success");
                meaningPanel.Children.Add(meaning);

                // The same cleaned example feeds the display line and the editor's example box.
                // Saving an example that came from Notes therefore writes it into Example, which
                // then takes precedence in `GetCleanExample`.
                string cleanExample = GetCleanExample(item);
                if (!string.IsNullOrWhiteSpace(cleanExample))
                {
                    TextBlock example = new TextBlock();
                    example.Text = "مثال: " + cleanExample;
                    example.FontSize = 10.5;
                    example.TextWrapping = TextWrapping.Wrap;
                    example.Margin = new Thickness(0, 4, 0, 0);
                    example.FlowDirection = TranslationService.IsMostlyPersianOrArabic(cleanExample) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                    example.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextMuted");
                    meaningPanel.Children.Add(example);
                }

                // The editor starts collapsed and holds copies of the current values. Nothing on
                // the item changes until Save is pressed.
                StackPanel editBox = new StackPanel();
                editBox.Margin = new Thickness(0, 6, 0, 0);
                editBox.Visibility = Visibility.Collapsed;

                var txtEditMeaning = CreateSettingTextBox("معنی");
                txtEditMeaning.Text = item.Meaning ?? "";
                txtEditMeaning.FlowDirection = FlowDirection.RightToLeft;

                var txtEditExample = CreateSettingTextBox("مثال اختیاری");
                txtEditExample.Text = cleanExample;

                StackPanel actionsStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right
                };

                Button btnSave = CreateMiniTextButton("ذخیره ✓", "ذخیره تغییرات");
                btnSave.SetResourceReference(Button.BackgroundProperty, "Glass_AccentDark");
                btnSave.Foreground = UiBrushes.White;
                // Save writes the trimmed text straight into the shared item, persists the whole
                // `_vocab` list, then rebuilds the list, which also closes the editor. An emptied
                // example box stores "" in Example, so `GetCleanExample` falls back to the Notes
                // marker again.
                btnSave.Click += delegate(object s, RoutedEventArgs ev)
                {
                    captured.Meaning = txtEditMeaning.Text.Trim();
                    captured.Example = txtEditExample.Text.Trim();
                    SettingsService.SaveVocab(_vocab);
                    PopulateVocabOverlay();
                };

                Button btnCancel = CreateMiniTextButton("لغو", "لغو");
                // Cancel only swaps the panels back. The text boxes are not reset here, so their
                // edits stay visible if the editor is reopened before the list is rebuilt.
                btnCancel.Click += delegate(object s, RoutedEventArgs ev)
                {
                    editBox.Visibility = Visibility.Collapsed;
                    meaningPanel.Visibility = Visibility.Visible;
                };

                actionsStack.Children.Add(btnCancel);
                actionsStack.Children.Add(btnSave);

                editBox.Children.Add(txtEditMeaning);
                editBox.Children.Add(txtEditExample);
                editBox.Children.Add(actionsStack);

                // The first click shows the editor and hides the meaning; a second click reverses
                // it.
                btnEdit.Click += delegate(object s, RoutedEventArgs ev)
                {
                    bool opening = editBox.Visibility != Visibility.Visible;
                    editBox.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
                    meaningPanel.Visibility = opening ? Visibility.Collapsed : Visibility.Visible;
                };

                StackPanel contentStack = new StackPanel();
                contentStack.Children.Add(meaningPanel);
                contentStack.Children.Add(editBox);
                Grid.SetRow(contentStack, 1);
                g.Children.Add(contentStack);

                card.Child = g;
                _vocabListStack.Children.Add(card);
            }
        }

        /// <summary>
        /// Flashcards require Pro; without it, only the count label changes. When the panel is
        /// showing, this stops speech, hides the panel, shows the list and rebuilds it so review
        /// results appear. Otherwise it starts a new session.
        /// </summary>
        private void BtnFlashToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseService.IsProUnlocked(_settings))
            {
                _lblVocabCount.Text = "تمرین فلش‌کارت در نسخه Pro فعال است";
                return;
            }
            if (_flashcardPanel.Visibility == Visibility.Visible)
            {
                _translator.StopSpeaking();
                _flashcardPanel.Visibility = Visibility.Collapsed;
                _vocabScroll.Visibility = Visibility.Visible;
                _btnFlashToggle.Content = "▶ شروع تمرین";
                PopulateVocabOverlay();
            }
            else
            {
                StartFlashcards();
            }
        }

        /// <summary>
        /// Builds the deck from the current filter and search, preferring unmastered items.
        /// Fallbacks apply in order: all filtered items if none are unmastered; unmastered items
        /// from the whole vocabulary if the filter left nothing; every saved word if all are
        /// mastered. Only an empty vocabulary ends with a message and no session.
        /// </summary>
        private void StartFlashcards()
        {
            List<VocabItem> filtered = GetFilteredVocab();
            _flashDeck = new List<VocabItem>();
            for (int i = 0; i < filtered.Count; i++)
            {
                if (!filtered[i].Mastered) _flashDeck.Add(filtered[i]);
            }
            if (_flashDeck.Count == 0)
            {
                // This assigns the same list instance. If it is empty, the next block adds into
                // it; `filtered` is not read after this point.
                _flashDeck = filtered;
            }
            if (_flashDeck.Count == 0)
            {
                for (int i = 0; i < _vocab.Count; i++)
                {
                    if (!_vocab[i].Mastered) _flashDeck.Add(_vocab[i]);
                }
                if (_flashDeck.Count == 0 && _vocab.Count > 0)
                {
                    _flashDeck = new List<VocabItem>(_vocab);
                }
            }
            if (_flashDeck.Count == 0)
            {
                _lblVocabCount.Text = "ابتدا یک کلمه ذخیره کنید";
                return;
            }
            // Least-reviewed words come first. Ties go to the earlier NextReviewAt, compared as
            // ordinal strings in the "yyyy-MM-dd" form written by the grading buttons. A missing
            // date counts as "" and sorts ahead of any date. `List.Sort` is not stable, so items
            // equal on both keys may come in any order.
            _flashDeck.Sort(delegate(VocabItem a, VocabItem b)
            {
                int diff = a.ReviewCount.CompareTo(b.ReviewCount);
                if (diff != 0) return diff;
                return string.Compare(a.NextReviewAt ?? "", b.NextReviewAt ?? "", StringComparison.Ordinal);
            });

            // The session always starts at the first card. The list is hidden and the panel shown
            // before the first card is drawn.
            _flashIndex = 0;
            _vocabScroll.Visibility = Visibility.Collapsed;
            _flashcardPanel.Visibility = Visibility.Visible;
            _btnFlashToggle.Content = "بازگشت به لیست";
            UpdateHeaderTabsVisual();
            ShowCurrentFlashcard();
        }

        /// <summary>
        /// Draws the card at `_flashIndex`. It has a front face with the word and a pronounce
        /// button, and an answer face with meaning, example, replay and the two grading buttons.
        /// Both faces are stacked in one Grid with only one visible at a time. Handlers capture
        /// this card's item and faces, and the panel's previous content is dropped first.
        /// </summary>
        private async void ShowCurrentFlashcard()
        {
            _flashcardPanel.Child = null;

            // An index past the end restarts the session, rebuilding the deck from current data.
            if (_flashIndex >= _flashDeck.Count)
            {
                StartFlashcards();
                return;
            }

            VocabItem item = _flashDeck[_flashIndex];

            Grid cardContainer = new Grid();

            // Card Front
            Border cardFront = new Border();
            cardFront.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
            cardFront.SetResourceReference(Border.BorderBrushProperty, "Glass_Accent");
            cardFront.BorderThickness = new Thickness(2.5);
            cardFront.CornerRadius = new CornerRadius(12);
            cardFront.Padding = new Thickness(15);
            cardFront.HorizontalAlignment = HorizontalAlignment.Stretch;
            cardFront.VerticalAlignment = VerticalAlignment.Stretch;

            StackPanel floatStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            
            TextBlock wordText = new TextBlock
            {
                Text = item.Word,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            wordText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextPrimary");

            // The label invites clicking to see the meaning, but this button's Click handler only
            // speaks the word. The card flips through the MouseLeftButtonUp handler on the front
            // border.
            Button speakBtn = new Button
            {
                Content = "برای مشاهده معنی کلیک کنید",
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(1),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            speakBtn.SetResourceReference(Button.BackgroundProperty, "Glass_AccentSoft");
            speakBtn.SetResourceReference(Button.ForegroundProperty, "Glass_Accent");
            speakBtn.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
            ApplyFlatRoundedTemplate(speakBtn, 5);

            floatStack.Children.Add(wordText);
            floatStack.Children.Add(speakBtn);
            cardFront.Child = floatStack;

            // Card Answer
            Border cardAnswer = new Border();
            cardAnswer.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
            cardAnswer.SetResourceReference(Border.BorderBrushProperty, "Glass_Pro");
            cardAnswer.BorderThickness = new Thickness(2);
            cardAnswer.CornerRadius = new CornerRadius(12);
            cardAnswer.Padding = new Thickness(15);
            cardAnswer.HorizontalAlignment = HorizontalAlignment.Stretch;
            cardAnswer.VerticalAlignment = VerticalAlignment.Stretch;
            // The answer face starts collapsed, so each new card opens on the word.
            cardAnswer.Visibility = Visibility.Collapsed;

            StackPanel answerStack = new StackPanel();

            TextBlock meaningText = new TextBlock
            {
                Text = item.Meaning,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            meaningText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_Success");

            string cleanExample = GetCleanExample(item);
            TextBlock exampleText = new TextBlock
            {
                Text = cleanExample,
                FontSize = 11.5,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = TranslationService.IsMostlyPersianOrArabic(cleanExample) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                Margin = new Thickness(0, 0, 0, 12)
            };
            exampleText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextSecondary");

            Button btnSpeakBack = new Button
            {
                Content = "تلفظ مجدد",
                BorderThickness = new Thickness(1),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(7, 3.2, 7, 3.2),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnSpeakBack.SetResourceReference(Button.BackgroundProperty, "Glass_AccentSoft");
            btnSpeakBack.SetResourceReference(Button.ForegroundProperty, "Glass_Accent");
            btnSpeakBack.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
            ApplyFlatRoundedTemplate(btnSpeakBack, 6);
            btnSpeakBack.Click += async delegate(object s, RoutedEventArgs ev)
            {
                // Replay speaks Word in the item's own Language, or English when none is stored.
                await _translator.SpeakAsync(item.Word, string.IsNullOrEmpty(item.Language) ? "en" : item.Language, _settings.TtsMaleVoice);
            };

            StackPanel actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FlowDirection = FlowDirection.RightToLeft
            };

            Button btnDidntKnow = new Button
            {
                Content = "✗ بلد نبودم",
                BorderThickness = new Thickness(1),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 5.5, 8, 5.5),
                Margin = new Thickness(0, 0, 5, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnDidntKnow.SetResourceReference(Button.BackgroundProperty, "Glass_Card");
            btnDidntKnow.SetResourceReference(Button.ForegroundProperty, "Glass_TextSecondary");
            btnDidntKnow.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
            ApplyFlatRoundedTemplate(btnDidntKnow, 7);

            Button btnMastered = new Button
            {
                Content = "بلدم ✓",
                BorderThickness = new Thickness(1),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(8, 5.5, 8, 5.5),
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnMastered.SetResourceReference(Button.BackgroundProperty, "Glass_AccentDark");
            btnMastered.Foreground = UiBrushes.White;
            btnMastered.BorderBrush = System.Windows.Media.Brushes.Transparent;
            ApplyFlatRoundedTemplate(btnMastered, 7);

            actionRow.Children.Add(btnMastered);
            actionRow.Children.Add(btnDidntKnow);

            answerStack.Children.Add(meaningText);
            answerStack.Children.Add(exampleText);
            answerStack.Children.Add(btnSpeakBack);
            answerStack.Children.Add(actionRow);
            cardAnswer.Child = answerStack;

            // Clicking either face swaps to the other, so the user can flip back and forth before
            // grading.
            cardFront.MouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                cardFront.Visibility = Visibility.Collapsed;
                cardAnswer.Visibility = Visibility.Visible;
            };

            cardAnswer.MouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                cardAnswer.Visibility = Visibility.Collapsed;
                cardFront.Visibility = Visibility.Visible;
            };

            speakBtn.Click += async delegate(object sender, RoutedEventArgs e)
            {
                await _translator.SpeakAsync(item.Word, string.IsNullOrEmpty(item.Language) ? "en" : item.Language, _settings.TtsMaleVoice);
            };

            btnMastered.Click += delegate(object sender, RoutedEventArgs e)
            {
                item.ReviewCount++;
                item.Mastered = true;
                item.NextReviewAt = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd");
                IncrementDailyReview();
                SettingsService.SaveVocab(_vocab);
                AdvanceFlashcard();
            };

            // "Didn't know" counts the review and schedules the word one day from today. It leaves
            // Mastered unchanged, so an already mastered word stays mastered.
            btnDidntKnow.Click += delegate(object sender, RoutedEventArgs e)
            {
                item.ReviewCount++;
                item.NextReviewAt = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
                SettingsService.SaveVocab(_vocab);
                AdvanceFlashcard();
            };

            cardContainer.Children.Add(cardFront);
            cardContainer.Children.Add(cardAnswer);

            _flashcardPanel.Child = cardContainer;
            if (_settings.FlashcardAutoSpeak)
            {
                await _translator.SpeakAsync(item.Word, string.IsNullOrEmpty(item.Language) ? "en" : item.Language, _settings.TtsMaleVoice);
            }
        }

        /// <summary>
        /// Steps to the next card. Past the last card, the deck is rebuilt. Words marked mastered
        /// drop out while unmastered ones remain, and once everything is mastered the full list
        /// cycles again. An empty deck does nothing.
        /// </summary>
        private void AdvanceFlashcard()
        {
            if (_flashDeck.Count == 0) return;
            _flashIndex++;
            if (_flashIndex >= _flashDeck.Count)
            {
                StartFlashcards();
            }
            else
            {
                ShowCurrentFlashcard();
            }
        }

        /// <summary>
        /// Export requires Pro and uses the same filter and search as the visible list. For
        /// example, exporting with "mastered" selected writes only mastered words. The file path is
        /// a fixed name on the user's desktop. Any exception from locating or writing it becomes a
        /// warning toast.
        /// </summary>
        private void BtnExportVocab_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseService.IsProUnlocked(_settings))
            {
                _lblVocabCount.Text = "(خروجی CSV مخصوص نسخه Pro است)";
                return;
            }
            List<VocabItem> filtered = GetFilteredVocab();
            if (filtered.Count == 0)
            {
                _lblVocabCount.Text = "(لیست خالی است)";
                return;
            }
            try
            {
                string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string path = System.IO.Path.Combine(desk, "CornerTranslator-Vocab.csv");
                SettingsService.ExportVocabCsv(filtered, path);
                ShowToast("✓ فایل CSV روی دسکتاپ ذخیره شد", "Glass_Success");
            }
            catch
            {
                ShowToast("خطا در خروجی CSV", "Glass_Amber");
            }
        }

        /// <summary>
        /// Keeps history newest-first, ignoring a blank source or translation. If the newest entry
        /// has exactly the same source text (ordinal), its translation and time are updated in
        /// place instead of adding a duplicate. Its stored languages are left as they were.
        /// Otherwise, a new entry goes to the front. The list is saved after every accepted call.
        /// </summary>
        private void AddToHistory(string source, string translated, string srcLang, string tgtLang)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(translated)) return;

            if (_history.Count > 0 && string.Equals(_history[0].SourceText, source, StringComparison.Ordinal))
            {
                _history[0].TranslatedText = translated;
                _history[0].Timestamp = DateTime.Now.ToString("HH:mm");
            }
            else
            {
                HistoryItem item = new HistoryItem
                {
                    SourceText = source,
                    TranslatedText = translated,
                    SourceLang = srcLang,
                    TargetLang = tgtLang,
                    Timestamp = DateTime.Now.ToString("HH:mm")
                };
                _history.Insert(0, item);
                // For example, with 30 entries, inserting makes 31, and `RemoveRange(30, 1)` drops
                // the last and oldest one.
                if (_history.Count > 30)
                {
                    _history.RemoveRange(30, _history.Count - 30);
                }
            }
            SettingsService.SaveHistory(_history);
        }

        /// <summary>
        /// Rebuilds the history list on each call in stored newest-first order. A lower-cased query
        /// must appear in the source or translated text; null text counts as empty.
        /// </summary>
        private void PopulateHistoryOverlay()
        {
            _historyStack.Children.Clear();
            string q = _txtHistorySearch != null && _txtHistorySearch.Text != null ? _txtHistorySearch.Text.Trim().ToLowerInvariant() : "";
            List<HistoryItem> filtered = new List<HistoryItem>();

            for (int i = 0; i < _history.Count; i++)
            {
                HistoryItem h = _history[i];
                if (!string.IsNullOrEmpty(q))
                {
                    string s = h.SourceText != null ? h.SourceText.ToLowerInvariant() : "";
                    string t = h.TranslatedText != null ? h.TranslatedText.ToLowerInvariant() : "";
                    if (!s.Contains(q) && !t.Contains(q)) continue;
                }
                filtered.Add(h);
            }

            // The empty message distinguishes an empty history from a search with no matches.
            if (filtered.Count == 0)
            {
                TextBlock emptyText = new TextBlock();
                emptyText.Text = _history.Count == 0 ? "هنوز ترجمه‌ای ثبت نشده است." : "موردی با این جستجو پیدا نشد.";
                emptyText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextMuted");
                emptyText.FontSize = 12;
                emptyText.HorizontalAlignment = HorizontalAlignment.Center;
                emptyText.Margin = new Thickness(0, 30, 0, 0);
                _historyStack.Children.Add(emptyText);
                return;
            }

            for (int i = 0; i < filtered.Count; i++)
            {
                HistoryItem item = filtered[i];
                Border card = new Border();
                card.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
                card.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
                card.BorderThickness = new Thickness(1);
                card.CornerRadius = new CornerRadius(9);
                card.Padding = new Thickness(10, 7, 10, 7);
                card.Margin = new Thickness(0, 0, 0, 6);
                card.Cursor = System.Windows.Input.Cursors.Hand;

                StackPanel stack = new StackPanel();
                TextBlock sourceText = new TextBlock();
                // Long texts are clipped for the card: 90 characters for the source and 100 for
                // the translation, plus "...". Direction is still judged on the full text.
                sourceText.Text = item.SourceText.Length > 90 ? item.SourceText.Substring(0, 90) + "..." : item.SourceText;
                sourceText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextSecondary");
                sourceText.FontSize = 11.5;
                sourceText.TextWrapping = TextWrapping.Wrap;
                sourceText.FlowDirection = TranslationService.IsMostlyPersianOrArabic(item.SourceText) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

                TextBlock translatedText = new TextBlock();
                translatedText.Text = item.TranslatedText.Length > 100 ? item.TranslatedText.Substring(0, 100) + "..." : item.TranslatedText;
                translatedText.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextPrimary");
                translatedText.FontSize = 12.5;
                translatedText.FontWeight = FontWeights.Medium;
                translatedText.Margin = new Thickness(0, 3, 0, 0);
                translatedText.TextWrapping = TextWrapping.Wrap;
                translatedText.FlowDirection = TranslationService.IsMostlyPersianOrArabic(item.TranslatedText) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

                stack.Children.Add(sourceText);
                stack.Children.Add(translatedText);
                card.Child = stack;

                // Clicking a card closes the history overlay, refreshes the header tabs and puts
                // only the source text back into the input box. The saved translation is not
                // written to the output here.
                card.MouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
                {
                    _historyOverlay.Visibility = Visibility.Collapsed;
                    UpdateHeaderTabsVisual();
                    _txtSource.Text = item.SourceText;
                };
                _historyStack.Children.Add(card);
            }
        }

        /// <summary>
        /// Clears the list in memory and in the saved file, then redraws to show the "no
        /// translations yet" message.
        /// </summary>
        private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
        {
            _history.Clear();
            SettingsService.SaveHistory(_history);
            PopulateHistoryOverlay();
        }

        /// <summary>
        /// Pasting replaces the whole source text, focuses the box and moves the caret to the end.
        /// Clipboard exceptions are swallowed, since the clipboard can be held open by another
        /// process.
        /// </summary>
        private void BtnPaste_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (WpfClipboard.ContainsText())
                {
                    _txtSource.Text = WpfClipboard.GetText();
                    _txtSource.Focus();
                    _txtSource.CaretIndex = _txtSource.Text.Length;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clearing empties the source box and returns focus to it for new input.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _txtSource.Text = "";
            _txtSource.Focus();
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            CopyOutputToClipboard();
        }

        /// <summary>
        /// Same copy as the plain copy button, then the window collapses to its pill form.
        /// </summary>
        private void BtnCopyAndCollapse_Click(object sender, RoutedEventArgs e)
        {
            CopyOutputToClipboard();
            CollapseToPill();
        }

        /// <summary>
        /// Blank output is not copied. The trimmed text is kept in `_lastSelfCopiedText`, and the
        /// untrimmed text goes to the clipboard. Stopping before starting restarts the feedback
        /// timer's interval, so a second copy extends the "copied" state instead of ending it
        /// early.
        /// </summary>
        private void CopyOutputToClipboard()
        {
            string t = _txtOutput.Text;
            if (string.IsNullOrWhiteSpace(t)) return;
            try
            {
                _lastSelfCopiedText = t.Trim();
                WpfClipboard.SetText(t);
                _btnCopy.Content = "✓ کپی شد";
                _btnCopy.SetResourceReference(Button.BackgroundProperty, "Glass_Success");
                _copyFeedbackTimer.Stop();
                _copyFeedbackTimer.Start();
                ShowToast("✓ ترجمه کپی شد", "Glass_Success");
            }
            catch { }
        }

        /// <summary>
        /// The tick is one-shot: the timer stops itself and restores the copy button's label and
        /// accent background.
        /// </summary>
        private void CopyFeedbackTimer_Tick(object sender, EventArgs e)
        {
            _copyFeedbackTimer.Stop();
            _btnCopy.Content = "کپی ترجمه";
            _btnCopy.SetResourceReference(Button.BackgroundProperty, "Glass_AccentDark");
        }

        /// <summary>
        /// Speaks the trimmed source in the last detected language. When none is recorded, it uses
        /// a hint that is "fr" or "en" depending on `LooksLikeFrench`. Blank input does nothing.
        /// </summary>
        private async void BtnSpeakSource_Click(object sender, RoutedEventArgs e)
        {
            string t = _txtSource.Text == null ? "" : _txtSource.Text.Trim();
            if (string.IsNullOrWhiteSpace(t)) return;
            string hintLang = TranslationService.LooksLikeFrench(t) ? "fr" : "en";
            await _translator.SpeakAsync(t, _lastDetectedLang ?? hintLang, _settings.TtsMaleVoice);
        }

        /// <summary>
        /// Speaks the trimmed output in the last effective target language, defaulting to English
        /// when none is set. Blank output does nothing.
        /// </summary>
        private async void BtnSpeakOutput_Click(object sender, RoutedEventArgs e)
        {
            string t = _txtOutput.Text == null ? "" : _txtOutput.Text.Trim();
            if (string.IsNullOrWhiteSpace(t)) return;
            await _translator.SpeakAsync(t, _lastEffectiveTargetLang ?? "en", _settings.TtsMaleVoice);
        }

    }
}
