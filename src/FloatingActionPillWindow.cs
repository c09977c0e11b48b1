/*
 * A borderless, topmost window that shows a small row of action buttons beside a captured text
 * selection and turns each click into an event carrying that text, the cursor point and the source
 * window handle. ShowNearCursor stores the selection state, positions the window twice (before and
 * after layout), animates it in and starts two timers. Each action reads the stored state, calls
 * HidePill, then raises its event. Three DispatcherTimers share this state: a 4.6 s auto-hide, a
 * 330 ms hover-to-translate on the translate button, and a 160 ms poll that hides the pill once
 * the pointer strays far from the captured point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CornerTranslator
{
    public class FloatingActionPillWindow : Window
    {
        /// <summary>
        /// Read at hover time for HoverToExpandPill and passed to ThemeManager when the window
        /// loads, is shown or is refreshed.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Stopped while the pointer is over the window and restarted when it leaves, so the pill
        /// only times out while unattended.
        /// </summary>
        private readonly DispatcherTimer _autoHideTimer;
        /// <summary>
        /// Single-shot: its tick handler stops it before translating, so one hover produces at most
        /// one translation.
        /// </summary>
        private readonly DispatcherTimer _hoverExpandTimer;
        /// <summary>
        /// Polls the cursor position and stops itself once the window is no longer visible.
        /// </summary>
        private readonly DispatcherTimer _distanceCheckTimer;

        private Border _outer;
        private Button _btnTranslate, _btnSpeak, _btnSave, _btnReplace, _btnClose;

        /// <summary>
        /// Selection state set by ShowNearCursor and read by every action handler; HidePill leaves
        /// these values in place.
        /// </summary>
        private string _capturedText = "";
        /// <summary>
        /// Screen point in the same coordinate space as GetCursorPos, which the distance check
        /// compares against.
        /// </summary>
        private Win32Interop.POINT _cursorPt;
        private IntPtr _sourceHwnd = IntPtr.Zero;
        private string _sourceProcess = "";
        /// <summary>
        /// While true, the distance check never hides the pill.
        /// </summary>
        private bool _isMouseInside;

        // Events to trigger application workflows
        public event Action<string, Win32Interop.POINT, IntPtr, bool> TranslateRequested; // text, pt, hwnd, saveToVocab
        /// <summary>
        /// Raised with the stored text as it is, without the whitespace check TriggerTranslate
        /// applies.
        /// </summary>
        public event Action<string> SpeakRequested;
        public event Action<string, Win32Interop.POINT, IntPtr> ReplaceRequested;
        /// <summary>
        /// Only raised with a non-empty process name; the menu handler filters out empty names.
        /// </summary>
        public event Action<string> ExcludeProcessRequested;

        public FloatingActionPillWindow(AppSettings settings)
        {
            _settings = settings;

            _autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4600) };
            _autoHideTimer.Tick += (s, e) => HidePill();

            _hoverExpandTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(330) };
            _hoverExpandTimer.Tick += (s, e) =>
            {
                _hoverExpandTimer.Stop();
                TriggerTranslate(false);
            };

            _distanceCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
            _distanceCheckTimer.Tick += DistanceCheckTimer_Tick;

            ConfigureWindow();
            BuildUi();

            // The native handle is read here because it exists once the window has loaded.
            Loaded += (s, e) =>
            {
                var interop = new WindowInteropHelper(this);
                Win32Interop.MakeToolWindow(interop.Handle, true);
                ThemeManager.ApplyDwmToWindow(this, _settings);
            };

            MouseEnter += (s, e) =>
            {
                _isMouseInside = true;
                _autoHideTimer.Stop();
            };
            // Stopping before starting makes the auto-hide countdown begin afresh from the moment
            // the pointer leaves; a pending hover translation is cancelled too.
            MouseLeave += (s, e) =>
            {
                _isMouseInside = false;
                _hoverExpandTimer.Stop();
                _autoHideTimer.Stop();
                _autoHideTimer.Start();
            };
        }

        private void ConfigureWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            Background = System.Windows.Media.Brushes.Transparent;
            ShowInTaskbar = false;
            // Showing the pill without activating it leaves keyboard focus with the application
            // that holds the selection.
            ShowActivated = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            // Sizing to content lets ActualWidth and ActualHeight reflect the button row, which
            // PositionNearCursor uses after layout.
            SizeToContent = SizeToContent.WidthAndHeight;

            UiEffects.ApplyCrispTypography(this);
            SnapsToDevicePixels = true;
        }

        private void BuildUi()
        {
            _outer = new Border();
            // Resource references are dynamic, so a change to these brush keys restyles the bar
            // without rebuilding it.
            _outer.SetResourceReference(Border.BackgroundProperty, "Glass_WindowTint");
            _outer.SetResourceReference(Border.BorderBrushProperty, "Glass_BorderStrong");
            _outer.BorderThickness = new Thickness(1);
            _outer.CornerRadius = new CornerRadius(10);
            _outer.Padding = new Thickness(4, 3, 4, 3);

            var grid = new Grid();
            // Added first so it sits beneath the button panel in the same grid cell.
            grid.Children.Add(UiEffects.CreateTopSheenBar(9.0));

            var contentPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 1. Translate Pill Button
            _btnTranslate = new Button
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4),
                Cursor = Cursors.Hand,
                ToolTip = "ترجمه فوری (یا کمی مکث کنید)"
            };
            _btnTranslate.SetResourceReference(Control.BackgroundProperty, "Glass_AccentDark");
            _btnTranslate.Foreground = System.Windows.Media.Brushes.White;

            var btnContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            var iconPath = CreateIconPath("M9,3 C5.7,3 3,5.7 3,9 C3,12.3 5.7,15 9,15 C10.4,15 11.7,14.5 12.7,13.7 L16.5,17.5 L17.8,16.2 L14,12.4 C14.6,11.4 15,10.2 15,9 C15,5.7 12.3,3 9,3 Z", false, 11.5);
            iconPath.Fill = System.Windows.Media.Brushes.White;
            iconPath.Margin = new Thickness(0, 0, 5, 0);

            var text = new TextBlock
            {
                Text = "ترجمه",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White
            };

            btnContent.Children.Add(iconPath);
            btnContent.Children.Add(text);
            _btnTranslate.Content = btnContent;
            // Replaces the default button chrome with a rounded border whose background and
            // padding follow the button's own properties.
            ApplyPillBtnTemplate(_btnTranslate, 7.0);

            // Hover settings: Hover-to-expand timer
            _btnTranslate.MouseEnter += (s, e) =>
            {
                // The setting is read on every hover, so changing it takes effect without
                // rebuilding the window.
                if (_settings.HoverToExpandPill)
                {
                    // Stop then Start restarts the 330 ms delay each time the pointer re-enters
                    // the button.
                    _hoverExpandTimer.Stop();
                    _hoverExpandTimer.Start();
                }
            };
            _btnTranslate.MouseLeave += (s, e) =>
            {
                _hoverExpandTimer.Stop();
            };

            _btnTranslate.Click += (s, e) => TriggerTranslate(false);

            // 2. Speak Action
            _btnSpeak = CreateActionIconBtn("M3,8 H6.5 L11,4 V16 L6.5,12 H3 V8 Z M13.5,6.5 C14.8,7.8 14.8,12.2 13.5,13.5 M15.8,4.5 C18,6.8 18,13.2 15.8,15.5", true,
                "تلفظ فوری", "Glass_TextPrimary", (s, e) =>
                {
                    // The stored text is copied before hiding, and the event is raised only after
                    // the window has been hidden.
                    var txt = _capturedText;
                    HidePill();
                    SpeakRequested?.Invoke(txt);
                });

            // 3. Save Review item
            _btnSave = CreateActionIconBtn("M10,2 L12.4,7 L18,7.8 L13.9,11.7 L14.9,17.2 L10,14.6 L5.1,17.2 L6.1,11.7 L2,7.8 L7.6,7 Z", false,
                "ترجمه و ذخیره در دفترچه لغات", "Glass_Amber", (s, e) => TriggerTranslate(true));

            // 4. Replace directly
            _btnReplace = CreateActionIconBtn("M3,14 L11,6 L14,9 L6,17 H3 V14 Z M12.5,4.5 L14,3 L17,6 L15.5,7.5 Z M15,12 H18 M16.5,10.5 V13.5", true,
                "ترجمه و جایگزینی مستقیم در متن", "Glass_Accent", (s, e) =>
                {
                    // All three values are copied first, so the handler gets the state as it was
                    // at click time, even if it shows the pill again.
                    var txt = _capturedText;
                    var pt = _cursorPt;
                    var hwnd = _sourceHwnd;

                    HidePill();
                    ReplaceRequested?.Invoke(txt, pt, hwnd);
                });

            // 5. Close
            _btnClose = CreateActionIconBtn("M5,5 L15,15 M15,5 L5,15", true, "بستن (راست\u200Cکلیک: غیرفعال در این برنامه)", "Glass_TextMuted", (s, e) => HidePill());
            // Narrower than the 26-pixel width the other action buttons get from
            // CreateActionIconBtn.
            _btnClose.Width = 22;

            // Context Menu for hiding on current process
            var contextMenu = new ContextMenu();
            var excludeItem = new MenuItem();
            excludeItem.Click += (s, e) =>
            {
                var proc = _sourceProcess;
                HidePill();
                if (!string.IsNullOrEmpty(proc))
                {
                    ExcludeProcessRequested?.Invoke(proc);
                }
            };
            // The header and enabled state are rebuilt each time the menu opens, because the
            // source process changes with every ShowNearCursor call.
            contextMenu.Opened += (s, e) =>
            {
                var label = string.IsNullOrEmpty(_sourceProcess) ? "این برنامه" : _sourceProcess;
                excludeItem.Header = $"غیرفعال کردن دکمه شناور در «{label}»";
                // With no process name the item is disabled; the click handler also checks, so an
                // empty name is never raised.
                excludeItem.IsEnabled = !string.IsNullOrEmpty(_sourceProcess);
            };
            contextMenu.Items.Add(excludeItem);
            _outer.ContextMenu = contextMenu;

            contentPanel.Children.Add(_btnTranslate);
            contentPanel.Children.Add(_btnSpeak);
            contentPanel.Children.Add(_btnSave);
            contentPanel.Children.Add(_btnReplace);
            contentPanel.Children.Add(_btnClose);

            grid.Children.Add(contentPanel);
            _outer.Child = grid;
            Content = _outer;
        }

        /// <summary>
        /// The colour key is applied as a dynamic resource to Stroke for line icons or to Fill for
        /// solid ones, and each button gets the same 7-unit rounded hover template.
        /// </summary>
        private Button CreateActionIconBtn(string pathData, bool stroked, string tooltip, string colorKey, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                ToolTip = tooltip,
                BorderThickness = new Thickness(0),
                Width = 26,
                Height = 25,
                Margin = new Thickness(2, 0, 0, 0),
                Cursor = Cursors.Hand
            };

            var path = CreateIconPath(pathData, stroked, 12);
            if (stroked)
            {
                path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, colorKey);
            }
            else
            {
                path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, colorKey);
            }

            btn.Content = path;
            ApplyHoverTemplate(btn, 7.0);
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Uniform stretch scales the parsed geometry into a size-by-size box; rounded caps and
        /// joins are set only for stroked icons, whose colour the caller supplies.
        /// </summary>
        private static Path CreateIconPath(string data, bool stroked, double size)
        {
            var path = new Path
            {
                Data = Geometry.Parse(data),
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            if (stroked)
            {
                path.StrokeThickness = 1.6;
                path.StrokeStartLineCap = PenLineCap.Round;
                path.StrokeEndLineCap = PenLineCap.Round;
                path.StrokeLineJoin = PenLineJoin.Round;
            }
            return path;
        }

        /// <summary>
        /// The template's Border takes its Background from the button through a TemplatedParent
        /// binding, and the ContentPresenter centres the icon in both directions.
        /// </summary>
        private static void ApplyHoverTemplate(Button btn, double r)
        {
            var hoverStyle = new Style(typeof(Button));
            hoverStyle.Setters.Add(new Setter(Button.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Button.BackgroundProperty, new DynamicResourceExtension("Glass_Hover")));
            hoverStyle.Triggers.Add(trigger);
            btn.Style = hoverStyle;

            var tmpl = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(r));
            bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            bd.AppendChild(content);
            tmpl.VisualTree = bd;
            btn.Template = tmpl;
        }

        /// <summary>
        /// Like the hover template, but it also binds Padding, and a template trigger lowers
        /// opacity to 0.9 under the pointer instead of swapping the background.
        /// </summary>
        private static void ApplyPillBtnTemplate(Button btn, double r)
        {
            var tmpl = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(r));
            bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            bd.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
            });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            bd.AppendChild(content);

            var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9));
            tmpl.Triggers.Add(trigger);
            tmpl.VisualTree = bd;
            btn.Template = tmpl;
        }

        public void ShowNearCursor(string text, Win32Interop.POINT pt, IntPtr sourceHwnd, string processName)
        {
            // Blank or null text returns early, leaving any previous state and visibility
            // untouched.
            if (string.IsNullOrWhiteSpace(text)) return;

            _capturedText = text;
            _cursorPt = pt;
            _sourceHwnd = sourceHwnd;
            // A null process name is stored as empty so the context menu's IsNullOrEmpty checks
            // cover both cases.
            _sourceProcess = processName ?? "";
            _isMouseInside = false;

            // All timers are reset, so a pill that is already showing gets a full new lifetime for
            // the new selection.
            _hoverExpandTimer.Stop();
            _autoHideTimer.Stop();
            _distanceCheckTimer.Stop();

            // This first pass uses the previous size, or the 184×34 fallback if the window has
            // never been measured.
            PositionNearCursor(pt);

            // Only a hidden window is shown; a visible one is just moved and animated again.
            if (!IsVisible)
            {
                ShowActivated = false;
                Show();
                ThemeManager.ApplyDwmToWindow(this, _settings);
            }
            // Forces a layout pass so ActualWidth and ActualHeight match the content before the
            // second positioning.
            UpdateLayout();

            // Re-position after measuring actual dimensions
            PositionNearCursor(pt);

            // Soft scale-in animation starting at 0.94
            UiEffects.AnimateScaleIn(_outer, 0.94, 125);

            _autoHideTimer.Start();
            _distanceCheckTimer.Start();
        }

        public void RefreshGlassBackdrop()
        {
            if (IsLoaded)
            {
                ThemeManager.ApplyDwmToWindow(this, _settings);
            }
        }

        private void TriggerTranslate(bool saveToVocab)
        {
            // Values are copied before hiding, and whitespace-only text hides the pill without
            // raising the event.
            var txt = _capturedText;
            var pt = _cursorPt;
            var hwnd = _sourceHwnd;

            HidePill();
            if (!string.IsNullOrWhiteSpace(txt))
            {
                TranslateRequested?.Invoke(txt, pt, hwnd, saveToVocab);
            }
        }

        private void DistanceCheckTimer_Tick(object sender, EventArgs e)
        {
            if (!IsVisible)
            {
                _distanceCheckTimer.Stop();
                return;
            }

            // Distance hiding is skipped entirely while the pointer is over the pill.
            if (_isMouseInside) return;

            // If the cursor position cannot be read, this tick does nothing and the next one tries
            // again.
            if (Win32Interop.GetCursorPos(out var currentPt))
            {
                // Only auto-hide if the mouse moved far away
                int dx = Math.Abs(currentPt.x - _cursorPt.x);
                int dy = Math.Abs(currentPt.y - _cursorPt.y);
                // The test is a box, not a circle: with a captured point of (1000,500), a cursor
                // at (1300,520) gives dx 300 > 280 and hides the pill, while (1200,700) gives dx
                // 200 and dy 200 and keeps it.
                if (dx > 280 || dy > 220)
                {
                    HidePill();
                }
            }
        }

        /// <summary>
        /// Converts physical screen pixels to WPF units using the DPI of the screen device context,
        /// then clamps the pill inside the working area of the monitor under the cursor.
        /// </summary>
        private void PositionNearCursor(Win32Interop.POINT cursorPt)
        {
            double scaleX = 1.0, scaleY = 1.0;
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // Example: at 144 DPI the scale is 96/144 ≈ 0.667, so a cursor x of 1500 pixels
                // becomes 1000 units.
                scaleX = 96.0 / graphics.DpiX;
                scaleY = 96.0 / graphics.DpiY;
            }

            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(cursorPt.x, cursorPt.y));
            var wa = screen.WorkingArea;
            double screenLeft = wa.Left * scaleX;
            double screenTop = wa.Top * scaleY;
            double screenRight = wa.Right * scaleX;
            double screenBottom = wa.Bottom * scaleY;

            double cursorX = cursorPt.x * scaleX;
            double cursorY = cursorPt.y * scaleY;

            // Values of 10 or less mean the window has not been measured yet, so the fallback size
            // is used.
            double w = ActualWidth > 10 ? ActualWidth : 184;
            double h = ActualHeight > 10 ? ActualHeight : 34;

            // Translate Pill is displayed slightly above the cursor, centered horizontally; below it if there is no room
            double desiredX = cursorX - (w / 2.0);
            // The right edge is clamped first and the left edge second, so on a screen narrower
            // than the pill the left margin of 8 wins. Example: cursorX 50 and w 184 give −42,
            // which is clamped to 8.
            if (desiredX + w > screenRight - 8) desiredX = screenRight - w - 8;
            if (desiredX < screenLeft + 8) desiredX = screenLeft + 8;

            // The pill sits 14 units above the cursor. If that would come within 8 of the top, it
            // moves 18 below the cursor instead; for example, cursorY 30 and h 34 give −18, which
            // becomes 48. The bottom clamp is applied last.
            double desiredY = cursorY - h - 14;
            if (desiredY < screenTop + 8) desiredY = cursorY + 18;
            if (desiredY + h > screenBottom - 8) desiredY = screenBottom - h - 8;

            Left = desiredX;
            Top = desiredY;
        }

        /// <summary>
        /// Hit-tests a physical point against the window bounds with edges inclusive, using the
        /// window's own device transform rather than the DPI read in PositionNearCursor.
        /// </summary>
        public bool ContainsPhysicalPoint(Win32Interop.POINT pt)
        {
            if (!IsVisible) return false;
            try
            {
                var source = PresentationSource.FromVisual(this);
                // Without a presentation source or composition target, no transform is available
                // and the point counts as outside.
                if (source?.CompositionTarget == null) return false;

                var ptLogical = source.CompositionTarget.TransformFromDevice.Transform(new System.Windows.Point(pt.x, pt.y));
                return ptLogical.X >= Left && ptLogical.X <= Left + ActualWidth &&
                       ptLogical.Y >= Top && ptLogical.Y <= Top + ActualHeight;
            }
            catch
            {
                // Any failure during the transform is reported as outside the window.
                return false;
            }
        }

        /// <summary>
        /// Stops all three timers and clears the pointer-inside flag, but keeps the captured text
        /// and point; calling it while hidden only stops the timers.
        /// </summary>
        public void HidePill()
        {
            _hoverExpandTimer.Stop();
            _autoHideTimer.Stop();
            _distanceCheckTimer.Stop();
            _isMouseInside = false;
            if (IsVisible) Hide();
        }
    }
}
