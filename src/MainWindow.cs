/*
 * Builds and wires the main translator window. The constructor loads settings, history and
 * vocabulary through SettingsService, creates three dispatcher timers, a selection watcher and two
 * helper windows, and subscribes to their events. It then configures the window, builds the whole
 * UI in code, sets up the tray icon and pushes the settings into the controls. BuildUi layers the
 * history, vocabulary and settings overlays, a toast and a collapsed mini pill around a four-row
 * panel. Dropped image files go through OCR and then translation. Dropped text is trimmed and
 * capped at 6000 characters, and it can switch the target language to English before it is
 * translated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CornerTranslator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; it is the object that the drop handler mutates when it
        /// swaps the target language.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly TranslationService _translator;
        /// <summary>
        /// History and vocabulary lists are loaded at startup and shared with the rest of the
        /// window; the selection popup reaches the vocabulary only through IsWordInVocab and
        /// SaveOrToggleVocabItem.
        /// </summary>
        private readonly List<HistoryItem> _history;
        private readonly List<VocabItem> _vocab;
        private readonly DispatcherTimer _debounceTimer;
        private readonly DispatcherTimer _copyFeedbackTimer;
        private readonly DispatcherTimer _toastTimer;
        private readonly SelectionWatcher _selectionWatcher;
        private readonly FloatingActionPillWindow _floatingPill;
        private readonly SelectionPopupWindow _selectionPopup;
        private HwndSource _hwndSource;
        private Forms.NotifyIcon _trayIcon;
        private Forms.ToolStripMenuItem _trayAutoWatchMenuItem;
        private Forms.ToolStripMenuItem _traySelectionMenuItem;
        private Forms.ToolStripMenuItem _traySmartPillMenuItem;
        /// <summary>
        /// Replaced before each OCR-driven translation in Window_Drop, which first cancels the
        /// previous source.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _isCollapsed;
        private bool _isShuttingDown;
        private bool _isUpdatingUi;
        private bool _isSnippingActive;
        private Point _pillMouseDownPos;
        private bool _pillDragged;

        private Border _expandedRoot;
        private Border _miniPillRoot;
        private Ellipse _pillStatusDot;
        private TextBlock _lblPillBadge;
        private Border _toastBorder;
        private TextBlock _toastText;
        private Ellipse _headerWatchDot;

        private Button _btnTabTranslate;
        private Button _btnTabVocab;
        private Button _btnOcr;
        private Button _btnSelectionWatch;
        private Path _iconSelectionWatch;
        private Button _btnPin;
        private Path _iconPin;
        private Button _btnCollapse;

        private Border _tourCard;
        private ComboBox _cmbSource;
        private Button _btnTargetFa;
        private Button _btnTargetEn;
        private Button _btnTargetDe;
        private Button _btnMoreTarget;
        private ContextMenu _moreTargetMenu;
        private Button _btnSmartFlip;

        private TextBox _txtSource;
        private TextBlock _lblSourcePlaceholder;
        private TextBlock _lblDetectedLang;
        private TextBlock _lblCharCount;
        private TextBox _txtOutput;
        private TextBlock _lblOutputPlaceholder;
        private TextBlock _lblEngineBadge;
        private TextBlock _lblStatus;

        private StackPanel _mainToneBar;
        private Button _btnMainToneNatural;
        private Button _btnMainToneCasual;
        private Button _btnMainToneFormal;
        private Border _dictContainer;
        private StackPanel _dictStack;
        private Border _mainBackTransBox;
        private TextBlock _lblMainBackTrans;
        private Button _btnMainBackCheck;

        private Path _iconSpeakSrc;
        private Path _iconSpeakOut;
        private Button _btnMainSlow;
        private Button _btnCopy;
        private Button _btnCopyAndCollapse;
        private Button _btnMainStar;
        private Path _iconMainStar;
        private TextBlock _lblMainStarText;
        private TextBlock _lblFooterHint;

        private Border _historyOverlay;
        private TextBox _txtHistorySearch;
        private StackPanel _historyStack;

        private Border _vocabOverlay;
        private StackPanel _vocabListStack;
        private TextBlock _lblVocabCount;
        private TextBlock _lblDailyStreak;
        private TextBox _txtVocabSearch;
        private Button _btnFilterAll;
        private Button _btnFilterMastered;
        private Button _btnFilterLearning;
        private Button _btnFlashToggle;
        private ScrollViewer _vocabScroll;

        private Border _flashcardPanel;
        private TextBlock _lblFlashWord;
        private TextBlock _lblFlashLang;
        private TextBlock _lblFlashMeaning;
        private TextBlock _lblFlashNotes;
        private TextBlock _lblFlashProgress;
        private CheckBox _chkFlashAutoSpeak;
        private Button _btnFlashReveal;
        /// <summary>
        /// Position inside _flashDeck, so it is only meaningful while the deck holds at least one
        /// card.
        /// </summary>
        private int _flashIndex;
        /// <summary>
        /// Vocabulary list filter, set to "learning" when the window is created.
        /// </summary>
        private string _vocabFilter = "learning";
        private List<VocabItem> _flashDeck = new List<VocabItem>();

        private Border _settingsOverlay;
        private Button _btnBackdropAcrylic;
        private Button _btnBackdropMica;
        private Button _btnBackdropMicaAlt;
        private Slider _sldGlassTint;
        private TextBlock _lblGlassTintVal;
        private ComboBox _cmbCornerPos;
        private ComboBox _cmbHotkey;
        /// <summary>
        /// Default label for the hotkey combo.
        /// </summary>
        private string _hotkeyLabel = "Ctrl+Alt+T";
        private ComboBox _cmbHighlightMode;
        private CheckBox _chkHoverExpandPill;
        private ComboBox _cmbTranslateHighlightKey;
        private ComboBox _cmbSaveVocabHighlightKey;
        private CheckBox _chkSmartFlip;
        private CheckBox _chkAutoSelection;
        private CheckBox _chkAutoWatch;
        private CheckBox _chkSlowSpeech;
        private CheckBox _chkFlashAutoSpeakSetting;
        private CheckBox _chkStartCollapsed;
        private CheckBox _chkAutoStart;
        private ComboBox _cmbEngine;
        private StackPanel _aiConfigPanel;
        private TextBox _txtApiKey;
        private TextBox _txtAiModel;
        private TextBox _txtOpenAiBase;
        private ComboBox _cmbAiTone;
        private TextBlock _lblEngineTestStatus;
        private TextBlock _lblCacheInfo;
        private StackPanel _excludedAppsPanel;
        private TextBox _txtLicenseKey;
        private TextBlock _lblLicenseStatus;
        private TextBlock _lblDeviceId;

        private string _lastClipboardText = "";
        /// <summary>
        /// Updated whenever the selection popup reports that it copied text, so this window can
        /// tell its own copies apart from other clipboard text.
        /// </summary>
        private string _lastSelfCopiedText = "";
        private string _lastDetectedLang = "en";
        private string _lastEffectiveTargetLang = "fa";
        private string _lastMainNotes = "";
        private string _lastMainExample = "";
        private string _lastMainAudioUrl = "";

        private readonly List<Button> _themeButtons = new List<Button>();
        private readonly List<Button> _accentButtons = new List<Button>();

        public MainWindow()
        {
            _settings = SettingsService.LoadSettings();
            ThemeManager.ApplyTheme(_settings);

            _translator = new TranslationService();
            _translator.SpeakingStateChanged += OnSpeakingStateChanged;

            _history = SettingsService.LoadHistory();
            _vocab = SettingsService.LoadVocab();
            // Runs after _vocab is loaded, so any review-date bookkeeping it does sees the stored
            // vocabulary.
            EnsureTodayReviewDate();

            // Interval of 350 ms; the work on each tick is done in DebounceTimer_Tick.
            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _debounceTimer.Tick += DebounceTimer_Tick;

            _copyFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            _copyFeedbackTimer.Tick += CopyFeedbackTimer_Tick;

            // Used as a one-shot timer: the handler stops it first, then hides the toast. The null
            // check covers a tick before BuildUi has created the toast.
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
            _toastTimer.Tick += (s, e) =>
            {
                _toastTimer.Stop();
                if (_toastBorder != null)
                {
                    _toastBorder.Visibility = Visibility.Collapsed;
                }
            };

            // Takes the window's dispatcher, and its three events are wired to handlers on this
            // window.
            _selectionWatcher = new SelectionWatcher(Dispatcher);
            _selectionWatcher.SelectionCaptured += SelectionWatcher_SelectionCaptured;
            _selectionWatcher.PlainSelectionCaptured += SelectionWatcher_PlainSelectionCaptured;
            _selectionWatcher.MouseDownPoint += SelectionWatcher_MouseDownPoint;

            _floatingPill = new FloatingActionPillWindow(_settings);
            // The pill can ask for a process to be excluded, and the request is forwarded to
            // AddExcludedProcess.
            _floatingPill.ExcludeProcessRequested += procName => AddExcludedProcess(procName);
            _floatingPill.TranslateRequested += HandlePillClickAsync;
            _floatingPill.SpeakRequested += t => _ = _translator.SpeakAsync(t, TranslationService.LooksLikePersian(t) ? "fa" : "en", _settings.TtsMaleVoice);
            _floatingPill.ReplaceRequested += (t, pt, hwnd) => _ = TranslateAndReplaceInWindowAsync(t, hwnd);

            _selectionPopup = new SelectionPopupWindow(_translator, _settings);
            _selectionPopup.TextCopied += t => _lastSelfCopiedText = t;
            _selectionPopup.ReplaceInAppRequested += (hwnd, t) => _ = _selectionWatcher.PasteTranslationToWindowAsync(hwnd, t);
            _selectionPopup.OpenInMainRequested += (text, lang) =>
            {
                _settings.TargetLang = lang;
                UpdateTargetPillVisuals();
                _ = TranslateExternalTextAsync(text);
                RestoreAndFocus();
            };
            // The popup gets delegates instead of the vocabulary list, so lookups and saves still
            // go through this window's methods.
            _selectionPopup.IsWordSavedQuery = IsWordInVocab;
            _selectionPopup.SaveOrToggleVocabRequested = SaveOrToggleVocabItem;

            // ConfigureWindow and BuildUi run before InitTrayIcon and ApplySettingsToUi, so the
            // controls exist by the time settings are applied to the UI.
            ConfigureWindow();
            BuildUi();
            InitTrayIcon();
            ApplySettingsToUi();

            // Loaded, Closing and key handlers are attached last, after the UI tree is in place.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            PreviewKeyDown += MainWindow_PreviewKeyDown;
        }

        /// <summary>
        /// The handler is subscribed in the constructor before BuildUi runs, so the icons can still
        /// be null when it fires; in that case it does nothing.
        /// </summary>
        private void OnSpeakingStateChanged(bool speaking)
        {
            // Queues the update on the window's dispatcher, so it runs on the UI thread whichever
            // thread raises the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_iconSpeakSrc == null || _iconSpeakOut == null)
                {
                    return;
                }

                // Pulses and highlights the output speaker icon only while speech is active and
                // the expanded window is visible. Otherwise it stops the pulse and restores the
                // secondary text colour; for example, collapsing the window while speaking leaves
                // the icon calm when the next state change arrives.
                if (speaking && IsVisible && !_isCollapsed)
                {
                    _iconSpeakOut.SetResourceReference(Shape.StrokeProperty, "Glass_Accent");
                    UiEffects.StartPulse(_iconSpeakOut);
                }
                else
                {
                    UiEffects.StopPulse(_iconSpeakOut);
                    _iconSpeakOut.SetResourceReference(Shape.StrokeProperty, "Glass_TextSecondary");
                }
            }));
        }

        private void ConfigureWindow()
        {
            Title = "مترجم سریع گوشه";
            // A borderless window with no taskbar entry and no resizing. Its size and topmost flag
            // come from the settings loaded in the constructor.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;
            Topmost = _settings.AlwaysOnTop;
            // Enables drag-and-drop onto the whole window; DragOver decides what is accepted and
            // Drop does the work.
            AllowDrop = true;
            DragOver += Window_DragOver;
            Drop += Window_Drop;

            UiEffects.ApplyCrispTypography(this);
            SnapsToDevicePixels = true;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Unicode text, plain text and file lists are offered as a copy; anything else is
            // refused. Marking the event handled stops further routing.
            if (e.Data.GetDataPresent(DataFormats.UnicodeText) || 
                e.Data.GetDataPresent(DataFormats.Text) || 
                e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Async void event handler. Exceptions in the image path are caught inside it, and the
        /// text path awaits TranslateNow without a try block.
        /// </summary>
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            // A file drop takes this branch even when text formats are also present, so text
            // carried alongside files is ignored.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Only the first image file in the list is processed, because the loop returns
                    // after it whether OCR succeeds or fails. Non-image files are skipped, and a
                    // list with no images does nothing.
                    foreach (var file in files)
                    {
                        if (IsImageFile(file))
                        {
                            try
                            {
                                _btnCopy.IsEnabled = false;
                                _lblStatus.Text = "در حال استخراج متن تصویر و ترجمه...";
                                // Cancels any earlier token source and creates a new one whose
                                // token the OCR call takes.
                                _cts?.Cancel();
                                _cts = new CancellationTokenSource();
                                // The OCR text replaces the source box and is then translated. A
                                // newer drop or translation cancels this OCR quietly; any other
                                // failure lands in the last catch, which sets an error status
                                // and shows the exception message.
                                _txtSource.Text = await _translator.PerformOcrAsync(file, _cts.Token);
                                await TranslateNow();
                                ShowToast("متن تصویر با موفقیت ترجمه شد", "Glass_Success");
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception ex)
                            {
                                _lblStatus.Text = "خطا در پردازش تصویر";
                                ShowToast(ex.Message, "Glass_Amber");
                            }
                            _btnCopy.IsEnabled = true;
                            return;
                        }
                    }
                }
            }
            else
            {
                // Prefers UnicodeText and falls back to Text; if neither format is present, the
                // result is an empty string.
                string dropped = e.Data.GetDataPresent(DataFormats.UnicodeText)
                    ? (string)e.Data.GetData(DataFormats.UnicodeText)
                    : e.Data.GetDataPresent(DataFormats.Text)
                        ? (string)e.Data.GetData(DataFormats.Text)
                        : "";

                // A null payload becomes empty, and whitespace-only drops are dropped silently.
                dropped = (dropped ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(dropped))
                {
                    // With AutoLanguageSwap on, Persian-looking text switches the target to
                    // English in the shared settings. ApplySettingsToUi then refreshes the
                    // controls so they reflect the change before translating.
                    if (_settings.AutoLanguageSwap && TranslationService.LooksLikePersian(dropped))
                    {
                        _settings.TargetLanguage = "en";
                        ApplySettingsToUi();
                    }

                    // Caps the source at 6000 characters; a 7000-character drop keeps its first
                    // 6000 characters.
                    _txtSource.Text = dropped.Length > 6000
                        ? dropped.Substring(0, 6000)
                        : dropped;

                    ShowToast("متن مورد نظر رها شد ✓", "Glass_Success");
                    await TranslateNow();
                }
            }
        }

        private void BuildUi()
        {
            var rootGrid = new Grid();

            _expandedRoot = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11)
            };
            _expandedRoot.SetResourceReference(Border.BackgroundProperty, "Glass_WindowTint");
            _expandedRoot.SetResourceReference(Border.BorderBrushProperty, "Glass_BorderStrong");

            var containerGrid = new Grid();
            containerGrid.Children.Add(UiEffects.CreateTopSheenBar(10));

            var expandedContentGrid = new Grid();
            // Rows are header (44 px), language bar (42 px), body (remaining height) and footer
            // (26 px).
            expandedContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            expandedContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(42) });
            expandedContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            expandedContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26) });

            var header = BuildHeader();
            Grid.SetRow(header, 0);
            expandedContentGrid.Children.Add(header);

            var langBar = BuildLanguageBar();
            Grid.SetRow(langBar, 1);
            expandedContentGrid.Children.Add(langBar);

            var body = BuildBody();
            Grid.SetRow(body, 2);
            expandedContentGrid.Children.Add(body);

            var footer = BuildFooter();
            Grid.SetRow(footer, 3);
            expandedContentGrid.Children.Add(footer);

            // Each overlay spans rows 1 to 3, so the header stays visible. Overlays are added
            // after the body, so they draw above it when shown.
            _historyOverlay = BuildHistoryOverlay();
            Grid.SetRow(_historyOverlay, 1);
            Grid.SetRowSpan(_historyOverlay, 3);
            _historyOverlay.Visibility = Visibility.Collapsed;
            expandedContentGrid.Children.Add(_historyOverlay);

            _vocabOverlay = BuildVocabOverlay();
            Grid.SetRow(_vocabOverlay, 1);
            Grid.SetRowSpan(_vocabOverlay, 3);
            _vocabOverlay.Visibility = Visibility.Collapsed;
            expandedContentGrid.Children.Add(_vocabOverlay);

            _settingsOverlay = BuildSettingsOverlay();
            Grid.SetRow(_settingsOverlay, 1);
            Grid.SetRowSpan(_settingsOverlay, 3);
            _settingsOverlay.Visibility = Visibility.Collapsed;
            expandedContentGrid.Children.Add(_settingsOverlay);

            containerGrid.Children.Add(expandedContentGrid);

            // Added to the container after the content grid, so it draws on top. It ignores hit
            // testing, so clicks pass through it, and the 32 px bottom margin lifts it above the
            // 26 px footer.
            _toastBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 32),
                Padding = new Thickness(12, 5, 12, 5),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _toastBorder.SetResourceReference(Border.BackgroundProperty, "Glass_PillBg");
            _toastBorder.SetResourceReference(Border.BorderBrushProperty, "Glass_BorderStrong");

            _toastText = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                FlowDirection = FlowDirection.RightToLeft
            };
            _toastBorder.Child = _toastText;
            containerGrid.Children.Add(_toastBorder);

            _expandedRoot.Child = containerGrid;
            rootGrid.Children.Add(_expandedRoot);

            // The mini pill is a sibling of the expanded panel in the root grid and starts
            // collapsed, so only one of the two is meant to show at a time.
            _miniPillRoot = BuildMiniPill();
            _miniPillRoot.Visibility = Visibility.Collapsed;
            rootGrid.Children.Add(_miniPillRoot);

            Content = rootGrid;
        }
    }
}
