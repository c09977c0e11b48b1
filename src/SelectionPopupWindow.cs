/*
 * Shows a borderless, topmost window beside a text selection, translates the selection and lets
 * the user act on the result. ShowForSelectionAsync resets the per-selection state, picks a target
 * language, places the window near the cursor and then calls TranslatePopupAsync.
 * TranslatePopupAsync asks TranslationService for a result and fills the translation box, the
 * status line and the detail chips. The language pills, the extra-language menu and the tone pills
 * write to the shared AppSettings and translate again; one CancellationTokenSource lets only the
 * newest request update the UI. Values captured from the last successful result (detected source,
 * effective target, notes, first example, audio URL) are reused by saving, speaking,
 * back-translation and replacement. Vocabulary storage, opening the main window and replacing text
 * are left to the owner through events and delegates, and ClosePopup hides the window so the same
 * instance and its controls can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace CornerTranslator
{
    /// <summary>
    /// Builds its whole visual tree in code in BuildUi, with no XAML, and keeps the controls it
    /// later restyles or refills as fields.
    /// </summary>
    public class SelectionPopupWindow : Window
    {
        /// <summary>
        /// Shared service used for forward and back translation and for speech; the constructor
        /// also subscribes to its SpeakingStateChanged event to animate the speak icon.
        /// </summary>
        private readonly TranslationService _translator;
        /// <summary>
        /// Live settings object shared with the owner; the popup writes LastForeignTarget,
        /// SlowSpeechMode and AiTone into it and persists them, but each translation request gets a
        /// fresh copy of the relevant fields.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// One-shot timer that restores the copy icon's geometry and color 1200 ms after a
        /// successful copy.
        /// </summary>
        private readonly DispatcherTimer _copyResetTimer;
        /// <summary>
        /// One-shot timer handed to UiEffects.ShowGlassToast; its tick collapses the toast after
        /// 1400 ms.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;
        /// <summary>
        /// Owned by the latest TranslatePopupAsync call; each new call cancels and disposes the
        /// previous one, so a stale request sees cancellation after its await and leaves the UI
        /// alone.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Trimmed selection; ShowForSelectionAsync returns early without showing anything when
        /// this ends up empty.
        /// </summary>
        private string _sourceText = "";

        /// <summary>
        /// Target for the next request, set by the pills, the menu and ShowForSelectionAsync, then
        /// overwritten by the result's EffectiveTargetLang on success.
        /// </summary>
        private string _activeTargetLang = "fa";
        /// <summary>
        /// Taken from the last successful result and reused for speaking the source, choosing the
        /// back-translation language and building vocabulary items.
        /// </summary>
        private string _detectedSourceLang = "en";
        /// <summary>
        /// Cleared per selection and filled from the last successful result, so the star button
        /// saves notes, the example and audio belonging to the current text.
        /// </summary>
        private string _lastNotes = "";
        private string _lastExample = "";
        private string _lastAudioUrl = "";

        /// <summary>
        /// Optional caller-supplied label placed in front of the status text, joined with a bullet
        /// separator.
        /// </summary>
        private string _statusPrefix = "";
        /// <summary>
        /// Handle of the window the selection came from; IntPtr.Zero hides the Replace button, and
        /// any other value is passed back through ReplaceInAppRequested.
        /// </summary>
        private IntPtr _sourceHwnd = IntPtr.Zero;
        /// <summary>
        /// When true, the next successful translation saves the word once in save-only mode and
        /// clears the flag; SaveCurrentToVocab also sets it when asked to save before a translation
        /// exists.
        /// </summary>
        private bool _pendingAutoSave = false;

        /// <summary>
        /// Mirror of the vocabulary state that drives the star color, refreshed from
        /// IsWordSavedQuery on show and from the save delegate's return value.
        /// </summary>
        private bool _isSaved = false;
        private bool _isPinned = false;   // Pin: پاپ‌آپ را باز نگه می‌دارد

        // چارچوب بیرونی پاپ‌آپ
        private Border _outer;

        // دکمه‌های شناور و مینیمال
        private Button _btnFa, _btnEn, _btnDe, _btnMoreLang;
        /// <summary>
        /// Built once in BuildUi with one item per entry in
        /// SupportedLanguages.ExtraTargetLanguages, and opened programmatically from the ▾ button.
        /// </summary>
        private ContextMenu _moreLangMenu;
        private Button _btnPin;
        /// <summary>
        /// The icon paths are kept separately from their buttons so only the path's Fill or Stroke
        /// resource needs to change to show state.
        /// </summary>
        private System.Windows.Shapes.Path _iconPin;
        private Button _btnStar;
        private System.Windows.Shapes.Path _iconStar;
        private Button _btnSpeak;
        private System.Windows.Shapes.Path _iconSpeak;
        private Button _btnSlow;
        private Button _btnCopy;
        private System.Windows.Shapes.Path _iconCopy;

        /// <summary>
        /// A read-only TextBox rather than a TextBlock, so the user can still select and copy the
        /// source text.
        /// </summary>
        private TextBox _txtSelected;
        private TextBox _txtTranslation;
        /// <summary>
        /// Shows progress, the language pair with engine and latency, or an error, each with a
        /// different theme color.
        /// </summary>
        private TextBlock _lblStatus;
        /// <summary>
        /// Collapsed unless the result carries a non-blank Transliteration.
        /// </summary>
        private TextBlock _lblTranslit;

        // بلوک بررسی ترجمه معکوس (ترجمه برگشتی برای اطمینان از معنیِ دقیق)
        private Border _backTransBox;
        private TextBlock _lblBackTrans;

        // نوار دسترسی سریع لحن هوش مصنوعی
        private StackPanel _toneBar;
        /// <summary>
        /// Tag on each pill holds the tone id written to AiTone when clicked.
        /// </summary>
        private Button _btnToneNatural, _btnToneCasual, _btnToneFormal;

        // صفحه جزئیات (پیشنهادها، معانی، مثال)
        private StackPanel _dictStack;
        /// <summary>
        /// Hidden for each new selection and shown only after a successful translation, so Replace,
        /// back-check and speak-result never act on an empty box.
        /// </summary>
        private Grid _bottomActionRow;
        private Button _btnReplace, _btnBackCheck;

        /// <summary>
        /// Bottom-centered overlay in the same grid cell as the content, shown and auto-hidden
        /// through ShowToast.
        /// </summary>
        private Border _toastBorder;
        private TextBlock _toastText;

        // ====== صدور رویداد به پنجره اصلی ======
        public event Action<string, string> OpenInMainRequested;
        /// <summary>
        /// Raised with the trimmed copied text before it is placed on the clipboard.
        /// </summary>
        public event Action<string> TextCopied;
        // جایگزینی ترجمه به‌جای متن انتخاب‌شده در برنامه مبدا
        public event Action<IntPtr, string> ReplaceInAppRequested;
        /// <summary>
        /// Asked with the source text when the popup is shown; when unset, the word counts as not
        /// saved.
        /// </summary>
        public Func<string, bool> IsWordSavedQuery;
        /// <summary>
        /// Receives the built item and whether to save only rather than toggle; its return value
        /// becomes the new saved state shown by the star and the toast.
        /// </summary>
        public Func<VocabItem, bool, bool> SaveOrToggleVocabRequested;

        // وضعیت Pin (برای حفظ باز بودن پاپ‌آپ هنگام کلیک بیرون)
        public bool IsPinned => _isPinned;

        /// <summary>
        /// The order matters: the timers exist before BuildUi wires buttons that start them, and
        /// ConfigureWindow runs before the first Show because settings such as AllowsTransparency
        /// cannot change after a window is shown.
        /// </summary>
        public SelectionPopupWindow(TranslationService translator, AppSettings settings)
        {
            _translator = translator;
            _settings = settings;

            // Speech state can change while the popup is visible, so the speak icon follows it
            // through OnSpeakingStateChanged.
            _translator.SpeakingStateChanged += OnSpeakingStateChanged;

            _copyResetTimer = new DispatcherTimer();
            _copyResetTimer.Interval = TimeSpan.FromMilliseconds(1200);
            // Stopping inside the tick makes the timer fire only once per start; the handler then
            // puts back the copy icon's normal geometry and secondary fill.
            _copyResetTimer.Tick += (param0, param1) =>
            {
                _copyResetTimer.Stop();
                if (_iconCopy != null) { _iconCopy.Data = Geometry.Parse("M6,6 H15 V16 H6 Z M4,4 H12 V5.5 H5.5 V13 H4 Z"); _iconCopy.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Glass_TextSecondary"); }
            };

            _toastTimer = new DispatcherTimer();
            _toastTimer.Interval = TimeSpan.FromMilliseconds(1400);
            // Same one-shot pattern as the copy timer, collapsing the toast when it fires.
            _toastTimer.Tick += (param0, param1) => { _toastTimer.Stop(); if (_toastBorder != null) _toastBorder.Visibility = Visibility.Collapsed; };

            ConfigureWindow();
            BuildUi();

            // The native handle only exists once the window is loaded, so the tool-window style
            // and the DWM backdrop are applied here rather than in the constructor.
            Loaded += (param0, param1) =>
            {
                var hwnd = new WindowInteropHelper(this);
                Win32Interop.MakeToolWindow(hwnd.Handle);
                ThemeManager.ApplyDwmToWindow(this, _settings);
            };
            // Escape unpins before closing so a pinned popup can still be dismissed from the
            // keyboard, matching the Close button.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { _isPinned = false; UpdatePinVisual(); ClosePopup(); } };
        }

        // آیکن تلفظ هنگام پخش صدا نبض می‌زند
        private void OnSpeakingStateChanged(bool speaking)
        {
            // BeginInvoke moves the update onto the UI thread whichever thread raises the event; a
            // hidden popup gets the stop branch, so no pulse keeps running while it is not
            // visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_iconSpeak == null) return;
                if (speaking && IsVisible)
                {
                    _iconSpeak.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Glass_Accent");
                    UiEffects.StartPulse(_iconSpeak);
                }
                else
                {
                    UiEffects.StopPulse(_iconSpeak);
                    _iconSpeak.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Glass_TextSecondary");
                }
            }));
        }

        /// <summary>
        /// Lets the owner reapply the DWM backdrop after a theme change; before the window has
        /// loaded, the Loaded handler applies it instead.
        /// </summary>
        public void RefreshGlassBackdrop()
        {
            if (IsLoaded) ThemeManager.ApplyDwmToWindow(this, _settings);
        }

        private void ConfigureWindow()
        {
            // With no chrome and a transparent window background, the rounded _outer border
            // supplies the visible tint and frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            Background = System.Windows.Media.Brushes.Transparent;   // Glass_WindowTint درون چارچوب تنظیم می‌شود
            ShowInTaskbar = false;
            // Showing without activation keeps keyboard focus in the application the text was
            // selected from.
            ShowActivated = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            // Width is fixed at 372 while the height follows the content, so the body's MaxHeight
            // limits are what keep the popup from growing without bound.
            Width = 372;
            SizeToContent = SizeToContent.Height;
            UiEffects.ApplyCrispTypography(this);
            SnapsToDevicePixels = true;
        }

        private void BuildUi()
        {
            // Layout: _outer holds a Grid with the sheen bar, the main stack and the toast in one
            // cell; the toast is added last so it draws above the content.
            _outer = new Border();
            _outer.SetResourceReference(Border.BackgroundProperty, "Glass_WindowTint");
            _outer.SetResourceReference(Border.BorderBrushProperty, "Glass_BorderStrong");
            _outer.BorderThickness = new Thickness(1);
            _outer.CornerRadius = new CornerRadius(12);
            // نوار براق بالای پاپ‌آپ
            Grid outerGrid = new Grid(); outerGrid.Children.Add(UiEffects.CreateTopSheenBar(11));
            StackPanel mainStack = new StackPanel();

            // Header Bar (Pin, Close, ذخیره، تلفظ، کپی) - مدرن و شفاف
            Border headerBorder = new Border();
            headerBorder.SetResourceReference(Border.BackgroundProperty, "Glass_Header");
            headerBorder.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
            headerBorder.BorderThickness = new Thickness(0, 0, 0, 1);
            headerBorder.CornerRadius = new CornerRadius(11, 11, 0, 0);
            headerBorder.Padding = new Thickness(8, 5, 8, 5);
            // DragMove is called only while the left button is down, because it throws otherwise;
            // dragging by the header moves the popup.
            headerBorder.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };

            // Three columns: the language capsule on the left, a star spacer, and the icon buttons
            // pushed to the right.
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // === سوئیچ زبان مقصد (کپسول شیشه‌ای شفاف) ===
            Border langCapsule = new Border();
            langCapsule.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
            langCapsule.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
            langCapsule.BorderThickness = new Thickness(1);
            langCapsule.CornerRadius = new CornerRadius(7);
            langCapsule.Padding = new Thickness(2);
            StackPanel langPills = new StackPanel { Orientation = Orientation.Horizontal };
            _btnFa = CreateLangPill("فارسی", "fa");
            _btnEn = CreateLangPill("انگلیسی", "en");
            _btnDe = CreateLangPill("آلمانی", "de");

            // منوی زبان‌های بیشتر
            _moreLangMenu = new ContextMenu();
            // Each menu item's handler closes over its own language code, so clicking an item
            // targets the language shown on it.
            for (int li = 0; li < SupportedLanguages.ExtraTargetLanguages.Count; li++)
            {
                var lang = SupportedLanguages.ExtraTargetLanguages[li];
                var mi = new MenuItem { Header = lang.DisplayName, Tag = lang.Code };
                string capturedCode = lang.Code;
                mi.Click += async (s2, e2) =>
                {
                    // An extra language always counts as a foreign target, so it is stored as
                    // LastForeignTarget and persisted before the pills are restyled and the text
                    // is translated again.
                    _activeTargetLang = capturedCode;
                    _settings.LastForeignTarget = capturedCode;
                    SettingsService.SaveSettings(_settings);
                    UpdatePillStyles();
                    // Passing false copies SmartAutoFlip = false into this request's settings; the
                    // result's EffectiveTargetLang still replaces the active target on success.
                    await TranslatePopupAsync(allowSmartFlip: false);
                };
                _moreLangMenu.Items.Add(mi);
            }

            // UpdatePillStyles rewrites this content to show the active extra language code in
            // front of the arrow.
            _btnMoreLang = new Button
            {
                Content = "▾",
                ToolTip = "سایر زبان‌ها (عربی، فرانسوی، اسپانیایی، ترکی...)",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(5, 2, 5, 2),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            ApplyRoundedTemplate(_btnMoreLang, 5);
            // A ContextMenu normally opens on right-click; here it is opened on left-click and
            // anchored below the button.
            _btnMoreLang.Click += (param0, param1) =>
            {
                _moreLangMenu.PlacementTarget = _btnMoreLang;
                _moreLangMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                _moreLangMenu.IsOpen = true;
            };

            langPills.Children.Add(_btnFa);
            langPills.Children.Add(_btnEn);
            langPills.Children.Add(_btnDe);
            langPills.Children.Add(_btnMoreLang);
            langCapsule.Child = langPills;
            Grid.SetColumn(langCapsule, 0);
            headerGrid.Children.Add(langCapsule);

            // === دکمه‌های ابزاری آیکن شفاف ===
            StackPanel iconsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            _btnPin = CreateVectorIconButton("M11.5,2 L16,6.5 L14.5,8 L13.5,7.5 L10.5,10.5 L11.5,12.5 L10,14 L7.2,11.2 L3.5,14.9 L2.5,13.9 L6.2,10.2 L3.4,7.4 L4.9,5.9 L6.9,6.9 L9.9,3.9 L9.4,2.9 L11.5,2 Z", false, "سنجاق پاپ‌آپ (با کلیک بیرون بسته نشود)", out _iconPin);
            // Pinning only flips the flag and the icon fill; ClosePopup ignores it, so the flag
            // matters only to callers that read IsPinned before closing.
            _btnPin.Click += (param0, param1) =>
            {
                _isPinned = !_isPinned;
                UpdatePinVisual();
                ShowToast(_isPinned ? "پاپ‌آپ سنجاق شد" : "سنجاق برداشته شد", "Glass_Accent");
            };

            _btnStar = CreateVectorIconButton("M10,2 L12.4,7 L18,7.8 L13.9,11.7 L14.9,17.2 L10,14.6 L5.1,17.2 L6.1,11.7 L2,7.8 L7.6,7 Z", false, "ذخیره در دفترچه لغات (Ctrl+Alt+S)", out _iconStar);
            // The star toggles (forceSaveOnly false), so clicking a saved word lets the owner
            // remove it.
            _btnStar.Click += (param0, param1) => SaveCurrentToVocab(forceSaveOnly: false);

            _btnSpeak = CreateVectorIconButton("M3,8 H6.5 L11,4 V16 L6.5,12 H3 V8 Z M13.5,6.5 C14.8,7.8 14.8,12.2 13.5,13.5 M15.8,4.5 C18,6.8 18,13.2 15.8,15.5", true, "پخش تلفظ", out _iconSpeak);
            _btnSpeak.Click += async (param0, param1) =>
            {
                // The speech language is "fa" when the source is mostly Persian or Arabic script,
                // otherwise the detected source; the cached audio URL from the last result goes
                // along.
                string speakLang = TranslationService.IsMostlyPersianOrArabic(_sourceText) ? "fa" : _detectedSourceLang;
                await _translator.SpeakAsync(_sourceText, speakLang, _settings.SlowSpeechMode, _lastAudioUrl);
            };

            _btnSlow = new Button
            {
                ToolTip = "تغییر سرعت تلفظ (عادی / آهسته 0.78×)",
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(4, 1, 4, 1),
                Margin = new Thickness(2, 0, 0, 0),
                Height = 20,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            _btnSlow.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
            ApplyRoundedTemplate(_btnSlow, 5);
            _btnSlow.Click += (param0, param1) =>
            {
                // The shared setting is toggled and persisted; both speak buttons read it at click
                // time, so the next playback of either uses the new speed.
                _settings.SlowSpeechMode = !_settings.SlowSpeechMode;
                SettingsService.SaveSettings(_settings);
                UpdateSlowVisual();
                ShowToast(_settings.SlowSpeechMode ? "تلفظ آهسته (0.78×)" : "تلفظ عادی (1×)", "Glass_Accent");
            };

            _btnCopy = CreateVectorIconButton("M6,6 H15 V16 H6 Z M4,4 H12 V5.5 H5.5 V13 H4 Z", false, "کپی ترجمه", out _iconCopy);
            _btnCopy.Click += (param0, param1) => CopyTranslation();

            Button btnOpenMain = CreateVectorIconButton("M11,3 H17 V9 M17,3 L10,10 M9,5 H4 V16 H15 V11", true, "باز کردن در پنجره اصلی", out System.Windows.Shapes.Path pathMain);
            // The current source and target are handed to the owner, then the popup unpins and
            // hides, so it does not stay open beside the main window.
            btnOpenMain.Click += (param0, param1) =>
            {
                OpenInMainRequested?.Invoke(_sourceText, _activeTargetLang);
                _isPinned = false;
                UpdatePinVisual();
                ClosePopup();
            };

            Button btnClose = CreateVectorIconButton("M5,5 L15,15 M15,5 L5,15", true, "بستن (Esc)", out System.Windows.Shapes.Path pathClose);
            // Closing always clears the pin first, so the next show starts unpinned.
            btnClose.Click += (param0, param1) => { _isPinned = false; UpdatePinVisual(); ClosePopup(); };

            iconsStack.Children.Add(_btnPin);
            iconsStack.Children.Add(_btnStar);
            iconsStack.Children.Add(_btnSpeak);
            iconsStack.Children.Add(_btnSlow);
            iconsStack.Children.Add(_btnCopy);
            iconsStack.Children.Add(btnOpenMain);
            iconsStack.Children.Add(btnClose);
            Grid.SetColumn(iconsStack, 2);
            headerGrid.Children.Add(iconsStack);

            headerBorder.Child = headerGrid;
            mainStack.Children.Add(headerBorder);

            // ======= بدنه =======
            {
                StackPanel bodyStack = new StackPanel();
                // The body stacks, top to bottom: source text, divider, tone/status row,
                // transliteration, translation, back-check box, detail chips and the action row.
                bodyStack.Margin = new Thickness(12, 9, 12, 10);

                _txtSelected = new TextBox();
                _txtSelected.IsReadOnly = true;
                _txtSelected.Background = System.Windows.Media.Brushes.Transparent;
                _txtSelected.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
                _txtSelected.BorderThickness = new Thickness(0);
                _txtSelected.FontSize = 11.5;
                _txtSelected.TextWrapping = TextWrapping.Wrap;
                // The source is capped at 62 DIPs and scrolls beyond that, so a long selection
                // does not push the translation down.
                _txtSelected.MaxHeight = 62;
                _txtSelected.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                bodyStack.Children.Add(_txtSelected);

                Border divider = new Border { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "Glass_Border");
                divider.Margin = new Thickness(0, 7, 0, 6);
                bodyStack.Children.Add(divider);

                // سطر پایین: نوارِ لحن + وضعیت تشخیص
                Grid statusRow = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // نوار دسترسی سریع لحن (Natural, Casual, Formal)
                _toneBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                _btnToneNatural = CreateToneMiniPill("طبیعی", "Natural");
                _btnToneCasual = CreateToneMiniPill("محاوره", "Casual");
                _btnToneFormal = CreateToneMiniPill("رسمی", "Formal");
                _toneBar.Children.Add(_btnToneNatural);
                _toneBar.Children.Add(_btnToneCasual);
                _toneBar.Children.Add(_btnToneFormal);
                Grid.SetColumn(_toneBar, 0);
                statusRow.Children.Add(_toneBar);

                _lblStatus = new TextBlock();
                _lblStatus.SetResourceReference(Control.ForegroundProperty, "Glass_Accent");
                _lblStatus.FontSize = 10;
                // Right-to-left flow together with right alignment keeps the status text anchored
                // to the right edge.
                _lblStatus.FlowDirection = System.Windows.FlowDirection.RightToLeft;
                _lblStatus.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                _lblStatus.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(_lblStatus, 1);
                statusRow.Children.Add(_lblStatus);
                bodyStack.Children.Add(statusRow);

                _lblTranslit = new TextBlock();
                _lblTranslit.SetResourceReference(Control.ForegroundProperty, "Glass_TextMuted");
                _lblTranslit.FontSize = 10.5;
                _lblTranslit.Margin = new Thickness(0, 0, 0, 3);
                _lblTranslit.Visibility = Visibility.Collapsed;
                bodyStack.Children.Add(_lblTranslit);

                _txtTranslation = new TextBox();
                _txtTranslation.IsReadOnly = true;
                _txtTranslation.Background = System.Windows.Media.Brushes.Transparent;
                _txtTranslation.SetResourceReference(Control.ForegroundProperty, "Glass_TextPrimary");
                _txtTranslation.BorderThickness = new Thickness(0);
                _txtTranslation.FontSize = 14;
                _txtTranslation.FontWeight = FontWeights.Medium;
                _txtTranslation.TextWrapping = TextWrapping.Wrap;
                // Capped at 145 DIPs with a scrollbar; together with the fixed width this bounds
                // the popup's size for long translations.
                _txtTranslation.MaxHeight = 145;
                _txtTranslation.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                bodyStack.Children.Add(_txtTranslation);

                // بلوک بررسی ترجمه معکوس
                _backTransBox = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 5, 8, 5),
                    Margin = new Thickness(0, 6, 0, 0),
                    Visibility = Visibility.Collapsed
                };
                // Hidden again at the start of every translation so a back-check result never sits
                // under a translation it was not made from.
                _backTransBox.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
                _backTransBox.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
                _lblBackTrans = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, FlowDirection = System.Windows.FlowDirection.RightToLeft };
                _lblBackTrans.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
                _backTransBox.Child = _lblBackTrans;
                bodyStack.Children.Add(_backTransBox);

                // Filled and shown by RenderRichDetails only when the result has alternatives,
                // dictionary groups, definitions, examples or a grammar note.
                _dictStack = new StackPanel();
                _dictStack.Margin = new Thickness(0, 7, 0, 0);
                _dictStack.Visibility = Visibility.Collapsed;
                bodyStack.Children.Add(_dictStack);

                // Three columns: Replace on the left, a star spacer, and the back-check and
                // speak-result buttons on the right.
                _bottomActionRow = new Grid { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
                _bottomActionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                _bottomActionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _bottomActionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                _btnReplace = new Button
                {
                    ToolTip = "جایگزینی متن انتخاب‌شده در برنامه قبلی با این ترجمه",
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 4, 8, 4),
                    Cursor = Cursors.Hand
                };
                _btnReplace.SetResourceReference(Control.BackgroundProperty, "Glass_AccentSoft");
                _btnReplace.SetResourceReference(Control.BorderBrushProperty, "Glass_Accent");
                StackPanel replaceStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var iconReplacePath = new System.Windows.Shapes.Path { Data = Geometry.Parse("M3,14 L11,6 L14,9 L6,17 H3 V14 Z M12.5,4.5 L14,3 L17,6 L15.5,7.5 Z M15,12 H18 M16.5,10.5 V13.5"), Width = 11, Height = 11, Stretch = Stretch.Uniform, StrokeThickness = 1.6, Margin = new Thickness(0, 0, 5, 0) };
                iconReplacePath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Glass_Accent");
                var replaceText = new TextBlock { Text = "جایگزین در متن", FontSize = 10.5, FontWeight = FontWeights.SemiBold };
                replaceText.SetResourceReference(Control.ForegroundProperty, "Glass_Accent");
                replaceStack.Children.Add(iconReplacePath);
                replaceStack.Children.Add(replaceText);
                _btnReplace.Content = replaceStack;
                ApplyRoundedTemplate(_btnReplace, 6);
                // A blank translation does nothing; otherwise the handle recorded by
                // ShowForSelectionAsync is kept, the popup is unpinned and hidden (cancelling any
                // pending translation), and only then is the trimmed text sent to the owner.
                _btnReplace.Click += (param0, param1) =>
                {
                    string translatedOut = _txtTranslation.Text;
                    if (string.IsNullOrWhiteSpace(translatedOut)) return;
                    IntPtr targetHwnd = _sourceHwnd;
                    _isPinned = false;
                    UpdatePinVisual();
                    ClosePopup();
                    ReplaceInAppRequested?.Invoke(targetHwnd, translatedOut.Trim());
                };
                Grid.SetColumn(_btnReplace, 0);
                _bottomActionRow.Children.Add(_btnReplace);

                StackPanel rightActionStack = new StackPanel { Orientation = Orientation.Horizontal };
                _btnBackCheck = new Button
                {
                    Content = "⇄ بررسی معکوس",
                    ToolTip = "ترجمه برگشتی به زبان مبدا برای اطمینان از دقت معنی",
                    FontSize = 10,
                    Padding = new Thickness(7, 4, 7, 4),
                    Margin = new Thickness(0, 0, 4, 0),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                _btnBackCheck.SetResourceReference(Control.BackgroundProperty, "Glass_Card");
                _btnBackCheck.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
                _btnBackCheck.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
                ApplyRoundedTemplate(_btnBackCheck, 6);
                // Back-translation runs only on demand, as a separate request from the main
                // translation.
                _btnBackCheck.Click += async (param0, param1) => await RunBackTranslationCheckAsync();

                Button btnSpeakResult = new Button
                {
                    Content = "تلفظ ترجمه",
                    FontSize = 10,
                    Padding = new Thickness(7, 4, 7, 4),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };
                btnSpeakResult.SetResourceReference(Control.BackgroundProperty, "Glass_Card");
                btnSpeakResult.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
                btnSpeakResult.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
                ApplyRoundedTemplate(btnSpeakResult, 6);
                // Speaks the translation box in the active target language and passes null for the
                // audio URL, whereas the source speak button passes the cached one.
                btnSpeakResult.Click += async (param0, param1) =>
                {
                    await _translator.SpeakAsync(_txtTranslation.Text, _activeTargetLang, _settings.SlowSpeechMode, null);
                };

                rightActionStack.Children.Add(_btnBackCheck);
                rightActionStack.Children.Add(btnSpeakResult);
                Grid.SetColumn(rightActionStack, 2);
                _bottomActionRow.Children.Add(rightActionStack);

                bodyStack.Children.Add(_bottomActionRow);

                mainStack.Children.Add(bodyStack);
            }

            outerGrid.Children.Add(mainStack);

            // Toast
            _toastBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            _toastBorder.SetResourceReference(Border.BackgroundProperty, "Glass_PillBg");
            _toastBorder.SetResourceReference(Border.BorderBrushProperty, "Glass_BorderStrong");
            _toastText = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.SemiBold, FlowDirection = System.Windows.FlowDirection.RightToLeft };
            _toastBorder.Child = _toastText;
            outerGrid.Children.Add(_toastBorder);

            _outer.Child = outerGrid;
            Content = _outer;

            // Initial pill and speed visuals come from the settings as they stand when the window
            // is built.
            UpdateSlowVisual();
            UpdateTonePillsVisual();
        }

        // ترجمه معکوس (Back-Translation Check)
        private async Task RunBackTranslationCheckAsync()
        {
            // A blank translation means there is nothing to check, so the box stays hidden.
            string translated = _txtTranslation.Text;
            if (string.IsNullOrWhiteSpace(translated)) return;

            // Falls back on the script when detection is empty or "auto": a detected "de" sends
            // the text back to German; "auto" with an English selection sends it back to "en".
            string backLang = string.IsNullOrWhiteSpace(_detectedSourceLang) || string.Equals(_detectedSourceLang, "auto", StringComparison.OrdinalIgnoreCase)
                ? (TranslationService.IsMostlyPersianOrArabic(_sourceText) ? "fa" : "en")
                : _detectedSourceLang;

            // The box is shown with a progress message before the await so the click gives
            // feedback at once.
            _backTransBox.Visibility = Visibility.Visible;
            _lblBackTrans.Text = "در حال بررسی معکوس...";

            // A separate settings object turns off smart flipping and forces the Natural tone, so
            // the check goes exactly from target back to source whatever tone the user picked;
            // fields not set here take the AppSettings defaults.
            var checkSettings = new AppSettings
            {
                SmartAutoFlip = false,
                EngineMode = _settings.EngineMode,
                ApiKey = _settings.ApiKey,
                AiModel = _settings.AiModel,
                OpenAiBaseUrl = _settings.OpenAiBaseUrl,
                AiTone = "Natural"
            };

            // The active target becomes the source and backLang the target; the request is not
            // tied to _cts, so ClosePopup and newer translations do not cancel it. A thrown error
            // counts as a failed check.
            TranslationResult res;
            try { res = await _translator.TranslateAsync(translated, _activeTargetLang, backLang, checkSettings, CancellationToken.None); }
            catch (Exception) { res = new TranslationResult(); }
            if (res.Success)
            {
                // Flow direction follows the script of the returned text, since the source
                // language may be written left to right or right to left.
                _lblBackTrans.FlowDirection = TranslationService.IsMostlyPersianOrArabic(res.TranslatedText) ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
                _lblBackTrans.Text = "⇄ برگردان دقیق: " + res.TranslatedText;
            }
            else
            {
                _lblBackTrans.Text = "بررسی معکوس ناموفق بود.";
            }
        }

        // کپسول‌های دسترسی سریع لحن ترجمه
        private Button CreateToneMiniPill(string label, string toneId)
        {
            // The Tag carries the tone id ("Natural", "Casual" or "Formal") that
            // UpdateTonePillsVisual compares against AiTone.
            var btn = new Button
            {
                Content = label,
                Tag = toneId,
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(5, 1.5, 5, 1.5),
                Margin = new Thickness(0, 0, 3, 0),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = "تغییر لحن ترجمه هوش مصنوعی"
            };
            btn.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
            ApplyRoundedTemplate(btn, 5);
            // Writes the tone into the shared settings and persists it, so later popups and the
            // copied request settings use it, then translates again without smart flip.
            btn.Click += async (param0, param1) =>
            {
                _settings.AiTone = toneId;
                SettingsService.SaveSettings(_settings);
                UpdateTonePillsVisual();
                await TranslatePopupAsync(allowSmartFlip: false);
            };
            return btn;
        }

        private void UpdateTonePillsVisual()
        {
            // Matching is case-insensitive; an AiTone that is none of the three ids leaves every
            // pill in the inactive style.
            _toneBar.Visibility = Visibility.Visible;
            StyleTonePill(_btnToneNatural, string.Equals(_settings.AiTone, "Natural", StringComparison.OrdinalIgnoreCase));
            StyleTonePill(_btnToneCasual, string.Equals(_settings.AiTone, "Casual", StringComparison.OrdinalIgnoreCase));
            StyleTonePill(_btnToneFormal, string.Equals(_settings.AiTone, "Formal", StringComparison.OrdinalIgnoreCase));
        }

        private static void StyleTonePill(Button b, bool active)
        {
            // Called during BuildUi, so a pill that has not been created yet is skipped.
            if (b == null) return;
            if (active)
            {
                b.SetResourceReference(Control.BackgroundProperty, "Glass_AccentSoft");
                b.SetResourceReference(Control.ForegroundProperty, "Glass_Accent");
                b.SetResourceReference(Control.BorderBrushProperty, "Glass_Accent");
            }
            else
            {
                // The inactive state sets a local Transparent background, which replaces the
                // resource reference set for the active state.
                b.Background = System.Windows.Media.Brushes.Transparent;
                b.SetResourceReference(Control.ForegroundProperty, "Glass_TextMuted");
                b.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
            }
        }

        private void UpdateSlowVisual()
        {
            // Guards against calls before BuildUi has created the button.
            if (_btnSlow == null) return;
            // The label shows the current speed: "0.78×" in slow mode and "1×" otherwise.
            _btnSlow.Content = _settings.SlowSpeechMode ? "0.78×" : "1×";
            if (_settings.SlowSpeechMode)
            {
                _btnSlow.SetResourceReference(Control.BackgroundProperty, "Glass_AccentSoft");
                _btnSlow.SetResourceReference(Control.ForegroundProperty, "Glass_Accent");
                _btnSlow.SetResourceReference(Control.BorderBrushProperty, "Glass_Accent");
            }
            else
            {
                _btnSlow.Background = System.Windows.Media.Brushes.Transparent;
                _btnSlow.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
                _btnSlow.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
            }
        }

        private void UpdatePinVisual()
        {
            if (_iconPin != null)
            {
                // Only the fill resource key changes; the accent color signals that the pin is on.
                _iconPin.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, _isPinned ? "Glass_Accent" : "Glass_TextSecondary");
            }
        }

        // دکمه‌های زبان مینیمال (کپسول شیشه‌ای شفاف)
        private Button CreateLangPill(string label, string code)
        {
            // The Tag holds the language code; the click handler uses the captured code parameter
            // rather than the Tag.
            var btn = new Button();
            btn.Content = label; btn.Tag = code;
            btn.FontSize = 10.5; btn.FontWeight = FontWeights.SemiBold;
            btn.Padding = new Thickness(6, 2, 6, 2);
            btn.BorderThickness = new Thickness(0);
            btn.Cursor = Cursors.Hand;
            btn.Click += async (param0, param1) =>
            {
                _activeTargetLang = code;
                // Choosing Persian leaves LastForeignTarget alone; any other pill stores and
                // persists it, so after clicking German a later Persian selection targets "de" if
                // it is a valid target.
                if (!string.Equals(code, "fa", StringComparison.OrdinalIgnoreCase)) { _settings.LastForeignTarget = code; SettingsService.SaveSettings(_settings); }
                UpdatePillStyles();
                await TranslatePopupAsync(allowSmartFlip: false);
            };
            ApplyRoundedTemplate(btn, 5);
            return btn;
        }

        // ساخت دکمه‌های ابزاری شیشه‌ای شفاف وکتوری (Pin, Star, Speak, Copy, Open, Close)
        private Button CreateVectorIconButton(string pathData, bool stroked, string tooltip, out System.Windows.Shapes.Path pathObj)
        {
            // Each icon button is 24×24 with a 12×12 uniformly stretched path; stroked icons get a
            // round-capped outline and the others a fill, which decides whether later code
            // recolors Stroke or Fill.
            var btn = new Button();
            btn.ToolTip = tooltip;
            btn.BorderThickness = new Thickness(0);
            btn.Width = 24; btn.Height = 24;
            btn.Margin = new Thickness(2, 0, 0, 0);
            btn.Cursor = Cursors.Hand;

            pathObj = new System.Windows.Shapes.Path();
            pathObj.Data = Geometry.Parse(pathData);
            pathObj.Width = 12; pathObj.Height = 12;
            pathObj.Stretch = Stretch.Uniform;
            if (stroked)
            {
                // خطوط آیکن نازک و گردگوشه
                pathObj.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Glass_TextSecondary");
                pathObj.StrokeThickness = 1.6;
                pathObj.StrokeStartLineCap = PenLineCap.Round;
                pathObj.StrokeEndLineCap = PenLineCap.Round;
                pathObj.StrokeLineJoin = PenLineJoin.Round;
            }
            else
            {
                pathObj.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Glass_TextSecondary");
            }

            // The path goes back through the out parameter so callers can recolor or reshape the
            // icon later, as the copy, pin, star and speak states do.
            btn.Content = pathObj;
            ApplyHoverIconTemplate(btn, 6);
            return btn;
        }

        private static void ApplyHoverIconTemplate(Button btn, double r)
        {
            // The template draws only a rounded Border bound to the button's Background around
            // centered content, so border brush and thickness set on the button are not drawn.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(r));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;

            // Pressing lowers the whole button's opacity to 0.7 as click feedback.
            var pressTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7));
            template.Triggers.Add(pressTrigger);

            // Hover goes through a Style trigger that sets Background to the Glass_Hover resource,
            // which the template's Border picks up through its TemplatedParent binding. The
            // transparent base is a style setter too, since a local value would outrank the trigger.
            var hoverStyle = new Style(typeof(Button));
            hoverStyle.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Glass_Hover")));
            hoverStyle.Triggers.Add(hoverTrigger);
            btn.Style = hoverStyle;
            btn.Template = template;
        }

        // قالب گردگوشه برای دکمه‌های متنی (کپسول‌ها و دکمه‌های پایین)
        private static void ApplyRoundedTemplate(Button btn, double r)
        {
            // Unlike the icon template, this one binds Background, BorderBrush, BorderThickness
            // and Padding, so resource references set on the button show through; hover dims
            // opacity to 0.88 and there is no press effect.
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(r));
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);

            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.88));
            template.Triggers.Add(hoverTrigger);
            template.VisualTree = border;
            btn.Template = template;
        }

        // نمایش پاپ‌آپ کنار مکان‌نما و شروع ترجمه
        public async Task ShowForSelectionAsync(string selectedText, Win32Interop.POINT cursorPt, IntPtr sourceHwnd, bool saveToVocab, string statusPrefix = null)
        {
            // Null or whitespace-only input trims to empty, and the method returns before any
            // state or visibility changes.
            _sourceText = selectedText != null ? selectedText.Trim() : "";
            if (string.IsNullOrEmpty(_sourceText)) return;

            // Per-selection state is reset before the translation so values from the previous
            // selection cannot leak into saving or speaking.
            _sourceHwnd = sourceHwnd;
            _statusPrefix = statusPrefix ?? "";
            _pendingAutoSave = saveToVocab;
            _lastNotes = "";
            _lastExample = "";
            _lastAudioUrl = "";

            // چک وضعیت ذخیره بودن لغت در دفترچه
            _isSaved = IsWordSavedQuery != null && IsWordSavedQuery(_sourceText);
            UpdateStarVisual();
            UpdateSlowVisual();
            UpdateTonePillsVisual();

            // Persian or Arabic-script text goes to LastForeignTarget unless that is "fa" or
            // invalid, then to "en"; other text goes to TargetLang unless that is "fa" or invalid,
            // then to "fa". English text with TargetLang "de" therefore targets German.
            bool isPersianText = TranslationService.IsMostlyPersianOrArabic(_sourceText);
            if (isPersianText)
            {
                _activeTargetLang = (!string.Equals(_settings.LastForeignTarget, "fa", StringComparison.OrdinalIgnoreCase) && SupportedLanguages.IsValidTarget(_settings.LastForeignTarget)) ? _settings.LastForeignTarget : "en";
            }
            else
            {
                _activeTargetLang = (!string.Equals(_settings.TargetLang, "fa", StringComparison.OrdinalIgnoreCase) && SupportedLanguages.IsValidTarget(_settings.TargetLang)) ? _settings.TargetLang : "fa";
            }

            // Clears every result area so nothing from the previous selection shows while the new
            // request runs.
            _txtSelected.Text = _sourceText;
            _txtSelected.FlowDirection = isPersianText ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
            _txtTranslation.Text = "";
            _lblTranslit.Visibility = Visibility.Collapsed;
            _backTransBox.Visibility = Visibility.Collapsed;
            _dictStack.Children.Clear();
            _dictStack.Visibility = Visibility.Collapsed;
            _bottomActionRow.Visibility = Visibility.Collapsed;
            // Replace is offered only when a source window handle was supplied.
            _btnReplace.Visibility = _sourceHwnd != IntPtr.Zero ? Visibility.Visible : Visibility.Collapsed;
            UpdatePillStyles();

            // The first placement uses the measured size if present, or the 372×190 fallback;
            // after Show and UpdateLayout the real ActualHeight is known, so the window is placed
            // again with it.
            PositionNearCursor(cursorPt);
            if (!IsVisible)
            {
                // Set again before each Show so a first show never takes focus from the source
                // application.
                ShowActivated = false;
                Show();
                ThemeManager.ApplyDwmToWindow(this, _settings);
            }
            UpdateLayout();
            PositionNearCursor(cursorPt);
            // The scale-in runs on every call, including when an already visible popup receives a
            // new selection.
            UiEffects.AnimateScaleIn(_outer, 0.95, 135);

            // Only this first translation of a selection may smart-flip; later retranslations from
            // pills, menu or tones pass false.
            await TranslatePopupAsync(allowSmartFlip: true);
        }

        // هسته ترجمه پاپ‌آپ (کنسل‌پذیر برای تغییر زبان مقصد)
        private async Task TranslatePopupAsync(bool allowSmartFlip)
        {
            // Cancelling lets an earlier call, still awaiting TranslateAsync, see cancellation on
            // its own token and return without touching the UI.
            if (_cts != null) { _cts.Cancel(); _cts.Dispose(); }
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // With a prefix the text becomes the prefix, a bullet and the progress message;
            // without one, only the message.
            _lblStatus.Text = string.IsNullOrEmpty(_statusPrefix) ? "در حال ترجمه..." : _statusPrefix + " • در حال ترجمه...";
            _lblStatus.SetResourceReference(Control.ForegroundProperty, "Glass_Accent");
            _lblStatus.Visibility = Visibility.Visible;
            // Any earlier back-check refers to the previous translation, so it is hidden as soon
            // as a new request starts.
            _backTransBox.Visibility = Visibility.Collapsed;
            UiEffects.StartPulse(_lblStatus);

            try
            {
                // کپی تنظیمات تا پاپ‌آپ تنظیمات اصلی برنامه را تغییر ندهد
                AppSettings popupSettings = new AppSettings
                {
                    SmartAutoFlip = allowSmartFlip,
                    LastForeignTarget = _settings.LastForeignTarget,
                    EngineMode = _settings.EngineMode,
                    ApiKey = _settings.ApiKey,
                    AiModel = _settings.AiModel,
                    OpenAiBaseUrl = _settings.OpenAiBaseUrl,
                    AiTone = _settings.AiTone // لحن انتخاب شده در پاپ‌آپ هم در نظر گرفته می‌شود
                };

                // The source language is "auto"; the service reports what it detected in
                // DetectedSourceLang.
                var res = await _translator.TranslateAsync(_sourceText, "auto", _activeTargetLang, popupSettings, token);

                // A newer request has taken over, so this one returns without stopping the pulse
                // or writing results into controls the newer call now owns.
                if (token.IsCancellationRequested) return;

                UiEffects.StopPulse(_lblStatus);
                if (res.Success)
                {
                    // Detection and the effective target are adopted from the result, which may
                    // differ from what was requested; the pills are restyled to match.
                    _detectedSourceLang = res.DetectedSourceLang;
                    _activeTargetLang = res.EffectiveTargetLang;
                    _lastAudioUrl = res.AudioUrl ?? "";
                    UpdatePillStyles();

                    _txtTranslation.Text = res.TranslatedText;
                    // Right-to-left when the target language is RTL or the text itself is mostly
                    // Persian or Arabic script.
                    bool isRtl = SupportedLanguages.IsRtlLanguage(res.EffectiveTargetLang) ||
                                 TranslationService.IsMostlyPersianOrArabic(res.TranslatedText);
                    _txtTranslation.FlowDirection = isRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

                    // انیمیشن نرم نمایش متن ترجمه
                    UiEffects.AnimateReveal(_txtTranslation, 4, 120);

                    if (!string.IsNullOrWhiteSpace(res.Transliteration))
                    {
                        _lblTranslit.Text = res.Transliteration;
                        _lblTranslit.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _lblTranslit.Visibility = Visibility.Collapsed;
                    }

                    string prefix = string.IsNullOrEmpty(_statusPrefix) ? "" : _statusPrefix + " • ";
                    // The last part is a cache marker for cached results, otherwise engine and
                    // latency; a fresh result from engine X in 350 ms ends with "X (350ms)", after
                    // the target and source display names separated by an arrow.
                    string sourceInfo = res.IsFromCache ? "⚡ کش" : string.Format("{0} ({1}ms)", res.EngineUsed, res.LatencyMs);
                    _lblStatus.Text = string.Format("{0}{1} ← {2}  •  {3}", prefix, SupportedLanguages.GetDisplayName(res.EffectiveTargetLang), SupportedLanguages.GetDisplayName(res.DetectedSourceLang), sourceInfo);
                    _lblStatus.SetResourceReference(Control.ForegroundProperty, "Glass_Success");

                    // Notes and the first example are cached here so a later star click saves them
                    // with the word.
                    _lastNotes = BuildNotesSummary(res.Dictionary);
                    _lastExample = (res.Examples != null && res.Examples.Count > 0) ? res.Examples[0] : "";

                    // Detail chips follow the translation's direction so they read in the same
                    // direction.
                    RenderRichDetails(res, isRtl);
                    _bottomActionRow.Visibility = Visibility.Visible;

                    // The flag is cleared before saving so the auto-save happens once per request;
                    // if the translation came back empty, SaveCurrentToVocab sets it again for the
                    // next success.
                    if (_pendingAutoSave)
                    {
                        _pendingAutoSave = false;
                        SaveCurrentToVocab(forceSaveOnly: true);
                    }
                }
                else
                {
                    // The service's message is shown when present, otherwise a generic error text,
                    // in amber. The previous translation and its actions are cleared, since they
                    // belong to another language or tone.
                    _txtTranslation.Text = "";
                    _bottomActionRow.Visibility = Visibility.Collapsed;
                    _lblStatus.Text = string.IsNullOrEmpty(res.ErrorMessage) ? "خطا در ترجمه" : res.ErrorMessage;
                    _lblStatus.SetResourceReference(Control.ForegroundProperty, "Glass_Amber");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from TranslateAsync lands here; only the pulse is stopped
                // and no message is shown.
                UiEffects.StopPulse(_lblStatus);
            }
            catch (Exception ex)
            {
                // Any other failure shows the exception message in the status line in amber
                // instead of propagating.
                UiEffects.StopPulse(_lblStatus);
                _lblStatus.Text = ex.Message;
                _lblStatus.SetResourceReference(Control.ForegroundProperty, "Glass_Amber");
            }
        }

        public void SaveCurrentToVocab(bool forceSaveOnly)
        {
            // Saving needs both source and translation; called too early, for example from the
            // hotkey while the request is still running, it marks a pending save that the next
            // successful translation performs.
            if (string.IsNullOrWhiteSpace(_sourceText) || string.IsNullOrWhiteSpace(_txtTranslation.Text)) { _pendingAutoSave = true; return; }
            // Without an owner delegate nothing is saved and the star does not change.
            if (SaveOrToggleVocabRequested == null) return;

            // Vocabulary items always store the foreign side as Word and the Persian side as
            // Meaning: "house" from en to fa gives Word "house", Language "en", TargetLanguage
            // "fa"; a Persian selection translated to German gives Word = German text, Meaning =
            // selection, Language "de", TargetLanguage "fa".
            bool isPersian = string.Equals(_detectedSourceLang, "fa", StringComparison.OrdinalIgnoreCase) || TranslationService.IsMostlyPersianOrArabic(_sourceText);
            string normalizedWord = (isPersian ? _txtTranslation.Text.Trim() : _sourceText.Trim());
            string normalizedMeaning = (isPersian ? _sourceText.Trim() : _txtTranslation.Text.Trim());
            string fromLang = isPersian ? _activeTargetLang : _detectedSourceLang;
            string toLang = isPersian ? "fa" : _activeTargetLang;

            var item = new VocabItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Word = normalizedWord,
                Meaning = normalizedMeaning,
                Notes = _lastNotes,
                Example = _lastExample,
                Language = string.IsNullOrEmpty(fromLang) ? "en" : fromLang,
                TargetLanguage = toLang,
                CreatedAt = DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
                Mastered = false,
                ReviewCount = 0
            };

            // The delegate's return value is taken as the saved state; true turns the star amber
            // with an added message, false shows the removed message.
            _isSaved = SaveOrToggleVocabRequested(item, forceSaveOnly);
            UpdateStarVisual();
            ShowToast(_isSaved ? "★ به «کلمات من» اضافه شد" : "از «کلمات من» حذف شد", _isSaved ? "Glass_Amber" : "Glass_TextSecondary");
        }

        private void UpdateStarVisual()
        {
            if (_iconStar == null) return;
            _iconStar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, _isSaved ? "Glass_Amber" : "Glass_TextSecondary");
        }

        private static string BuildNotesSummary(List<DictionaryGroup> groups)
        {
            // Null or empty input gives an empty string, stored as empty notes.
            if (groups == null || groups.Count == 0) return "";
            List<string> lines = new List<string>();
            // At most two groups, each as "part: meaning, meaning" with an Arabic-script comma;
            // noun[a, b], verb[c], adj[d] gives "noun: a، b • verb: c".
            int max = Math.Min(groups.Count, 2);
            for (int i = 0; i < max; i++) lines.Add(string.Format("{0}: {1}", groups[i].PartOfSpeech, string.Join("، ", groups[i].Meanings)));
            return string.Join(" • ", lines);
        }

        // نوار جزئیات (پیشنهادها، گرامر، معانی، تعریف، مثال)
        private void RenderRichDetails(TranslationResult res, bool isRtl)
        {
            // Rebuilt from scratch for every result, so chips from an earlier translation never
            // remain.
            _dictStack.Children.Clear();
            bool hasAlts = res.Alternatives != null && res.Alternatives.Count > 0;
            bool hasDict = res.Dictionary != null && res.Dictionary.Count > 0;
            bool hasDefs = res.Definitions != null && res.Definitions.Count > 0;
            bool hasExamples = res.Examples != null && res.Examples.Count > 0;
            bool hasGrammar = !string.IsNullOrWhiteSpace(res.GrammarNote);

            // With none of the five kinds of detail, the panel collapses and nothing is added.
            if (!hasAlts && !hasDict && !hasDefs && !hasExamples && !hasGrammar)
            {
                _dictStack.Visibility = Visibility.Collapsed;
                return;
            }
            _dictStack.Visibility = Visibility.Visible;

            // ۱. گزینه‌های ترجمه جایگزین (با قابلیت کلیک جهت انتخاب و کپی)
            if (hasAlts)
            {
                // Sections are added in a fixed order: alternatives, grammar note, dictionary
                // groups, a single definition and then the first example.
                StackPanel altRow = new StackPanel { Margin = new Thickness(0, 0, 0, 4), FlowDirection = isRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight };
                TextBlock altTitle = new TextBlock { Text = "پیشنهادهای دیگر (کلیک برای انتخاب/کپی):", FontSize = 9.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) };
                altTitle.SetResourceReference(Control.ForegroundProperty, "Glass_TextMuted");
                altRow.Children.Add(altTitle);

                WrapPanel chipsPanel = new WrapPanel();
                for (int i = 0; i < res.Alternatives.Count; i++)
                {
                    string alt = res.Alternatives[i];
                    var chip = new Button
                    {
                        Content = alt,
                        FontSize = 10.5,
                        Padding = new Thickness(7, 2, 7, 2),
                        Margin = new Thickness(0, 0, 4, 4),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    chip.SetResourceReference(Control.BackgroundProperty, "Glass_AccentSoft");
                    chip.SetResourceReference(Control.ForegroundProperty, "Glass_TextPrimary");
                    chip.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
                    ApplyRoundedTemplate(chip, 6);
                    string captured = alt;
                    // Picking an alternative replaces the translation box text and copies it, so
                    // later copy, save, replace and speak-result use the chosen wording.
                    chip.Click += (param0, param1) =>
                    {
                        _txtTranslation.Text = captured;
                        CopyArbitraryText(captured);
                    };
                    chipsPanel.Children.Add(chip);
                }
                altRow.Children.Add(chipsPanel);
                _dictStack.Children.Add(altRow);
            }

            // ۲. نکته گرامری
            if (hasGrammar)
            {
                // The grammar note is always laid out right to left, whatever the translation's
                // direction.
                TextBlock gram = new TextBlock { Text = "💡 " + res.GrammarNote, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, FlowDirection = System.Windows.FlowDirection.RightToLeft, Margin = new Thickness(0, 0, 0, 4) };
                gram.SetResourceReference(Control.ForegroundProperty, "Glass_Amber");
                _dictStack.Children.Add(gram);
            }

            // ۳. معانی فرهنگ لغت به تفکیک نقش دستوری (Part of Speech)
            if (hasDict)
            {
                // At most three part-of-speech groups are shown, each with all its meanings as
                // chips that copy on click.
                int maxPos = Math.Min(res.Dictionary.Count, 3);
                for (int i = 0; i < maxPos; i++)
                {
                    DictionaryGroup g = res.Dictionary[i];
                    StackPanel posStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 2, 0, 3), FlowDirection = isRtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight };
                    TextBlock posLabel = new TextBlock { Text = g.PartOfSpeech + ":", FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) };
                    posLabel.SetResourceReference(Control.ForegroundProperty, "Glass_Accent");
                    posStack.Children.Add(posLabel);

                    WrapPanel meaningChips = new WrapPanel();
                    for (int m = 0; m < g.Meanings.Count; m++)
                    {
                        string meaning = g.Meanings[m];
                        var chip = new Button
                        {
                            Content = meaning,
                            FontSize = 10.5,
                            Padding = new Thickness(7, 2, 7, 2),
                            Margin = new Thickness(0, 0, 4, 4),
                            BorderThickness = new Thickness(1),
                            Cursor = Cursors.Hand,
                            ToolTip = "کلیک برای کپی این معنی"
                        };
                        chip.SetResourceReference(Control.BackgroundProperty, "Glass_ChipBg");
                        chip.SetResourceReference(Control.ForegroundProperty, "Glass_TextPrimary");
                        chip.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
                        ApplyRoundedTemplate(chip, 6);
                        string capturedMeaning = meaning;
                        chip.Click += (param0, param1) => CopyArbitraryText(capturedMeaning);
                        meaningChips.Children.Add(chip);
                    }
                    posStack.Children.Add(meaningChips);
                    _dictStack.Children.Add(posStack);
                }
            }

            // A definition is shown only when there are no dictionary groups, and then only the
            // first group's first meaning, if it has one.
            if (hasDefs && !hasDict)
            {
                DictionaryGroup def = res.Definitions[0];
                if (def.Meanings.Count > 0)
                {
                    TextBlock defLine = new TextBlock { Text = $"تعریف ({def.PartOfSpeech}): {def.Meanings[0]}", FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
                    defLine.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
                    _dictStack.Children.Add(defLine);
                }
            }

            // Only the first example is shown, with its direction taken from its own script; a
            // colored label run and a muted text run share one TextBlock.
            if (hasExamples)
            {
                TextBlock exTb = new TextBlock();
                exTb.TextWrapping = TextWrapping.Wrap;
                exTb.FontSize = 10.5;
                exTb.Margin = new Thickness(0, 3, 0, 0);
                exTb.FlowDirection = TranslationService.IsMostlyPersianOrArabic(res.Examples[0]) ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

                Run prefix = new Run("مثال: ");
                prefix.SetResourceReference(TextElement.ForegroundProperty, "Glass_Success");
                prefix.FontWeight = FontWeights.SemiBold;
                exTb.Inlines.Add(prefix);

                Run body = new Run(res.Examples[0]);
                body.SetResourceReference(TextElement.ForegroundProperty, "Glass_TextMuted");
                exTb.Inlines.Add(body);

                _dictStack.Children.Add(exTb);
            }
        }

        private void UpdatePillStyles()
        {
            // The three fixed pills light up by case-insensitive comparison with the active
            // target.
            StylePill(_btnFa, string.Equals(_activeTargetLang, "fa", StringComparison.OrdinalIgnoreCase));
            StylePill(_btnEn, string.Equals(_activeTargetLang, "en", StringComparison.OrdinalIgnoreCase));
            StylePill(_btnDe, string.Equals(_activeTargetLang, "de", StringComparison.OrdinalIgnoreCase));

            // اگر زبان فعلی متعلق به زبان‌های اضافی (ar, fr, es, ...) باشد، نام کوتاه آن زبان روی دکمه "▾" نمایش داده شود
            bool extraActive = !string.Equals(_activeTargetLang, "fa", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(_activeTargetLang, "en", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(_activeTargetLang, "de", StringComparison.OrdinalIgnoreCase);
            _btnMoreLang.Content = extraActive ? _activeTargetLang.ToUpperInvariant() + " ▾" : "▾";
            StylePill(_btnMoreLang, extraActive);
        }

        // کپسول فعال: پس‌زمینه Glass_AccentDark + متن سفید
        private static void StylePill(Button b, bool active)
        {
            // Active pills use the dark accent resource with a fixed white brush; inactive ones go
            // back to transparent with the secondary text color.
            if (b == null) return;
            if (active)
            {
                b.SetResourceReference(Control.BackgroundProperty, "Glass_AccentDark");
                b.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                b.Background = System.Windows.Media.Brushes.Transparent;
                b.SetResourceReference(Control.ForegroundProperty, "Glass_TextSecondary");
            }
        }

        private void PositionNearCursor(Win32Interop.POINT cursorPt)
        {
            // Cursor and screen bounds arrive in physical pixels; each factor is 96 divided by the
            // system DPI read from the screen's device context, so at 144 DPI it is about 0.667
            // and a cursor at (1500, 900) px lands at (1000, 600) DIPs.
            double pixelsPerDipX = 1.0;
            double pixelsPerDipY = 1.0;
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                pixelsPerDipX = 96.0 / g.DpiX;
                pixelsPerDipY = 96.0 / g.DpiY;
            }

            // The working area of the monitor under the cursor excludes the taskbar, so the popup
            // is kept off it.
            var screen = WinForms.Screen.FromPoint(new System.Drawing.Point(cursorPt.x, cursorPt.y));
            var area = screen.WorkingArea;

            double scrL = area.Left * pixelsPerDipX;
            double scrT = area.Top * pixelsPerDipY;
            double scrR = area.Right * pixelsPerDipX;
            double scrB = area.Bottom * pixelsPerDipY;

            double cx = cursorPt.x * pixelsPerDipX;
            double cy = cursorPt.y * pixelsPerDipY;

            // Before the first layout the actual size is tiny or zero, so the width falls back to
            // Width and the height to an estimate of 190.
            double w = ActualWidth > 10 ? ActualWidth : Width;
            double h = ActualHeight > 10 ? ActualHeight : 190;

            // Centered horizontally on the cursor, then clamped to 8 DIPs inside both edges: w 372
            // at cx 1000 gives x 814.
            double x = cx - (w / 2);
            if (x + w > scrR - 8) x = scrR - w - 8;
            if (x < scrL + 8) x = scrL + 8;

            // Placed 18 DIPs below the cursor; if that overflows the bottom it moves above the
            // cursor: cy 600, h 190 and bottom 720 give 618, and since 808 > 712 it becomes 396.
            double y = cy + 18;
            if (y + h > scrB - 8) y = cy - h - 14;
            if (y < scrT + 8) y = scrT + 8;

            Left = x;
            Top = y;
        }

        public bool ContainsPhysicalPoint(Win32Interop.POINT pt)
        {
            // A hidden popup contains no point, so callers checking an outside click treat it as
            // outside.
            if (!IsVisible) return false;
            // While the popup's own language menu is open, a click on it or anywhere else only closes the menu.
            if (_moreLangMenu != null && _moreLangMenu.IsOpen) return true;
            try
            {
                // Converts the device-pixel point with this window's own transform and compares it
                // with its bounds, edges included.
                var source = PresentationSource.FromVisual(this);
                if (source == null || source.CompositionTarget == null) return false;
                Point transformedPt = source.CompositionTarget.TransformFromDevice.Transform(new Point(pt.x, pt.y));
                return (transformedPt.X >= Left && transformedPt.X <= Left + ActualWidth &&
                        transformedPt.Y >= Top && transformedPt.Y <= Top + ActualHeight);
            }
            catch { return false; }
        }

        private void CopyArbitraryText(string txt)
        {
            // Whitespace is ignored; the toast preview uses the untrimmed text and cuts anything
            // longer than 24 characters to its first 24 plus "...".
            if (string.IsNullOrWhiteSpace(txt)) return;
            try
            {
                TextCopied?.Invoke(txt.Trim());
                // Clipboard.SetText can throw when another process holds the clipboard; the catch
                // swallows that, so no toast appears.
                Clipboard.SetText(txt.Trim());
                ShowToast("✓ کپی شد: " + (txt.Length > 24 ? txt.Substring(0, 24) + "..." : txt), "Glass_Success");
            }
            catch { }
        }

        private void CopyTranslation()
        {
            // A blank translation is not copied; otherwise the icon turns into a success shape for
            // a moment.
            string textToCopy = _txtTranslation.Text;
            if (string.IsNullOrWhiteSpace(textToCopy)) return;
            try
            {
                TextCopied?.Invoke(textToCopy.Trim());
                Clipboard.SetText(textToCopy);
                if (_iconCopy != null) { _iconCopy.Data = Geometry.Parse("M4,10.5 L8,14.5 L16,5.5"); _iconCopy.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Glass_Success"); }
                // Stopping before starting restarts the 1.2 s countdown, so repeated copies keep
                // the success icon until 1.2 s after the last one.
                _copyResetTimer.Stop();
                _copyResetTimer.Start();
                ShowToast("✓ ترجمه کپی شد", "Glass_Success");
            }
            catch { }
        }

        private void ShowToast(string msg, string colorKey)
        {
            // The toast text, color and auto-hide timer are handled by UiEffects.ShowGlassToast.
            UiEffects.ShowGlassToast(_toastBorder, _toastText, _toastTimer, msg, colorKey);
        }

        public void ClosePopup()
        {
            // Cancelling makes any in-flight translation discard its result; the source is not
            // disposed here, because the next TranslatePopupAsync call disposes it.
            if (_cts != null) _cts.Cancel();
            _translator.StopSpeaking();
            UiEffects.StopPulse(_lblStatus);
            // Hide keeps the window and its controls alive for the next ShowForSelectionAsync
            // instead of closing them.
            Hide();
        }
    }
}
