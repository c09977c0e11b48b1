/*
 * Turns a captured bitmap into text. RecognizeAsync rejects captures under 4 pixels on a side and
 * enlarges small ones. It then runs Windows OCR with the user-profile engine first, followed by
 * every other installed recognizer language. If that yields nothing or throws, and a translator,
 * settings and API key are all present, the unscaled PNG goes to the translator's vision
 * extraction. The outcome comes back as an OcrRecognitionOutput, and AsTaskNet bridges the WinRT
 * async operations into Tasks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace CornerTranslator
{
    /// <summary>
    /// On success, Text and EngineLabel are set. On failure, Success stays false and ErrorMessage
    /// holds a fixed message.
    /// </summary>
    public class OcrRecognitionOutput
    {
        public bool Success { get; set; }
        public string? Text { get; set; }
        public string? EngineLabel { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// OCR for small Persian/Arabic: upscales before recognition; tries Windows OCR (all installed language packs), then falls back to cloud Vision when available.
    /// </summary>
    public static class OcrService
    {
        public static async Task<OcrRecognitionOutput> RecognizeAsync(Bitmap bitmap, AppSettings? settings, TranslationService? translator, CancellationToken token)
        {
            var result = new OcrRecognitionOutput();
            // A null bitmap or one under 4 pixels wide or high returns immediately with an error
            // message, and no engine runs.
            if (bitmap == null || bitmap.Width < 4 || bitmap.Height < 4)
            {
                result.ErrorMessage = "ناحیه انتخاب\u200Cشده خیلی کوچک است.";
                return result;
            }

            // Only local OCR gets the enlarged copy; the cloud path below encodes the original
            // pixels.
            var hqBytes = PreparePngBytes(bitmap, upscaleSmall: true);
            try
            {
                // Exceptions from local OCR are swallowed, so a failure falls through to the cloud
                // attempt.
                var local = await RecognizeWithWindowsOcrAsync(hqBytes).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(local))
                {
                    result.Success = true;
                    result.Text = local.Trim();
                    result.EngineLabel = "Windows OCR";
                    return result;
                }
            }
            catch
            {
            }

            // The token reaches only the cloud call. Without a translator, settings or a non-blank
            // ApiKey, control goes straight to the failure result.
            if (translator != null && settings != null && !string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                var rawBytes = PreparePngBytes(bitmap, upscaleSmall: false);
                var cloud = await translator.ExtractTextWithVisionAsync(rawBytes, settings, token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(cloud))
                {
                    result.Success = true;
                    result.Text = cloud.Trim();
                    // The label combines the configured EngineMode with " Vision".
                    result.EngineLabel = settings.EngineMode + " Vision";
                    return result;
                }
            }

            result.Success = false;
            result.ErrorMessage = "متنی در این بخش تشخیص داده نشد (برای تصاویر فارسی، کلید Gemini در تنظیمات اضافه کنید).";
            return result;
        }

        /// <summary>
        /// Encodes the bitmap as PNG. With upscaleSmall, captures narrower than 700 or shorter than
        /// 240 are enlarged 3x when narrower than 300 or shorter than 100, otherwise 2x. Each axis
        /// is capped on its own, so the aspect ratio can change. For example, 250x80 becomes
        /// 750x240, and 2000x150 becomes 3600x300 (4000 capped).
        /// </summary>
        private static byte[] PreparePngBytes(Bitmap source, bool upscaleSmall)
        {
            // ownsWork marks the scaled copy so only it is disposed; the caller's bitmap is left
            // alone.
            Bitmap work = source;
            var ownsWork = false;
            try
            {
                if (upscaleSmall && (source.Width < 700 || source.Height < 240))
                {
                    var scale = source.Width < 300 || source.Height < 100 ? 3 : 2;
                    var width = Math.Min(3600, source.Width * scale);
                    var height = Math.Min(2400, source.Height * scale);
                    var scaled = new Bitmap(width, height);
                    using (var g = Graphics.FromImage(scaled))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(source, 0, 0, width, height);
                    }

                    work = scaled;
                    ownsWork = true;
                }

                using (var memory = new MemoryStream())
                {
                    work.Save(memory, ImageFormat.Png);
                    return memory.ToArray();
                }
            }
            finally
            {
                if (ownsWork)
                {
                    work.Dispose();
                }
            }
        }

        private static async Task<string> RecognizeWithWindowsOcrAsync(byte[] pngBytes)
        {
            // The PNG bytes are written into a WinRT in-memory stream so the WinRT decoder can
            // read them.
            using (var stream = new InMemoryRandomAccessStream())
            {
                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(pngBytes);
                    await AsTaskNet(writer.StoreAsync()).ConfigureAwait(false);
                }

                // Rewinding makes the decoder read from the first byte.
                stream.Seek(0);
                var decoder = await AsTaskNet(BitmapDecoder.CreateAsync(stream)).ConfigureAwait(false);
                var softwareBitmap = await AsTaskNet(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied)).ConfigureAwait(false);
                // The decoded Bgra8 premultiplied bitmap is shared by every engine and disposed in
                // the finally even if recognition throws.
                try
                {
                    // Engine order: the user-profile engine, when one exists, then one engine per
                    // available language whose tag differs from it, so that language isn't run
                    // twice.
                    var engines = new List<OcrEngine>();
                    var userEngine = OcrEngine.TryCreateFromUserProfileLanguages();
                    if (userEngine != null)
                    {
                        engines.Add(userEngine);
                    }

                    var available = OcrEngine.AvailableRecognizerLanguages;
                    if (available != null)
                    {
                        for (var i = 0; i < available.Count; i++)
                        {
                            var language = available[i];
                            if (userEngine != null && string.Equals(userEngine.RecognizerLanguage.LanguageTag, language.LanguageTag, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var engine = OcrEngine.TryCreateFromLanguage(language);
                            if (engine != null)
                            {
                                engines.Add(engine);
                            }
                        }
                    }

                    // Keeps the longest non-blank text across engines. Stopping early happens only
                    // when the first engine returns at least 3 characters. For example, a first
                    // result of "ab" lets the other engines run, and the longest result wins.
                    // Index 0 is the user-profile engine only when one was created.
                    var bestText = "";
                    for (var i = 0; i < engines.Count; i++)
                    {
                        var ocrResult = await AsTaskNet(engines[i].RecognizeAsync(softwareBitmap)).ConfigureAwait(false);
                        var text = FormatOcrResult(ocrResult);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            if (text.Length > bestText.Length)
                            {
                                bestText = text;
                            }

                            if (i == 0 && text.Length >= 3)
                            {
                                break;
                            }
                        }
                    }

                    // Empty when there are no engines or none produced text.
                    return bestText;
                }
                finally
                {
                    softwareBitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// Joins the non-blank lines, each trimmed, with newlines. When there are no lines, it
        /// returns the result's whole Text, or an empty string for a null result.
        /// </summary>
        private static string FormatOcrResult(OcrResult? result)
        {
            if (result == null || result.Lines == null || result.Lines.Count == 0)
            {
                return result?.Text ?? "";
            }

            var builder = new System.Text.StringBuilder();
            for (var i = 0; i < result.Lines.Count; i++)
            {
                var line = result.Lines[i].Text;
                if (!string.IsNullOrWhiteSpace(line))
                {
                    if (builder.Length > 0)
                    {
                        builder.AppendLine();
                    }

                    builder.Append(line.Trim());
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Wraps an IAsyncOperation in a Task through its Completed handler. A completed operation
        /// yields its result, or a faulted task if GetResults throws. Cancellation yields a
        /// canceled task, and an error yields ErrorCode or a generic exception. The Try* setters
        /// keep a repeated signal from throwing.
        /// </summary>
        private static Task<T> AsTaskNet<T>(IAsyncOperation<T> op)
        {
            var tcs = new TaskCompletionSource<T>();
            op.Completed = (IAsyncOperation<T> asyncInfo, AsyncStatus status) =>
            {
                if (status == AsyncStatus.Completed)
                {
                    try
                    {
                        tcs.TrySetResult(asyncInfo.GetResults());
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }
                else if (status == AsyncStatus.Canceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetException(asyncInfo.ErrorCode ?? new Exception("Windows OCR failed"));
                }
            };
            return tcs.Task;
        }
    }
}
