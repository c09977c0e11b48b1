/*
 * Builds the code-created settings controls of the main window and handles clicks on the exclusion
 * list and the backdrop buttons. Excluding a program runs AddExcludedProcess and re-enabling one
 * runs a pill's click handler. Each of these changes `_settings.ExcludedProcesses`, passes
 * `_settings` to SettingsService.SaveSettings, calls ApplyWatcherConfig and then rebuilds the pill
 * panel with PopulateExcludedAppsUi. A backdrop click writes its id into `_settings` and calls
 * ApplyLiveThemeChange, which reapplies the theme, refreshes the other windows and indicators, and
 * saves last. The factory helpers take most colours from dynamic resource references named
 * Glass_*, so those colours follow later resource changes without the control being rebuilt; the
 * few brushes assigned directly stay fixed until code sets them again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace CornerTranslator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the exclusion panel from scratch on each call rather than patching it. It runs
    /// again after every add or remove, so the pills always match the list in `_settings`.
    /// </summary>
    private void PopulateExcludedAppsUi()
    {
        // If the panel has not been created yet the call does nothing, so the list may change
        // before the settings UI exists.
        if (_excludedAppsPanel is null) return;
        _excludedAppsPanel.Children.Clear();

        // A null list and an empty list are treated the same: the panel is hidden. The Clear above
        // has already removed the old pills, so none are left behind when the last name is
        // removed.
        if (_settings.ExcludedProcesses is null || _settings.ExcludedProcesses.Count == 0)
        {
            _excludedAppsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        _excludedAppsPanel.Visibility = Visibility.Visible;
        _excludedAppsPanel.Children.Add(CreateSettingLabel("برنامه‌های مستثنی‌شده از دکمه جادویی (کلیک برای حذف):"));

        // All pills go into one WrapPanel, so long lists flow onto extra rows instead of widening
        // the panel.
        var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
        for (int i = 0; i < _settings.ExcludedProcesses.Count; i++)
        {
            var proc = _settings.ExcludedProcesses[i];
            // The same name fills the pill's text and its tooltip, and the trailing ✕ marks a
            // click as a removal. The Margin set below replaces the left margin of 4 that
            // CreateMiniTextButton gives every mini button.
            var pill = CreateMiniTextButton($"{proc} ✕", $"فعال کردن مجدد در {proc}");
            pill.Margin = new Thickness(0, 0, 5, 4);
            // The handler closes over this copy, so each pill removes the exact string it shows.
            string captured = proc;
            pill.Click += (_, _) =>
            {
                // List.Remove matches exactly and deletes only the first equal entry. The stored
                // string itself is passed, so that entry is always found. The list is changed
                // first, then saved, then handed to ApplyWatcherConfig, then redrawn, and the
                // redraw replaces the button that raised this click.
                _settings.ExcludedProcesses.Remove(captured);
                SettingsService.SaveSettings(_settings);
                ApplyWatcherConfig();
                PopulateExcludedAppsUi();
            };
            wrap.Children.Add(pill);
        }
        _excludedAppsPanel.Children.Add(wrap);
    }

    /// <summary>
    /// Appends a program name to the exclusion list unless the name is blank or already present.
    /// For example, if "notepad" is stored, passing "Notepad" returns early: nothing is saved and
    /// no toast is shown. The name is stored exactly as given, without trimming.
    /// </summary>
    private void AddExcludedProcess(string procName)
    {
        if (string.IsNullOrWhiteSpace(procName)) return;
        // Creates the list only when a non-blank name actually arrives, so the duplicate loop and
        // the Add below never see null.
        _settings.ExcludedProcesses ??= new List<string>();
        for (int i = 0; i < _settings.ExcludedProcesses.Count; i++)
        {
            if (string.Equals(_settings.ExcludedProcesses[i], procName, StringComparison.OrdinalIgnoreCase))
                return; 
        }

        // Runs the same save, watcher and redraw steps as the pill handler, in the same order,
        // followed by a toast that names the program.
        _settings.ExcludedProcesses.Add(procName);
        SettingsService.SaveSettings(_settings);
        ApplyWatcherConfig();
        PopulateExcludedAppsUi();
        ShowToast($"دکمه شناور در {procName} غیرفعال شد", "Glass_Amber");
    }

    /// <summary>
    /// Builds one backdrop choice. Clicking it stores `backdropId` in `_settings.GlassBackdrop` and
    /// runs the full live-theme pass. Only the border colour is set here; the active and inactive
    /// fill and text colours come later from StyleBackdropBtn inside UpdateThemeCustomizerVisuals.
    /// </summary>
    private Button CreateBackdropButton(string text, string backdropId)
    {
        var btn = new Button
        {
            Content = text,
            Tag = backdropId,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(4, 5, 4, 5),
            Margin = new Thickness(2, 0, 2, 0),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        btn.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
        btn.Click += (_, _) =>
        {
            _settings.GlassBackdrop = backdropId;
            ApplyLiveThemeChange();
        };
        // Installs the flat template with radius 6. It binds the border's brush and thickness to
        // the button, so the resource reference set above shows through.
        ApplyFlatRoundedTemplate(btn, 6);
        return btn;
    }

    /// <summary>
    /// The shared path for theme, accent and backdrop changes. Theme resources are applied first
    /// and the window's DWM backdrop second. Then any existing popup or floating pill is refreshed,
    /// and every indicator is redrawn against the new `_settings`. The settings are saved at the
    /// end of each call, so no separate save step is needed for these choices.
    /// </summary>
    private void ApplyLiveThemeChange()
    {
        ThemeManager.ApplyTheme(_settings);
        ThemeManager.ApplyDwmToWindow(this, _settings);

        // Either window may not exist yet; a null one is skipped and is not created here.
        if (_selectionPopup is not null) _selectionPopup.RefreshGlassBackdrop();
        if (_floatingPill is not null) _floatingPill.RefreshGlassBackdrop();

        UpdateThemeCustomizerVisuals();
        UpdateSmartFlipVisual();
        UpdateTargetPillVisuals();
        UpdateWatchIndicators();
        UpdateHeaderTabsVisual();
        UpdatePinVisual();
        UpdateMainSlowVisual();
        UpdateEngineBadge();
        SettingsService.SaveSettings(_settings);
    }

    /// <summary>
    /// Marks the button that matches each preset. Tags are compared with the presets ignoring case,
    /// so a Tag of "dark" matches a preset of "Dark". A Tag that is not a string becomes null
    /// through `as`, and that matches only when the preset is also null.
    /// </summary>
    private void UpdateThemeCustomizerVisuals()
    {
        foreach (var btn in _themeButtons)
        {
            bool active = string.Equals(btn.Tag as string, _settings.ThemePreset, StringComparison.OrdinalIgnoreCase);
            if (active)
            {
                // The active theme button takes the soft accent fill and the accent border as
                // resource references, so a later accent change recolours it in place.
                btn.SetResourceReference(Button.BackgroundProperty, "Glass_AccentSoft");
                btn.SetResourceReference(Button.BorderBrushProperty, "Glass_Accent");
            }
            else
            {
                // Assigning a brush directly replaces the resource reference set in the active
                // branch, so a button that stops being active loses its accent tint.
                btn.Background = Brushes.Transparent;
                btn.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
            }
        }
        foreach (var btn in _accentButtons)
        {
            bool active = string.Equals(btn.Tag as string, _settings.AccentPreset, StringComparison.OrdinalIgnoreCase);
            // Accent swatches use fixed brushes (white for the active one, transparent for the
            // rest) rather than resources, so they change only when this method runs.
            btn.BorderBrush = active ? Brushes.White : Brushes.Transparent;
        }
        // One comparison per stored backdrop button. Any GlassBackdrop value other than Acrylic,
        // Mica or MicaAlt (ignoring case), including null, leaves all three shown as inactive.
        StyleBackdropBtn(_btnBackdropAcrylic, string.Equals(_settings.GlassBackdrop, "Acrylic", StringComparison.OrdinalIgnoreCase));
        StyleBackdropBtn(_btnBackdropMica, string.Equals(_settings.GlassBackdrop, "Mica", StringComparison.OrdinalIgnoreCase));
        StyleBackdropBtn(_btnBackdropMicaAlt, string.Equals(_settings.GlassBackdrop, "MicaAlt", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts a null button so it can run before the backdrop buttons are built. Active uses the
    /// dark accent fill with white text; inactive uses a transparent fill with secondary text.
    /// </summary>
    private static void StyleBackdropBtn(Button btn, bool active)
    {
        if (btn is null) return;
        if (active)
        {
            btn.SetResourceReference(Button.BackgroundProperty, "Glass_AccentDark");
            btn.Foreground = Brushes.White;
        }
        else
        {
            btn.Background = Brushes.Transparent;
            btn.SetResourceReference(Button.ForegroundProperty, "Glass_TextSecondary");
        }
    }

    /// <summary>
    /// Builds a 25×25 icon button whose icon is parsed from path markup; Geometry.Parse throws if
    /// the markup is not valid. The Path is also returned through `pathObj` so the caller can
    /// change the icon's brush later. Uniform stretch scales any geometry into the 12.5-unit square
    /// while keeping its proportions.
    /// </summary>
    private Button CreateVectorButton(string pathData, bool stroked, string tooltip, out Path pathObj)
    {
        var btn = new Button
        {
            ToolTip = tooltip,
            BorderThickness = new Thickness(0),
            Width = 25,
            Height = 25,
            Margin = new Thickness(2, 0, 0, 0),
            Cursor = Cursors.Hand
        };

        pathObj = new Path
        {
            Data = Geometry.Parse(pathData),
            Width = 12.5,
            Height = 12.5,
            Stretch = System.Windows.Media.Stretch.Uniform
        };

        // `stroked` chooses an outline icon (stroke brush, 1.6 thickness, round caps and joins, no
        // fill) or a filled icon (fill brush, no stroke). Path data drawn for one mode will look
        // wrong in the other.
        if (stroked)
        {
            pathObj.SetResourceReference(Path.StrokeProperty, "Glass_TextSecondary");
            pathObj.StrokeThickness = 1.6;
            pathObj.StrokeStartLineCap = PenLineCap.Round;
            pathObj.StrokeEndLineCap = PenLineCap.Round;
            pathObj.StrokeLineJoin = PenLineJoin.Round;
        }
        else
        {
            pathObj.SetResourceReference(Path.FillProperty, "Glass_TextSecondary");
        }

        btn.Content = pathObj;
        ApplyHoverIconTemplate(btn, 6);
        return btn;
    }

    /// <summary>
    /// Gives an icon button a rounded Border with no outline and a centred ContentPresenter. The
    /// Border draws the button's own Background through a TemplatedParent binding. Assigning Style
    /// here replaces any style set on the button before.
    /// </summary>
    private static void ApplyHoverIconTemplate(Button btn, double cornerRadius)
    {
        var hoverStyle = new Style(typeof(Button));
        hoverStyle.Setters.Add(new Setter(Button.BackgroundProperty, Brushes.Transparent));
        var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Button.BackgroundProperty, new DynamicResourceExtension("Glass_Hover")));
        hoverStyle.Triggers.Add(hoverTrigger);
        btn.Style = hoverStyle;

        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

        var contentPres = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        contentPres.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentPres.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(contentPres);

        // While the button is pressed the whole template drops to 0.68 opacity.
        var pressTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressTrigger.Setters.Add(new Setter(System.Windows.UIElement.OpacityProperty, 0.68));
        template.Triggers.Add(pressTrigger);

        template.VisualTree = border;
        btn.Template = template;
    }

    /// <summary>
    /// Small pill-style text button with a card background, secondary text and a thin border, all
    /// taken from resources. The exclusion pills are built with it.
    /// </summary>
    private Button CreateMiniTextButton(string text, string tooltip)
    {
        var btn = new Button
        {
            Content = text,
            ToolTip = tooltip,
            BorderThickness = new Thickness(1),
            FontSize = 10.5,
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        btn.SetResourceReference(Button.BackgroundProperty, "Glass_Card");
        btn.SetResourceReference(Button.ForegroundProperty, "Glass_TextSecondary");
        btn.SetResourceReference(Button.BorderBrushProperty, "Glass_Border");
        ApplyFlatRoundedTemplate(btn, 6);
        return btn;
    }

    /// <summary>
    /// Shows each item's DisplayName, while SelectedValue reads and writes the item's Code, so
    /// callers select a language by its code rather than by the item object.
    /// </summary>
    private ComboBox CreateLanguageComboBox(List<LanguageItem> items)
    {
        var cb = CreateGlassComboBox();
        cb.ItemsSource = items;
        cb.DisplayMemberPath = "DisplayName";
        cb.SelectedValuePath = "Code";
        return cb;
    }

    /// <summary>
    /// For KeyValuePair items, the list shows Value and SelectedValue uses Key. For example, the
    /// pair ("a", "b") is shown as "b" and selecting it makes SelectedValue "a". A bottom margin of
    /// 6 is added for stacking in a form.
    /// </summary>
    private ComboBox CreateStyledComboBox(KeyValuePair<string, string>[] items)
    {
        var cb = CreateGlassComboBox();
        cb.ItemsSource = items;
        cb.DisplayMemberPath = "Value";
        cb.SelectedValuePath = "Key";
        cb.Margin = new Thickness(0, 2, 0, 6);
        return cb;
    }

    /// <summary>
    /// Right-to-left combo box with a fully replaced template. The template needs its three parts
    /// in this order: a full-size toggle that takes the clicks, a content presenter for the closed
    /// box, and a popup that holds the ItemsPresenter. Without the ItemsPresenter the drop-down
    /// would open empty.
    /// </summary>
    private ComboBox CreateGlassComboBox()
    {
        var cb = new ComboBox
        {
            FontSize = 11.5,
            BorderThickness = new Thickness(1),
            Height = 28,
            Cursor = Cursors.Hand,
            FlowDirection = FlowDirection.RightToLeft
        };
        cb.SetResourceReference(Control.ForegroundProperty, "Glass_TextPrimary");
        cb.SetResourceReference(Control.BackgroundProperty, "Glass_Card");
        cb.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");

        // Each list item gets the dropdown background and primary text. The highlighted item under
        // the mouse or keyboard switches to the dark accent with white text.
        var itemStyle = new Style(typeof(ComboBoxItem));
        itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Glass_DropdownBg")));
        itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Glass_TextPrimary")));
        itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
        itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));

        var trigger = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        trigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Glass_AccentDark")));
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        itemStyle.Triggers.Add(trigger);
        cb.ItemContainerStyle = itemStyle;

        var template = new ControlTemplate(typeof(ComboBox));

        var grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));

        // The toggle cannot take focus, and with ClickMode.Press it reacts on mouse down. Its
        // two-way IsChecked binding to IsDropDownOpen means a click opens the list and closing the
        // popup unchecks the toggle.
        var toggleBtn = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
        toggleBtn.SetValue(System.Windows.UIElement.FocusableProperty, false);
        toggleBtn.SetValue(System.Windows.Controls.Primitives.ButtonBase.ClickModeProperty, System.Windows.Controls.ClickMode.Press);
        toggleBtn.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Mode = System.Windows.Data.BindingMode.TwoWay
            });

        var toggleTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
        var toggleBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        toggleBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("Glass_Card"));
        toggleBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new DynamicResourceExtension("Glass_Border"));
        toggleBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        toggleBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(7));

        // The star column takes the rest of the width and the fixed 20-unit column holds the
        // chevron.
        var innerGrid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        var col0 = new FrameworkElementFactory(typeof(System.Windows.Controls.ColumnDefinition));
        col0.SetValue(System.Windows.Controls.ColumnDefinition.WidthProperty, new System.Windows.GridLength(1, System.Windows.GridUnitType.Star));
        var col1 = new FrameworkElementFactory(typeof(System.Windows.Controls.ColumnDefinition));
        col1.SetValue(System.Windows.Controls.ColumnDefinition.WidthProperty, new System.Windows.GridLength(20));
        innerGrid.AppendChild(col0);
        innerGrid.AppendChild(col1);

        var chevron = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        chevron.SetValue(System.Windows.Controls.TextBlock.TextProperty, "▾");
        chevron.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, new DynamicResourceExtension("Glass_TextSecondary"));
        chevron.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 11.0);
        chevron.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        chevron.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        chevron.SetValue(System.Windows.Controls.Grid.ColumnProperty, 1);
        innerGrid.AppendChild(chevron);

        toggleBorder.AppendChild(innerGrid);
        toggleTemplate.VisualTree = toggleBorder;
        toggleBtn.SetValue(System.Windows.Controls.Control.TemplateProperty, toggleTemplate);
        grid.AppendChild(toggleBtn);

        var contentPresenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        // Hit testing is off, so clicks on the selected text fall through to the toggle underneath
        // and still open the list.
        contentPresenter.SetValue(System.Windows.UIElement.IsHitTestVisibleProperty, false);
        // The 22-unit margin on the far side keeps the text clear of the 20-unit chevron column,
        // with 2 units to spare.
        contentPresenter.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(8, 4, 22, 4));
        contentPresenter.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        // Content and template come from SelectionBoxItem and SelectionBoxItemTemplate, so the
        // closed box shows the current choice the way the list shows its items.
        contentPresenter.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty,
            new System.Windows.Data.Binding("SelectionBoxItem")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        contentPresenter.SetBinding(System.Windows.Controls.ContentPresenter.ContentTemplateProperty,
            new System.Windows.Data.Binding("SelectionBoxItemTemplate")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        grid.AppendChild(contentPresenter);

        // The popup opens below the box and only reads IsDropDownOpen; the toggle's binding is the
        // one that writes it. AllowsTransparency lets the rounded border show without a square
        // backing and is needed for the Slide animation.
        var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
        popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
        popup.SetValue(System.Windows.UIElement.FocusableProperty, false);
        popup.SetValue(System.Windows.Controls.Primitives.Popup.PopupAnimationProperty, System.Windows.Controls.Primitives.PopupAnimation.Slide);
        popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty,
            new System.Windows.Data.Binding("IsDropDownOpen")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

        var popupBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        popupBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("Glass_DropdownBg"));
        popupBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new DynamicResourceExtension("Glass_BorderStrong"));
        popupBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
        popupBorder.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
        popupBorder.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
        // Lists taller than 240 units scroll. MinWidth is bound to the combo box's ActualWidth, so
        // the list is never narrower than the box.
        popupBorder.SetValue(System.Windows.FrameworkElement.MaxHeightProperty, 240.0);
        popupBorder.SetBinding(System.Windows.FrameworkElement.MinWidthProperty,
            new System.Windows.Data.Binding("ActualWidth")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

        var scroll = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer));
        scroll.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);
        var itemsPres = new FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter));
        scroll.AppendChild(itemsPres);
        popupBorder.AppendChild(scroll);

        popup.AppendChild(popupBorder);
        grid.AppendChild(popup);

        template.VisualTree = grid;
        cb.Template = template;
        return cb;
    }

    /// <summary>
    /// Flat button template whose Border copies Background, BorderBrush, BorderThickness and
    /// Padding from the button, so values and resource references set on the button show up; only
    /// the corner radius is fixed. Hovering fades the button to 0.88 opacity and pressing fades it
    /// to 0.72. The press trigger is added later, so it wins when both triggers are active.
    /// </summary>
    private static void ApplyFlatRoundedTemplate(Button btn, double cornerRadius)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetBinding(System.Windows.Controls.Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });

        var contentPres = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        contentPres.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentPres.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(contentPres);

        var hoverTrigger = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(System.Windows.UIElement.OpacityProperty, 0.88));
        template.Triggers.Add(hoverTrigger);

        var pressTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressTrigger.Setters.Add(new Setter(System.Windows.UIElement.OpacityProperty, 0.72));
        template.Triggers.Add(pressTrigger);

        template.VisualTree = border;
        btn.Template = template;
    }

    /// <summary>
    /// Section header at 12 points, semibold, in the primary text colour, with a small gap below
    /// it.
    /// </summary>
    private TextBlock CreateSettingSectionHeader(string text)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextPrimary");
        return tb;
    }

    /// <summary>
    /// Smaller caption at 11 points in the secondary text colour. The exclusion panel uses one as
    /// its title.
    /// </summary>
    private TextBlock CreateSettingLabel(string text)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(0, 5, 0, 2)
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Glass_TextSecondary");
        return tb;
    }

    /// <summary>
    /// Check box at 11.5 points whose text takes the primary colour from resources.
    /// </summary>
    private CheckBox CreateSettingCheckBox(string text)
    {
        var cb = new CheckBox
        {
            Content = text,
            FontSize = 11.5,
            Margin = new Thickness(0, 5, 0, 3),
            Cursor = Cursors.Hand
        };
        cb.SetResourceReference(Control.ForegroundProperty, "Glass_TextPrimary");
        return cb;
    }

    /// <summary>
    /// Text box with a card background, a border, and a caret in the accent colour.
    /// `placeholderTag` is only stored in Tag; this method draws no placeholder text itself.
    /// </summary>
    private TextBox CreateSettingTextBox(string placeholderTag)
    {
        var tb = new TextBox
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 5, 7, 5),
            FontSize = 11.5,
            Margin = new Thickness(0, 2, 0, 4),
            Tag = placeholderTag
        };
        tb.SetResourceReference(Control.BackgroundProperty, "Glass_Card");
        tb.SetResourceReference(Control.ForegroundProperty, "Glass_TextPrimary");
        tb.SetResourceReference(TextBox.CaretBrushProperty, "Glass_Accent");
        tb.SetResourceReference(Control.BorderBrushProperty, "Glass_Border");
        return tb;
    }
}
