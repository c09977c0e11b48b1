/*
 * Sets up window typography and runs short WPF animations. AppFont is resolved once: embedded .ttf
 * resources whose names contain "Vazirmatn" are copied into a fonts folder under the data
 * directory, and the family is loaded from there. If that fails, a comma-separated list of system
 * families is used instead. The reveal, scale-in and pulse helpers animate Opacity and a render
 * transform, and StopPulse clears the pulse. ShowGlassToast fills a caller-owned toast, reveals it
 * and restarts the caller's timer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CornerTranslator
{
    /// <summary>
    /// Vazirmatn/Dubai/Segoe UI + ClearType so small UI text stays crisp.
    /// </summary>
    public static class UiEffects
    {
        /// <summary>
        /// Null until AppFont is first read, then holds the resolved family.
        /// </summary>
        private static FontFamily? _cachedAppFont;

        public static FontFamily AppFont
        {
            get
            {
                // Resolution, including any file copies, runs only on first access; later reads
                // return the same FontFamily instance.
                if (_cachedAppFont == null)
                {
                    _cachedAppFont = ResolveAppFont();
                }

                return _cachedAppFont;
            }
        }

        /// <summary>
        /// Returns a family loaded from the extracted files when at least one matching resource was
        /// written or already present, otherwise the fallback list. Any exception from resource or
        /// file access is swallowed and also ends in the fallback.
        /// </summary>
        private static FontFamily ResolveAppFont()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();
                var extracted = false;
                var fontsDir = Path.Combine(SettingsService.DataDirectory, "fonts");

                // Only resources ending in .ttf (case-insensitive) and containing "Vazirmatn" are
                // processed; the rest are skipped before any folder is created.
                for (var i = 0; i < names.Length; i++)
                {
                    if (!names[i].EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (names[i].IndexOf("Vazirmatn", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (!Directory.Exists(fontsDir))
                    {
                        Directory.CreateDirectory(fontsDir);
                    }

                    // The file in fontsDir is named after the resource name.
                    var target = Path.Combine(fontsDir, Path.GetFileName(names[i]));
                    using (var stream = asm.GetManifestResourceStream(names[i]))
                    {
                        if (stream == null)
                        {
                            continue;
                        }

                        // The file is rewritten only when it is missing or its length differs from
                        // the resource. An existing file of equal size is kept, so repeated
                        // launches skip the copy.
                        if (!File.Exists(target) || new FileInfo(target).Length != stream.Length)
                        {
                            using (var file = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                stream.CopyTo(file);
                            }
                        }
                    }

                    // Set even when the copy was skipped, so an already extracted file still
                    // counts.
                    extracted = true;
                }

                if (extracted && Directory.Exists(fontsDir))
                {
                    // The trailing backslash makes the Uri denote a folder. The relative
                    // "./#Vazirmatn" then resolves against fontsDir, and the name after '#'
                    // selects that family among the fonts there.
                    var folder = new Uri(fontsDir.TrimEnd('\\') + "\\", UriKind.Absolute);
                    return new FontFamily(folder, "./#Vazirmatn");
                }
            }
            catch
            {
            }

            // WPF tries each family in this list in order, so later entries cover glyphs that
            // earlier ones lack.
            return new FontFamily("Vazirmatn, Dubai, Segoe UI, Tahoma");
        }

        public static void ApplyCrispTypography(Window window)
        {
            if (window == null)
            {
                return;
            }

            // Descendants that don't set their own FontFamily inherit this one.
            window.FontFamily = AppFont;
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Ideal);
            TextOptions.SetTextRenderingMode(window, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(window, ClearTypeHint.Enabled);
        }

        public static void AnimateReveal(FrameworkElement element, double slideY, int durationMs)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                // A frozen transform can't be animated, and any other transform type is replaced.
                // Either way a fresh TranslateTransform starting at slideY is installed,
                // discarding whatever transform the element had.
                if (!(element.RenderTransform is TranslateTransform translate) || translate.IsFrozen)
                {
                    translate = new TranslateTransform(0, slideY);
                    element.RenderTransform = translate;
                }
                else
                {
                    translate.Y = slideY;
                }

                // Zero opacity is set before the animations start, so the element never shows a
                // frame at full opacity. The catch restores 1 so a failure doesn't leave it
                // invisible.
                element.Opacity = 0;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var duration = TimeSpan.FromMilliseconds(durationMs);

                var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = ease };
                var slide = new DoubleAnimation(slideY, 0, duration) { EasingFunction = ease };

                element.BeginAnimation(UIElement.OpacityProperty, fade);
                translate.BeginAnimation(TranslateTransform.YProperty, slide);
            }
            catch
            {
                element.Opacity = 1;
            }
        }

        public static void AnimateScaleIn(FrameworkElement element, double fromScale, int durationMs)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                // Each call installs a new ScaleTransform centred on the element, so it grows from
                // the middle. For example, fromScale 0.9 with 200 ms goes from 90% to 100% size
                // while fading in.
                var scale = new ScaleTransform(fromScale, fromScale);
                element.RenderTransformOrigin = new Point(0.5, 0.5);
                element.RenderTransform = scale;
                element.Opacity = 0;

                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                var duration = TimeSpan.FromMilliseconds(durationMs);
                element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(fromScale, 1, duration) { EasingFunction = ease });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(fromScale, 1, duration) { EasingFunction = ease });
            }
            catch
            {
                element.Opacity = 1;
            }
        }

        public static void StartPulse(UIElement element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                // Fades to 0.32 over 520 ms and back, about 1040 ms per cycle, and repeats until
                // StopPulse removes it.
                var pulse = new DoubleAnimation(1d, 0.32d, TimeSpan.FromMilliseconds(520))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                element.BeginAnimation(UIElement.OpacityProperty, pulse);
            }
            catch
            {
            }
        }

        public static void StopPulse(UIElement element)
        {
            if (element == null)
            {
                return;
            }

            try
            {
                // Passing null removes the running animation so the local value takes effect
                // again. Without this, the animated opacity would override the assignment to 1.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 1;
            }
            catch
            {
            }
        }

        public static Border CreateTopSheenBar(double cornerRadius)
        {
            // A 1.5-pixel strip along the top, rounded only on the top corners to match a
            // container of the same radius. It ignores hit testing so clicks pass through it.
            var bar = new Border
            {
                Height = 1.5,
                VerticalAlignment = VerticalAlignment.Top,
                CornerRadius = new CornerRadius(cornerRadius, cornerRadius, 0, 0),
                IsHitTestVisible = false
            };
            // A resource reference rather than a fixed brush, so the strip follows later changes
            // to Glass_Sheen.
            bar.SetResourceReference(Border.BackgroundProperty, "Glass_Sheen");
            return bar;
        }

        public static void ShowGlassToast(Border? toastBorder, TextBlock? toastText, DispatcherTimer? timer, string message, string colorKey)
        {
            // Returns silently when any of the three UI pieces is missing; message and colorKey
            // are then ignored.
            if (toastBorder == null || toastText == null || timer == null)
            {
                return;
            }

            toastText.Text = message;
            // An empty or null colorKey falls back to Glass_TextPrimary.
            toastText.SetResourceReference(TextBlock.ForegroundProperty, string.IsNullOrEmpty(colorKey) ? "Glass_TextPrimary" : colorKey);
            toastBorder.Visibility = Visibility.Visible;
            // Slides up 8 pixels while fading in over 150 ms.
            AnimateReveal(toastBorder, 8, 150);
            // Stopping before starting restarts the interval, so a new message gets the full time
            // even if an earlier toast is still showing.
            timer.Stop();
            timer.Start();
        }
    }
}
