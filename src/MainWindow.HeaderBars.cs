/*
 * Builds two strips of the main window's layout in code: the header, with the watch dot, the tab
 * toggle and a row of icon buttons, and the language bar, with the source combo, swap button,
 * target pills, a more-languages menu and the smart toggle. Both builders store many controls in
 * fields that other parts of the class read later; those fields stay null until the builders have
 * run. Colours come from resource references, so changing a "Glass_" brush repaints the controls
 * without rebuilding them. Pill buttons for the three fixed targets come from one helper that puts
 * the language code in the button's Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace CornerTranslator
{
    public partial class MainWindow
    {
        /// <summary>
        /// The grid has two columns: the star column on the left holds the dot and the tab toggle,
        /// and the Auto column on the right holds the action buttons.
        /// </summary>
        private Border BuildHeader()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(10, 0, 8, 0)
            };
            // SetResourceReference looks up the brush dynamically, so replacing "Glass_Header" or
            // "Glass_Border" at runtime restyles the header immediately.
            border.SetResourceReference(Border.BackgroundProperty, "Glass_Header");
            border.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
            // Buttons mark MouseLeftButtonDown as handled, so this handler only sees presses on
            // the header's empty areas and labels.
            border.MouseLeftButtonDown += Header_MouseLeftButtonDown;

            var grid = new Grid();
            // The star column takes all leftover width, which pushes the Auto-sized action stack
            // against the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The dot is kept in a field so other code can restyle it; it starts with the
            // "Glass_Success" fill.
            _headerWatchDot = new Ellipse
            {
                Width = 7.5,
                Height = 7.5,
                Margin = new Thickness(0, 1, 7, 0)
            };
            _headerWatchDot.SetResourceReference(Shape.FillProperty, "Glass_Success");
            var toggle = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(2)
            };
            toggle.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
            toggle.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
            var togglePanel = new StackPanel { Orientation = Orientation.Horizontal };
            // No background is set here; the tab's look comes from the flat rounded template and
            // from whatever code later marks the active tab.
            _btnTabTranslate = new Button
            {
                Content = "ترجمه",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(9, 3, 9, 3),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlatRoundedTemplate(_btnTabTranslate, 5);
            _btnTabTranslate.Click += (_, _) => ShowTranslateTab();
            _btnTabVocab = new Button
            {
                Content = "کلمات من",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(2, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlatRoundedTemplate(_btnTabVocab, 5);
            // The vocab tab goes through BtnVocab_Click, while the translate tab calls
            // ShowTranslateTab directly.
            _btnTabVocab.Click += BtnVocab_Click;
            togglePanel.Children.Add(_btnTabTranslate);
            togglePanel.Children.Add(_btnTabVocab);
            toggle.Child = togglePanel;
            left.Children.Add(_headerWatchDot);
            left.Children.Add(toggle);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var actionsStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The OCR icon's stroke is switched to "Glass_Accent" through a resource reference, so
            // it follows theme changes like the other brushes.
            _btnOcr = CreateVectorButton("M3,7 V4.5 C3,3.7 3.7,3 4.5,3 H7 M13,3 H15.5 C16.3,3 17,3.7 17,4.5 V7 M17,13 V15.5 C17,16.3 16.3,17 15.5,17 H13 M7,17 H4.5 C3.7,17 3,16.3 3,15.5 V13 M6.5,10 H13.5 M10,6.5 V13.5", true, "اسکرین\u200Cشات ترجمه از روی عکس و صفحه (Ctrl+Alt+O)", out var iconOcr);
            iconOcr.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Glass_Accent");
            _btnOcr.Click += (_, _) => StartScreenOcrSnip();
            
            // The icon is kept in _iconSelectionWatch so the watch state can restyle it later;
            // buttons whose icons never change discard the out value with _.
            _btnSelectionWatch = CreateVectorButton("M4,2 L12,10 L8.5,10.5 L10.5,14.5 L8.8,15.3 L6.8,11.3 L4,13.5 Z", false, "هایلایت هوشمند با موس", out _iconSelectionWatch);
            _btnSelectionWatch.Click += BtnSelectionWatch_Click;
            
            var btnHistory = CreateVectorButton("M10,2 C5.6,2 2,5.6 2,10 C2,14.4 5.6,18 10,18 C14.4,18 18,14.4 18,10 C18,5.6 14.4,2 10,2 Z M10.8,5.5 V10.2 L14,12.1 L13.1,13.5 L9.2,11.1 V5.5 H10.8 Z", false, "تاریخچه ترجمه\u200Cها", out _);
            btnHistory.Click += BtnHistory_Click;

            _btnPin = CreateVectorButton("M11.5,2 L16,6.5 L14.5,8 L13.5,7.5 L10.5,10.5 L11.5,12.5 L10,14 L7.2,11.2 L3.5,14.9 L2.5,13.9 L6.2,10.2 L3.4,7.4 L4.9,5.9 L6.9,6.9 L9.9,3.9 L9.4,2.9 L11.5,2 Z", false, "ثابت روی همه پنجره\u200Cها", out _iconPin);
            _btnPin.Click += BtnPin_Click;
            // Despite its name, btnReset opens settings through BtnSettings_Click.
            var btnReset = CreateVectorButton("M3,5 H17 M3,10 H17 M3,15 H17 M6,3 V7 M13,8 V12 M8,13 V17", true, "تنظیمات و تم شیشه\u200Cای", out _);
            btnReset.Click += BtnSettings_Click;
            var btnHelp = CreateVectorButton("M7.5,7 C7.5,5.5 8.6,4.5 10,4.5 C11.4,4.5 12.5,5.4 12.5,6.8 C12.5,8.2 10,8.7 10,10.5 M10,13.8 V14.2", true, "راهنمای سریع و تست پاپ\u200Cآپ", out _);
            // The width of 22 overrides whatever width CreateVectorButton gives by default.
            btnHelp.Width = 22;
            btnHelp.Click += (_, _) =>
            {
                // The translate tab is shown first so the tour card is on the visible tab before
                // it toggles.
                ShowTranslateTab();
                // Each click flips visibility, so a second click hides the card.
                _tourCard.Visibility = _tourCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                if (_tourCard.Visibility == Visibility.Visible)
                {
                    // Only showing is animated; hiding collapses the card at once.
                    UiEffects.AnimateReveal(_tourCard, 6, 150);
                }
            };
            _btnCollapse = CreateVectorButton("M4,10 H16", true, "جمع\u200Cکردن به قرص هوشمند گوشه صفحه", out _);
            _btnCollapse.Click += BtnCollapse_Click;
            var btnClose = CreateVectorButton("M5,5 L15,15 M15,5 L5,15", true, "مخفی کردن در کنار ساعت ویندوز", out _);
            btnClose.Click += BtnClose_Click;
            // Children of a horizontal stack appear left to right in the order they are added, so
            // this order is the on-screen order.
            actionsStack.Children.Add(_btnOcr);
            actionsStack.Children.Add(_btnSelectionWatch);
            actionsStack.Children.Add(btnHistory);
            actionsStack.Children.Add(_btnPin);
            actionsStack.Children.Add(btnReset);
            actionsStack.Children.Add(btnHelp);
            actionsStack.Children.Add(_btnCollapse);
            actionsStack.Children.Add(btnClose);

            Grid.SetColumn(actionsStack, 1);
            grid.Children.Add(actionsStack);
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Columns are 108 fixed for the source combo, 26 fixed for swap, star for the target
        /// pills, and Auto for the smart button. For example, with a 360-wide bar the 12+12 padding
        /// leaves 336, and if the smart button measures 70, the pills get 336−108−26−70 = 132.
        /// </summary>
        private Border BuildLanguageBar()
        {
            var border = new Border
            {
                Padding = new Thickness(12, 7, 12, 4)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Selection changes in the source combo go to LanguageSelectionChanged.
            _cmbSource = CreateLanguageComboBox(SupportedLanguages.SourceLanguages);
            _cmbSource.SelectionChanged += LanguageSelectionChanged;
            Grid.SetColumn(_cmbSource, 0);
            grid.Children.Add(_cmbSource);

            var btnSwap = CreateVectorButton("M4,7 H16 M13,4 L16,7 L13,10 M16,13 H4 M7,10 L4,13 L7,16", true, "جابجایی زبان مبدا و مقصد", out var iconSwap);
            iconSwap.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Glass_Accent");
            // A width of 24 inside the 26 column leaves 2 pixels of slack. Setting the margin to 0
            // drops any margin from CreateVectorButton.
            btnSwap.Width = 24; btnSwap.Height = 26; btnSwap.Margin = new Thickness(0);
            btnSwap.Click += BtnSwap_Click;
            Grid.SetColumn(btnSwap, 1);
            grid.Children.Add(btnSwap);

            // A height of 28 matches the smart button's height, so the two line up in the row.
            var targetsBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(2),
                Height = 28
            };
            targetsBorder.SetResourceReference(Border.BackgroundProperty, "Glass_Card");
            targetsBorder.SetResourceReference(Border.BorderBrushProperty, "Glass_Border");
            var targetsGrid = new Grid();
            // The three star columns split the pill area equally after the ▾ button takes its Auto
            // width. With 132 outside, a 1-pixel border and 2 of padding per side leave 126; if ▾
            // measures 20, each pill gets about 35.3.
            targetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            targetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            targetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            targetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _btnTargetFa = CreateTargetPillButton("فارسی", "fa");
            _btnTargetEn = CreateTargetPillButton("انگلیسی", "en");
            _btnTargetDe = CreateTargetPillButton("آلمانی", "de");

            // The menu is built once, with one item per extra target language; each item's Tag
            // holds the code.
            _moreTargetMenu = new ContextMenu();
            for (var i = 0; i < SupportedLanguages.ExtraTargetLanguages.Count; i++)
            {
                var lang = SupportedLanguages.ExtraTargetLanguages[i];
                var menuItem = new MenuItem { Header = lang.DisplayName, Tag = lang.Code };
                // capturedCode is declared inside the loop body, so each lambda gets its own copy
                // and each item applies its own language code.
                var capturedCode = lang.Code;
                menuItem.Click += (_, _) =>
                {
                    // A menu pick updates both the active target and the last foreign target. Then
                    // the pills are refreshed, the settings are saved, and a translation is
                    // started at once.
                    _settings.TargetLang = capturedCode;
                    _settings.LastForeignTarget = capturedCode;
                    UpdateTargetPillVisuals();
                    SettingsService.SaveSettings(_settings);
                    TriggerImmediateTranslation();
                };
                _moreTargetMenu.Items.Add(menuItem);
            }

            _btnMoreTarget = new Button
            {
                Content = "▾",
                ToolTip = "سایر زبان\u200Cها (عربی، فرانسوی، اسپانیایی، ترکی...)",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(6, 2, 6, 2),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            ApplyFlatRoundedTemplate(_btnMoreTarget, 5);
            // A ContextMenu normally opens on right click, so the left click opens it here by
            // hand. PlacementTarget and Placement are set before IsOpen so the menu drops below
            // this button.
            _btnMoreTarget.Click += (_, _) =>
            {
                _moreTargetMenu.PlacementTarget = _btnMoreTarget;
                _moreTargetMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                _moreTargetMenu.IsOpen = true;
            };

            Grid.SetColumn(_btnTargetFa, 0);
            Grid.SetColumn(_btnTargetEn, 1);
            Grid.SetColumn(_btnTargetDe, 2);
            Grid.SetColumn(_btnMoreTarget, 3);
            targetsGrid.Children.Add(_btnTargetFa);
            targetsGrid.Children.Add(_btnTargetEn);
            targetsGrid.Children.Add(_btnTargetDe);
            targetsGrid.Children.Add(_btnMoreTarget);
            targetsBorder.Child = targetsGrid;
            
            Grid.SetColumn(targetsBorder, 2);
            grid.Children.Add(targetsBorder);

            // Only font, size and padding are set here; its background and border come from the
            // template and from other code.
            _btnSmartFlip = new Button
            {
                Content = "هوشمند",
                ToolTip = "حالت هوشمند: متن فارسی ↔ انگلیسی/آلمانی و برعکس به\u200Cصورت خودکار",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(6, 0, 0, 0),
                Height = 28,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1)
            };
            // The click handler is attached before the template is applied; the order makes no
            // difference to the handler.
            _btnSmartFlip.Click += BtnSmartFlip_Click;
            ApplyFlatRoundedTemplate(_btnSmartFlip, 7);
            Grid.SetColumn(_btnSmartFlip, 3);
            grid.Children.Add(_btnSmartFlip);
            
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// The label is the visible text and the code goes in Tag, so the single shared
        /// TargetPillButton_Click can serve all three pills.
        /// </summary>
        private Button CreateTargetPillButton(string label, string langCode)
        {
            var btn = new Button
            {
                Content = label,
                Tag = langCode,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btn.Click += TargetPillButton_Click;
            ApplyFlatRoundedTemplate(btn, 5);
            return btn;
        }
    }
}
