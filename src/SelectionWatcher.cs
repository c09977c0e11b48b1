/*
 * Watches system-wide left-mouse clicks, decides whether each release ends a text selection in
 * another application, and reports the selected text through events. A low-level mouse hook
 * records the state at mouse-down. At mouse-up it classifies the gesture as a drag or a
 * double-click and reads the held modifiers to choose save, translate or plain highlight mode. It
 * then posts ProcessSelectionAsync to the dispatcher, which filters the target window, reads text
 * through UI Automation under a timeout, and otherwise falls back to a clipboard copy chord with
 * backup and restore. The _busy flag keeps the public capture method and the hook pipeline from
 * overlapping, and SuppressClipboardEvents is raised whenever this class itself writes to the
 * clipboard. Nothing is hooked until SetEnabled(true) is called.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CornerTranslator
{
    /// <summary>
    /// Watches left-mouse-up system-wide and detects whether the user just finished
    /// a text selection (drag OR double-click). On a valid selection we fire an event.
    ///
    /// It also reads the selected text (UI Automation first, then a clipboard copy
    /// chord) and can paste text into a target window via Ctrl+V.
    /// </summary>
    public class SelectionWatcher : IDisposable
    {
        /// <summary>
        /// Hook-originated work and the events it raises are posted onto this dispatcher, so the
        /// hook callback itself only records state and returns.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Id of this process, cached once; any window owned by it is ignored, so the app's own UI
        /// never triggers a capture.
        /// </summary>
        private readonly uint _currentPid;
        /// <summary>
        /// Handle returned by SetWindowsHookEx. Zero means no hook is installed, which is exactly
        /// what IsHookActive reports.
        /// </summary>
        private IntPtr _hookId = IntPtr.Zero;
        public bool IsHookActive
        {
            get { return _hookId != IntPtr.Zero; }
        }
        /// <summary>
        /// Holding the delegate in a field keeps it reachable for as long as native code holds a
        /// pointer to it through the installed hook.
        /// </summary>
        private readonly Win32Interop.LowLevelMouseProc _hookProc;

        /// <summary>
        /// Set by SetEnabled and checked at mouse-down, mouse-up and again after the delay in
        /// ProcessSelectionAsync.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Shared guard between CaptureSelectionTextOnlyAsync and ProcessSelectionAsync. While it
        /// is set, a new request returns at once with no result rather than waiting its turn.
        /// </summary>
        private bool _busy;

        // Drag detection state
        private bool _isTrackingDown;
        /// <summary>
        /// Cursor position at mouse-down; the release point is measured against it to tell a drag
        /// from a click.
        /// </summary>
        private Win32Interop.POINT _downPt;
        /// <summary>
        /// Environment.TickCount at mouse-down; the difference at mouse-up gives the press duration
        /// in milliseconds.
        /// </summary>
        private int _downTick;
        /// <summary>
        /// Foreground window at mouse-down. ProcessSelectionAsync compares it with the later
        /// foreground window to spot a window being dragged.
        /// </summary>
        private IntPtr _downFgWnd = IntPtr.Zero;
        /// <summary>
        /// Screen rectangle of that window at mouse-down. If its top-left corner has moved by
        /// processing time, the gesture is discarded.
        /// </summary>
        private Win32Interop.RECT _downFgRect;
        /// <summary>
        /// Cursor shape sampled at mouse-down, so a resize drag is still recognised after the
        /// cursor has changed back.
        /// </summary>
        private bool _downWasResizeCursor;


        // Double-click detection state
        private Win32Interop.POINT _lastUpPt;
        /// <summary>
        /// Time of the previous tracked release. It starts at 0, so the first release yields a huge
        /// sinceLast and can never pair into a double-click.
        /// </summary>
        private int _lastUpTick;

        // Settings needed at the hook level
        private string _highlightMode = "SmartPill";
        private string _translateKey = "Alt";
        private string _saveVocabKey = "CtrlAlt";
        private System.Collections.Generic.List<string> _excludedProcesses = new System.Collections.Generic.List<string>();

        // The modifier combination held when the mouse went down.
        // Used when no modifier is held any more at mouse-up.
        private string _downCombo = "";

        /// <summary>
        /// Raised with the trimmed text, the point, the target window and the save-to-vocabulary
        /// flag. ProcessSelectionAsync raises it when a modifier is held, and
        /// CaptureCurrentSelectionAsync raises it as well.
        /// </summary>
        public event Action<string, Win32Interop.POINT, IntPtr, bool> SelectionCaptured;

        /// <summary>
        /// Raised only in plain highlight mode, with the trimmed text, the release point, the
        /// foreground window and its process name.
        /// </summary>
        public event Action<string, Win32Interop.POINT, IntPtr, string> PlainSelectionCaptured;

        /// <summary>
        /// Raised for every left button press while the hook is installed, even when _enabled is
        /// false.
        /// </summary>
        public event Action<Win32Interop.POINT> MouseDownPoint;

        /// <summary>
        /// Only prepares state; the hook delegate is created here but not installed until
        /// SetEnabled(true).
        /// </summary>
        public SelectionWatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _currentPid = (uint)Process.GetCurrentProcess().Id;
            _hookProc = HookCallback;
        }

        /// <summary>
        /// Null or empty strings fall back to the defaults and a null list becomes an empty one.
        /// The hook reads these fields at each mouse-up, so a change applies from the next
        /// selection on.
        /// </summary>
        public void Configure(string highlightMode, string translateKey, string saveVocabKey, System.Collections.Generic.List<string> excludedProcesses)
        {
            _highlightMode = string.IsNullOrEmpty(highlightMode) ? "SmartPill" : highlightMode;
            _translateKey = string.IsNullOrEmpty(translateKey) ? "Alt" : translateKey;
            _saveVocabKey = string.IsNullOrEmpty(saveVocabKey) ? "CtrlAlt" : saveVocabKey;
            _excludedProcesses = excludedProcesses ?? new System.Collections.Generic.List<string>();
        }

        // ---------------------------------------------------------------
        // Hook lifecycle
        // ---------------------------------------------------------------

        public void SetEnabled(bool enabled)
        {
            // _enabled is stored before the hook changes, and calling SetEnabled twice with the
            // same value does nothing further.
            _enabled = enabled;
            if (enabled && _hookId == IntPtr.Zero) InstallHook();
            else if (!enabled && _hookId != IntPtr.Zero) UninstallHook();
        }

        /// <summary>
        /// Tries up to three module-handle choices and moves to the next only while _hookId is
        /// still zero. Any exception, such as one from reading MainModule, leaves the hook
        /// uninstalled, and the outcome is logged either way.
        /// </summary>
        private void InstallHook()
        {
            try
            {
                // Primary: hook in this process's own module with a real module handle.
                using (Process p = Process.GetCurrentProcess())
                using (ProcessModule m = p.MainModule)
                {
                    // Handle of the main executable module, looked up by its module name.
                    IntPtr hMod = Win32Interop.GetModuleHandle(m.ModuleName);
                    _hookId = Win32Interop.SetWindowsHookEx(Win32Interop.WH_MOUSE_LL, _hookProc, hMod, 0);
                }

                // Fallback A: the module handle of the process executable.
                if (_hookId == IntPtr.Zero)
                {
                    // GetModuleHandle with null returns the handle of the executable that created
                    // the process.
                    IntPtr hExe = Win32Interop.GetModuleHandle(null);
                    _hookId = Win32Interop.SetWindowsHookEx(Win32Interop.WH_MOUSE_LL, _hookProc, hExe, 0);
                }

                // Fallback B: fully NULL module handle.
                if (_hookId == IntPtr.Zero)
                {
                    // Last attempt, made with no module handle at all.
                    _hookId = Win32Interop.SetWindowsHookEx(Win32Interop.WH_MOUSE_LL, _hookProc, IntPtr.Zero, 0);
                }

                LogTrace("InstallHook: active=" + (_hookId != IntPtr.Zero));
            }
            catch (Exception ex)
            {
                _hookId = IntPtr.Zero;
                LogTrace("InstallHook error: " + ex.Message);
            }
        }

        /// <summary>
        /// Safe to call repeatedly; it only unhooks when a handle is present and then resets it to
        /// zero, which IsHookActive reflects.
        /// </summary>
        private void UninstallHook()
        {
            if (_hookId != IntPtr.Zero)
            {
                Win32Interop.UnhookWindowsHookEx(_hookId);
                _hookId = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Called for every mouse event system-wide. It handles only left-button down and up, does
        /// only cheap work inline, and posts everything else to the dispatcher. Every event,
        /// including ignored ones, is passed on through CallNextHookEx at the end.
        /// </summary>
        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                // For low-level mouse hooks, wParam carries the message id and lParam points to an
                // MSLLHOOKSTRUCT.
                int msg = wParam.ToInt32();
                if (msg == Win32Interop.WM_LBUTTONDOWN)
                {
                    var s = Marshal.PtrToStructure<Win32Interop.MSLLHOOKSTRUCT>(lParam);
                    // The point is copied into a local so the posted lambda keeps this press's
                    // value.
                    Win32Interop.POINT downPtCopy = s.pt;
                    _dispatcher.BeginInvoke(() => MouseDownPoint?.Invoke(downPtCopy));

                    if (_enabled)
                    {
                        _isTrackingDown = true;
                        _downPt = s.pt;
                        // TickCount is sampled again at mouse-up; subtracting the two in int
                        // arithmetic stays correct across the counter's wrap-around.
                        _downTick = Environment.TickCount;
                        _downFgWnd = Win32Interop.GetForegroundWindow();
                        Win32Interop.GetWindowRect(_downFgWnd, out _downFgRect);
                        // Remembered because the user may let go of the modifier before releasing
                        // the mouse.
                        _downCombo = Win32Interop.GetCurrentModifierCombo();

                        // Block selection processing when a window resize cursor is shown.
                        _downWasResizeCursor = Win32Interop.IsResizeCursor();
                    }
                }
                else if (msg == Win32Interop.WM_LBUTTONUP && _enabled && _isTrackingDown)
                {
                    // Cleared first, so a release without a matching tracked press is ignored.
                    _isTrackingDown = false;
                    var s = Marshal.PtrToStructure<Win32Interop.MSLLHOOKSTRUCT>(lParam);

                    // Larger of the horizontal and vertical offsets. Example: down at (100,100)
                    // and up at (104,109) gives dist = 9.
                    int dist = Math.Max(Math.Abs(s.pt.x - _downPt.x), Math.Abs(s.pt.y - _downPt.y));
                    int duration = Environment.TickCount - _downTick;

                    // Time since the previous tracked release, used only for double-click pairing.
                    int sinceLast = Environment.TickCount - _lastUpTick;
                    int preDistX = Math.Abs(s.pt.x - _lastUpPt.x);
                    int preDistY = Math.Abs(s.pt.y - _lastUpPt.y);

                    // A real mouse drag is the canonical "user selected something" gesture.
                    bool isDragGesture = dist >= 6 && duration >= 25 && duration <= 8000;

                    // A double-click selects a word: tight geometry + rapid interval.
                    bool isDoubleClick = dist <= 8 && sinceLast > 20 && sinceLast <= 480
                                       && preDistX <= 8 && preDistY <= 8;

                    // Updated for every tracked release, whether or not it was a selection, so the
                    // next click can pair with this one.
                    _lastUpTick = Environment.TickCount;
                    _lastUpPt = s.pt;

                    if (isDragGesture || isDoubleClick)
                    {
                        // Never act on a selection while a resize cursor is visible.
                        if (!_downWasResizeCursor)
                        {
                            // Prefer the modifiers held at mouse-up; otherwise use those held at mouse-down.
                            string comboNow = Win32Interop.GetCurrentModifierCombo();
                            // Example: the user holds Alt at mouse-down but releases it before the
                            // button goes up; comboNow is empty, so the mouse-down combo "Alt" is
                            // used.
                            string combo = !string.IsNullOrEmpty(comboNow) ? comboNow : _downCombo;

                            // The save check runs first, and translateFlag requires !saveFlag, so
                            // save wins if both settings name the same combo.
                            bool saveFlag = !string.IsNullOrEmpty(combo) && string.Equals(combo, _saveVocabKey, StringComparison.OrdinalIgnoreCase);
                            bool translateFlag = !saveFlag && !string.IsNullOrEmpty(combo) && string.Equals(combo, _translateKey, StringComparison.OrdinalIgnoreCase);

                            // No modifier held — this is a plain text selection intended
                            // for Smart Pill glass highlight when the mode is SmartPill.
                            bool plainPill = string.Equals(_highlightMode, "SmartPill", StringComparison.OrdinalIgnoreCase)
                                             && string.IsNullOrEmpty(combo)
                                             && ((isDragGesture && dist >= 10) || isDoubleClick);

                            if (saveFlag || translateFlag || plainPill)
                            {
                                // Capture geometry now; run the capture on the UI dispatcher.
                                Win32Interop.POINT upPt = s.pt;
                                // The down-time window and rectangle are copied into locals
                                // because the next mouse-down overwrites the fields before the
                                // posted work may run.
                                IntPtr fgWnd = _downFgWnd;
                                Win32Interop.RECT fgRect = _downFgRect;
                                // plainPill already requires no modifier, so this is true exactly
                                // when plainPill is.
                                bool plainMode = plainPill && !saveFlag && !translateFlag;

                                // Posting keeps the hook callback short; the whole capture runs
                                // later on the dispatcher thread.
                                _dispatcher.BeginInvoke(() =>
                                {
                                    ProcessSelectionAsync(upPt, fgWnd, fgRect, saveFlag, plainMode, isDoubleClick);
                                });
                            }
                        }
                    }
                }
            }
            // The hook handle is passed along with the unchanged message so the next hook and the
            // target still receive the click.
            return Win32Interop.CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        // ---------------------------------------------------------------
        // Processing pipeline
        // ---------------------------------------------------------------

        public async Task CaptureCurrentSelectionAsync(bool saveToVocab)
        {
            // The window is taken before the capture delay, and this same handle is what the event
            // reports.
            IntPtr hwnd = Win32Interop.GetForegroundWindow();
            // Select-all is not allowed here, and excluded processes are not checked on this path.
            string text = await CaptureSelectionTextOnlyAsync(false).ConfigureAwait(true);
            // Nothing is raised for a blank or rejected selection; the reported point is the
            // cursor position after capture.
            if (!string.IsNullOrWhiteSpace(text))
            {
                Win32Interop.POINT pt;
                Win32Interop.GetCursorPos(out pt);
                SelectionCaptured?.Invoke(text, pt, hwnd, saveToVocab);
            }
        }

        /// <summary>
        /// Returns trimmed text or null. Null comes back when busy, when the foreground window
        /// belongs to this process or has an ignored class, when UIA reports a password field, when
        /// the text fails validation, or on any exception.
        /// </summary>
        public async Task<string> CaptureSelectionTextOnlyAsync(bool allowSelectAllFallback)
        {
            if (_busy) return null;
            _busy = true;
            try
            {
                // Let the click focus the target app before we probe selection.
                await Task.Delay(35).ConfigureAwait(true);
                IntPtr hwnd = Win32Interop.GetForegroundWindow();
                uint pid;
                Win32Interop.GetWindowThreadProcessId(hwnd, out pid);
                // The foreground window is read after the delay, so the check applies to whichever
                // window has focus by then.
                if (pid == _currentPid) return null;

                string cls = Win32Interop.GetWindowClassName(hwnd);
                if (IsIgnoredWindowClass(cls)) return null;

                var uia = await TryGetViaUiaWithTimeoutAsync(cls).ConfigureAwait(true);
                // A password field stops the capture before any copy chord is sent.
                if (uia.IsPassword) return null;
                string text = uia.Text;

                if (string.IsNullOrWhiteSpace(text))
                {
                    text = await TryReadViaSafeCopyAsync(cls, false).ConfigureAwait(true);
                }

                // This path sends Ctrl+A to the target, which changes its selection before
                // copying.
                if (string.IsNullOrWhiteSpace(text) && allowSelectAllFallback)
                {
                    text = await TryReadViaSafeCopyAsync(cls, true).ConfigureAwait(true);
                }

                if (IsValidSelectionText(text)) return text.Trim();
                return null;
            }
            catch { return null; }
            finally { _busy = false; }
        }

        /// <summary>
        /// async void, so every exception has to be caught here; errors are logged and _busy is
        /// reset in finally. Checks run from cheapest to costliest: enabled, cursor, owning
        /// process, window movement, class, process name, then UIA and finally the copy chord.
        /// </summary>
        private async void ProcessSelectionAsync(Win32Interop.POINT upPt, IntPtr downFgWnd, Win32Interop.RECT downFgRect, bool saveToVocab, bool plainPillMode, bool wasDoubleClick)
        {
            if (!_enabled || _busy) return;
            _busy = true;
            try
            {
                // Let the click focus the target app before we probe/copy.
                await Task.Delay(plainPillMode ? 85 : 70).ConfigureAwait(true);

                // Enabled is checked again because SetEnabled(false) may have run during the
                // delay.
                if (!_enabled) return;

                if (Win32Interop.IsResizeCursor()) return;

                // Both the window under the release point and the foreground window are checked
                // against this process, since either one may be this app.
                IntPtr hwndAtUp = Win32Interop.WindowFromPoint(upPt);
                uint pidAtUp;
                Win32Interop.GetWindowThreadProcessId(hwndAtUp, out pidAtUp);
                if (pidAtUp == _currentPid) return;

                IntPtr fg = Win32Interop.GetForegroundWindow();
                uint pidFg;
                Win32Interop.GetWindowThreadProcessId(fg, out pidFg);
                if (pidFg == _currentPid) return;

                // A moved top-left corner of the same foreground window means the drag moved the
                // window rather than selecting text. Example: Left 100 at mouse-down and 250 now,
                // so the method returns.
                if (fg == downFgWnd && fg != IntPtr.Zero)
                {
                    Win32Interop.RECT rect;
                    if (Win32Interop.GetWindowRect(fg, out rect))
                    {
                        if (rect.Left != downFgRect.Left || rect.Top != downFgRect.Top)
                        {
                            return;
                        }
                    }
                }

                string cls = Win32Interop.GetWindowClassName(fg);
                if (IsIgnoredWindowClass(cls)) return;

                // Process name of the foreground window, used both for exclusion and as the
                // PlainSelectionCaptured argument.
                string procName = Win32Interop.GetWindowProcessName(fg);
                if (IsProcessExcluded(procName)) return;

                var uia = await TryGetViaUiaWithTimeoutAsync(cls).ConfigureAwait(true);
                // A focused password field ends processing before any copy chord is sent.
                if (uia.IsPassword) return;
                string text = uia.Text;

                if (string.IsNullOrWhiteSpace(text))
                {
                    // Plain Smart Pill (no modifier): UIA often fails on web panels and chat lists.
                    // Run the same clipboard copy probe as translate mode — but after a double-click
                    // only if the cursor is an I-beam (text caret) at that moment. This avoids
                    // sending copy hotkeys to non-text targets such as video players.
                    if (plainPillMode && wasDoubleClick && !Win32Interop.IsIBeamCursor()) return;
                    text = await TryReadViaSafeCopyAsync(cls, false).ConfigureAwait(true);
                }

                if (IsValidSelectionText(text))
                {
                    string trimmed = text.Trim();
                    // Only the length of the captured text is logged, not the text itself.
                    LogTrace(string.Format("Captured ({0}/{1}, plain={2}, save={3}): len={4}", cls, procName, plainPillMode, saveToVocab, trimmed.Length));
                    // The mode fixed at mouse-up chooses which single event is raised.
                    if (plainPillMode)
                    {
                        PlainSelectionCaptured?.Invoke(trimmed, upPt, fg, procName);
                    }
                    else
                    {
                        SelectionCaptured?.Invoke(trimmed, upPt, fg, saveToVocab);
                    }
                }
            }
            catch (Exception ex) { LogTrace("Process error: " + ex.Message); }
            finally { _busy = false; }
        }

        // ---------------------------------------------------------------
        // UIA / clipboard helpers
        // ---------------------------------------------------------------

        private bool IsProcessExcluded(string procName)
        {
            // A blank name is never excluded. Matching is case-insensitive against four built-in
            // shell process names and then the configured list, and the name is compared as
            // returned by GetWindowProcessName.
            if (string.IsNullOrWhiteSpace(procName)) return false;

            if (string.Equals(procName, "StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(procName, "SearchHost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(procName, "ShellExperienceHost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(procName, "LockApp", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            for (int i = 0; i < _excludedProcesses.Count; i++)
            {
                if (string.Equals(_excludedProcesses[i], procName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsIgnoredWindowClass(string cls)
        {
            // Ignores desktop, taskbar and Explorer window classes; a missing class name is not
            // ignored.
            if (string.IsNullOrEmpty(cls)) return false;
            return string.Equals(cls, "CabinetWClass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls, "ExploreWClass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls, "Progman", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls, "WorkerW", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls, "Shell_TrayWnd", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cls, "Shell_SecondaryTrayWnd", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The default value has null Text and IsPassword false, which callers read as no result
        /// and then fall back to the copy chord.
        /// </summary>
        private struct UiaReadResult
        {
            public string Text;
            public bool IsPassword;
        }

        /// <summary>
        /// Returns within about 75 ms. If UIA has not finished by then, the default result is
        /// returned and the background task's result is dropped.
        /// </summary>
        private static async Task<UiaReadResult> TryGetViaUiaWithTimeoutAsync(string cls)
        {
            // Qt/Electron UI Automation queries can hang for seconds — never block the
            // selection pipeline on them.
            if (!string.IsNullOrEmpty(cls) && cls.StartsWith("Qt", StringComparison.OrdinalIgnoreCase))
            {
                return default(UiaReadResult);
            }

            var uiaTask = Task.Run(TryReadViaUiAutomation);
            var done = await Task.WhenAny(uiaTask, Task.Delay(75)).ConfigureAwait(true);
            // By this point uiaTask has completed, so awaiting it only unwraps its result.
            return done == uiaTask ? await uiaTask : default(UiaReadResult);
        }

        /// <summary>
        /// Works on the focused element system-wide, not on a given window. Any UIA exception
        /// yields the default, empty result.
        /// </summary>
        private static UiaReadResult TryReadViaUiAutomation()
        {
            var result = default(UiaReadResult);
            try
            {
                AutomationElement focused = AutomationElement.FocusedElement;
                if (focused == null) return result;
                // With ignoreDefaultValue true, an unsupported property comes back as a non-bool
                // sentinel, which the type check treats as not a password.
                var isPwd = focused.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty, true);
                if (isPwd is true) { result.IsPassword = true; return result; }

                object tpo;
                if (focused.TryGetCurrentPattern(TextPattern.Pattern, out tpo))
                {
                    var tp = tpo as TextPattern;
                    if (tp != null)
                    {
                        var ranges = tp.GetSelection();
                        if (ranges != null && ranges.Length > 0)
                        {
                            // Only the first selection range is read, capped at 4001 characters,
                            // one more than IsValidSelectionText accepts, so an over-long
                            // selection is still rejected instead of being cut down to a passing
                            // length.
                            string sel = ranges[0].GetText(4001);
                            if (!string.IsNullOrWhiteSpace(sel))
                            {
                                result.Text = sel;
                                return result;
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Holds at most one clipboard kind; its flags say which field is valid.
        /// </summary>
        private class ClipboardBackup
        {
            public string Text;
            public BitmapSource Image;
            public StringCollection Files;
            public bool HasText;
            public bool HasImage;
            public bool HasFiles;
        }

        /// <summary>
        /// Saves only the first kind present, in the order text, image, file list; other formats
        /// are not kept. If reading throws, the backup keeps whatever flags were already set.
        /// </summary>
        private static ClipboardBackup CaptureClipboardBackup()
        {
            var b = new ClipboardBackup();
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    b.Text = System.Windows.Clipboard.GetText();
                    b.HasText = true;
                }
                else if (System.Windows.Clipboard.ContainsImage())
                {
                    b.Image = System.Windows.Clipboard.GetImage();
                    b.HasImage = b.Image != null;
                }
                else if (System.Windows.Clipboard.ContainsFileDropList())
                {
                    b.Files = System.Windows.Clipboard.GetFileDropList();
                    b.HasFiles = b.Files != null && b.Files.Count > 0;
                }
            }
            catch { }
            return b;
        }

        /// <summary>
        /// Writes back only the one saved kind. When nothing was saved, the clipboard is left as it
        /// is.
        /// </summary>
        private static void RestoreClipboardBackup(ClipboardBackup b)
        {
            if (b == null) return;
            try
            {
                if (b.HasText && b.Text != null) System.Windows.Clipboard.SetText(b.Text);
                else if (b.HasImage && b.Image != null) System.Windows.Clipboard.SetImage(b.Image);
                else if (b.HasFiles && b.Files != null) System.Windows.Clipboard.SetFileDropList(b.Files);
            }
            catch { }
        }

        /// <summary>
        /// Forces any OS-level Alt/Ctrl/Shift state to be UP right now so our own
        /// SendInput chord is not interpreted as Ctrl+Alt+X / other shortcuts in
        /// Word, Notepad, Chrome, VS Code, etc.
        /// </summary>
        private static void ReleaseHeldModifiers()
        {
            // The general Shift, Alt and Ctrl keys are tested, then key-up is sent for both the
            // left and the right variant; right Alt and right Ctrl are sent with the extended-key
            // flag.
            if (Win32Interop.IsKeyDown(Win32Interop.VK_SHIFT))
            {
                Win32Interop.SendKeyEvent(Win32Interop.VK_LSHIFT, true, false);
                Win32Interop.SendKeyEvent(Win32Interop.VK_RSHIFT, true, false);
            }
            if (Win32Interop.IsKeyDown(Win32Interop.VK_MENU))
            {
                Win32Interop.SendKeyEvent(Win32Interop.VK_LMENU, true, false);
                Win32Interop.SendKeyEvent(Win32Interop.VK_RMENU, true, true);
            }
            if (Win32Interop.IsKeyDown(Win32Interop.VK_CONTROL))
            {
                Win32Interop.SendKeyEvent(Win32Interop.VK_LCONTROL, true, false);
                Win32Interop.SendKeyEvent(Win32Interop.VK_RCONTROL, true, true);
            }
        }

        /// <summary>
        /// Returns the copied text or null. SuppressClipboardEvents stays set through the whole
        /// sequence, including the final 90 ms pause, so the copy and the restore both happen while
        /// it is raised. Worst case with no clipboard change is about 20 ms, two chords of about 42
        /// ms each and two waits of about 125 ms each, plus the 90 ms pause.
        /// </summary>
        private async Task<string> TryReadViaSafeCopyAsync(string cls, bool selectAllFirst)
        {
            string result = null;
            // The backup is taken before any key is sent, so it reflects the user's clipboard.
            ClipboardBackup backup = CaptureClipboardBackup();
            SuppressClipboardEvents = true;
            try
            {
                try
                {
                    // First, release any modifier still held so the chord stays a plain copy.
                    ReleaseHeldModifiers();
                    await Task.Delay(20).ConfigureAwait(true);

                    if (selectAllFirst)
                    {
                        Win32Interop.SendCtrlA();
                        await Task.Delay(35).ConfigureAwait(true);
                    }

                    // Both waits compare against this same number, so a change caused by either
                    // chord counts.
                    uint seqBefore = Win32Interop.GetClipboardSequenceNumber();
                    await SendCopyChordAsync(Win32Interop.VK_C, false).ConfigureAwait(true);
                    bool changed = await WaitForClipboardChangeAsync(seqBefore, 145).ConfigureAwait(true);

                    if (!changed)
                    {
                        // Some targets (Windows Terminal, VT100 hosts, some Chromium builds)
                        // only honour Ctrl+Insert (VK_INSERT) for the copy shortcut.
                        await SendCopyChordAsync(Win32Interop.VK_INSERT, true).ConfigureAwait(true);
                        changed = await WaitForClipboardChangeAsync(seqBefore, 145).ConfigureAwait(true);
                    }

                    if (changed)
                    {
                        // A failed clipboard read is retried up to three times with a 25 ms pause.
                        // A successful read ends the loop even when the clipboard holds no text.
                        int attempts = 3;
                        for (int attempt = 0; attempt < attempts; attempt++)
                        {
                            try
                            {
                                if (System.Windows.Clipboard.ContainsText())
                                    result = System.Windows.Clipboard.GetText();
                                break;
                            }
                            catch { await Task.Delay(25).ConfigureAwait(true); }
                        }

                        // The clipboard is restored only when the copy changed it; when nothing
                        // changed, the user's content was never touched.
                        RestoreClipboardBackup(backup);
                    }
                }
                catch (Exception ex)
                {
                    LogTrace("SafeCopy error: " + ex.Message);
                }

                // The pause gives the restore time to settle before suppression is lifted in
                // finally.
                await Task.Delay(90).ConfigureAwait(true);
            }
            finally
            {
                SuppressClipboardEvents = false;
            }
            return result;
        }

        /// <summary>
        /// Sends a complete key chord (Left Ctrl + &lt;key&gt;) as synthesized input.
        /// Uses gaps large enough for the target to actually receive
        /// &amp; process each edge, and the extended-key flag only when requested
        /// (navigation-island keys such as Insert).
        ///
        /// Callers must call <see cref="ReleaseHeldModifiers"/> first so the caller's
        /// own Alt from the translate shortcut doesn't turn the chord into Ctrl+Alt+X.
        /// </summary>
        private static async Task SendCopyChordAsync(ushort keyVk, bool extended)
        {
            // The pauses between edges add up to about 42 ms per chord.
            Win32Interop.SendKeyEvent(Win32Interop.VK_LCONTROL, false, false);  // Ctrl down
            await Task.Delay(15).ConfigureAwait(true);

            Win32Interop.SendKeyEvent(keyVk, false, extended);                  // key down
            await Task.Delay(12).ConfigureAwait(true);

            Win32Interop.SendKeyEvent(keyVk, true, extended);                   // key up
            await Task.Delay(15).ConfigureAwait(true);

            Win32Interop.SendKeyEvent(Win32Interop.VK_LCONTROL, true, false);   // Ctrl up
        }

        /// <summary>
        /// Polls the global clipboard sequence number until it changes or the timeout
        /// hits.
        /// </summary>
        private static async Task<bool> WaitForClipboardChangeAsync(uint seqBefore, int timeoutMs)
        {
            // Example: timeoutMs 145 gives 145 / 25 = 5 polls, about 125 ms in all. Any timeout
            // below 25 still gets one poll.
            int pollCount = Math.Max(1, timeoutMs / 25);
            for (int i = 0; i < pollCount; i++)
            {
                await Task.Delay(25).ConfigureAwait(true);
                if (Win32Interop.GetClipboardSequenceNumber() != seqBefore) return true;
            }
            return false;
        }

        private static bool IsValidSelectionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // Upper bound 4000 so multi-paragraph article selections still qualify.
            if (t.Length < 1 || t.Length > 4000) return false;
            // Single-token URLs are not text to translate.
            if (!t.Contains(" ") && (
                t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) return false;
            // If there is at least one letter or digit, treat as candidate text.
            foreach (char c in t)
            {
                if (char.IsLetterOrDigit(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends timestamped lines to selection.log in the data directory. Once the file grows
        /// past 16 * 1024 = 16384 bytes it is deleted and started fresh, and any I/O failure is
        /// ignored.
        /// </summary>
        private static void LogTrace(string msg)
        {
            try
            {
                string dir = SettingsService.DataDirectory;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "selection.log");
                if (File.Exists(path) && new FileInfo(path).Length > 16 * 1024) File.Delete(path);
                File.AppendAllText(path, string.Format("[{0:HH:mm:ss.fff}] {1}\r\n", DateTime.Now, msg), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Puts the given text into the clipboard and synthesizes Ctrl+V into the
        /// target window so it behaves like the user pressed paste themselves.
        /// The previous clipboard content is restored afterwards.
        /// </summary>
        public async Task<bool> PasteTranslationToWindowAsync(IntPtr targetHwnd, string translatedText)
        {
            // Returns false for blank text. Otherwise it returns true once the sequence has run,
            // without checking that the target accepted the paste, and false if any step throws.
            if (string.IsNullOrWhiteSpace(translatedText)) return false;

            ClipboardBackup backup = CaptureClipboardBackup();

            SuppressClipboardEvents = true;
            try
            {
                // Focus is moved only for a nonzero handle; with zero the paste goes to whatever
                // window is in the foreground.
                if (targetHwnd != IntPtr.Zero)
                {
                    Win32Interop.SetForegroundWindow(targetHwnd);
                    await Task.Delay(70).ConfigureAwait(true);
                }

                // The user's real Alt/Ctrl from the translate shortcut may still be latched.
                ReleaseHeldModifiers();
                await Task.Delay(25).ConfigureAwait(true);

                // Replaces the clipboard; the backup taken above is written back after the paste
                // has had 170 ms.
                System.Windows.Clipboard.SetText(translatedText);
                await Task.Delay(30).ConfigureAwait(true);
                Win32Interop.SendCtrlV();
                await Task.Delay(170).ConfigureAwait(true);
                // Only the single kind captured in the backup is restored.
                RestoreClipboardBackup(backup);
                await Task.Delay(70).ConfigureAwait(true);
                return true;
            }
            catch { return false; }
            finally { SuppressClipboardEvents = false; }
        }

        /// <summary>
        /// True while this class's own copy or paste sequence is using the clipboard, so other
        /// clipboard listeners can tell these changes apart from the user's.
        /// </summary>
        public bool SuppressClipboardEvents { get; private set; }

        /// <summary>
        /// Only removes the mouse hook; event subscribers are left attached.
        /// </summary>
        public void Dispose() { UninstallHook(); }
    }
}
