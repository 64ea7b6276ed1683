/*
 * Collects independent WPF helpers for rendering setup, message pumping on the calling thread,
 * spreadsheet-like keyboard focus movement, window placement and visual tree lookup. They share no
 * state beyond the semaphore that keeps DoEvents calls from overlapping and the cached traversal
 * requests used by the key handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using calbelor.common.DateTimeExtensions;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;
using System.ComponentModel;

namespace calbelor.common.UIUtils
{
    public static class UIUtil
    {
        public enum SetupRenderOptionsMode
        {
            NORMAL,
            HQ
        }
        // とりあえず、デフォルト設定としては
        // - 座標はpixel snappingを行わないようにし
        // - テキストはハイクオリティ表示にする
        // - 画像はハイクオリティ表示にする
        public static void SetupRenderOptions(
            DependencyObject target,
            SetupRenderOptionsMode mode = SetupRenderOptionsMode.NORMAL)
        {
            // NORMAL keeps automatic text hinting and rendering and turns on device pixel snapping
            // and layout rounding, so edges land on whole pixels.
            if (mode == SetupRenderOptionsMode.NORMAL)
            {
                RenderOptions.SetEdgeMode(target, EdgeMode.Unspecified);
                RenderOptions.SetBitmapScalingMode(target, BitmapScalingMode.HighQuality);
                TextOptions.SetTextFormattingMode(target, TextFormattingMode.Ideal);
                TextOptions.SetTextHintingMode(target, TextHintingMode.Auto);
                TextOptions.SetTextRenderingMode(target, TextRenderingMode.Auto);
                target.SetValue(
                    UIElement.SnapsToDevicePixelsProperty,
                    true);
                target.SetValue(
                    FrameworkElement.UseLayoutRoundingProperty,
                    true);
                return;
            }
            // HQ fixes text hinting, uses grayscale text anti-aliasing and turns snapping and
            // layout rounding off, so elements keep fractional positions; any other mode value
            // leaves the target unchanged.
            if (mode == SetupRenderOptionsMode.HQ)
            {
                RenderOptions.SetEdgeMode(target, EdgeMode.Unspecified);
                RenderOptions.SetBitmapScalingMode(target, BitmapScalingMode.HighQuality);
                TextOptions.SetTextFormattingMode(target, TextFormattingMode.Ideal);
                TextOptions.SetTextHintingMode(target, TextHintingMode.Fixed);
                TextOptions.SetTextRenderingMode(target, TextRenderingMode.Grayscale);
                target.SetValue(
                    UIElement.SnapsToDevicePixelsProperty,
                    false);
                target.SetValue(
                    FrameworkElement.UseLayoutRoundingProperty,
                    false);
                return;
            }
        }

        // WPFのUI強制更新イベント
        private static readonly SemaphoreSlim sem_de
            = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One permit lets a single DoEvents pump at a time. A second caller, including a nested
        /// call from code run inside the pumped frame, waits up to 5000 ms, then logs a timeout and
        /// returns without pumping.
        /// </summary>
        private static readonly int 
            SEM_DE_TIMEOUT_MILLIS = 5000;
    
        public static void DoEvents()
        {
            try
            {
                if (!sem_de.Wait(SEM_DE_TIMEOUT_MILLIS))
                {
                    Trace.TraceWarning($"{DateTime.Now.ToInvariantCultureString("yyyy-MM-dd HH:mm:ss")} DoEvents fail: timeout");
                    return;
                }
                try
                {
                    // Queues a Background-priority callback that ends the frame, then PushFrame
                    // runs a nested message loop on this thread's dispatcher. Queued work of
                    // higher priority, such as input and rendering, runs before the callback stops
                    // the loop.
                    var frame = new DispatcherFrame();
                    var oper = Dispatcher.CurrentDispatcher.BeginInvoke(
                        DispatcherPriority.Background,
                        new DispatcherOperationCallback((obj) =>
                        {
                            ((DispatcherFrame)obj).Continue = false;
                            return null;
                        }), frame);
                    Dispatcher.PushFrame(frame);
                    // If the loop ended before the callback ran, the pending operation is aborted
                    // so it does not stay queued after this call.
                    if (oper.Status != DispatcherOperationStatus.Completed)
                    {
                        oper.Abort();
                    }
                }
                finally
                {
                    // Released in finally so an exception while pumping does not leave the
                    // semaphore held and block every later call.
                    sem_de.Release();
                }
            }
            catch(Exception e)
            {
                // Exceptions from waiting or pumping are logged and swallowed, so callers never
                // see them.
                Trace.TraceWarning($"{DateTime.Now.ToInvariantCultureString("yyyy-MM-dd HH:mm:ss")} DoEvents fail: {e.Message}");
            }

        }
        // ExcelLikeCursorMove
        // UIElement上でEnterキーが押された時に下に1移動する
        // UIElement上でTABキーが押された時に右に1移動する
        // VScrollは同時処理しない(不安定なので)
        private static readonly TraversalRequest trav_d = new TraversalRequest(FocusNavigationDirection.Down);
        private static readonly TraversalRequest trav_n = new TraversalRequest(FocusNavigationDirection.Next);
        private static readonly TraversalRequest trav_p = new TraversalRequest(FocusNavigationDirection.Previous);

        /// <summary>
        /// Meant as a key handler. Enter first scrolls target down one small step when its
        /// automation peer offers vertical scrolling, then moves focus to the element below. Tab
        /// moves to the next element whatever the modifiers. Marking the event handled stops the
        /// control's own Enter or Tab behavior.
        /// </summary>
        public static void ExcelLikeCursorMove(
            object sender, KeyEventArgs e, UIElement target)
        {
            var current = e.OriginalSource as UIElement;
            if (current != null)
            {
                switch (e.Key)
                {
                    case Key.Return:
                        try
                        {
                            var peer = UIElementAutomationPeer.CreatePeerForElement(target);
                            var scroll = peer.GetPattern(PatternInterface.Scroll) as IScrollProvider;
                            if (scroll != null)
                            {
                                if (scroll.VerticallyScrollable)
                                {
                                    scroll.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
                                }
                            }
                        }
                        catch ( Exception ex )
                        {
                            // A failed scroll is only logged, and the focus move below still runs.
                            Trace.TraceWarning($"{DateTime.Now.ToInvariantCultureString("yyyy-MM-dd HH:mm:ss")} ExcelLikeCursorMove: {ex.Message}");
                        }
                        current.MoveFocus(trav_d);
                        e.Handled = true;
                        break;
                    case Key.Tab:
                        current.MoveFocus(trav_n);
                        e.Handled = true;
                        break;
                }
            }

        }
        /// <summary>
        /// Tab is handled the same way, but Enter moves focus to the previous element for "Left",
        /// the next for "Right" or the one below for "Down". Any other string moves nothing yet
        /// still marks Enter handled.
        /// </summary>
        public static void ExcelLikeCursorMove(
            object sender, KeyEventArgs e,
            UIElement target,
            int? RowCnt,
            string move)
        {
            var current = e.OriginalSource as UIElement;
            if (current != null)
            {
                switch (e.Key)
                {
                    case Key.Return:
                        switch (move)
                        {
                            case "Left":
                                current.MoveFocus(trav_p);
                                break;
                            case "Right":
                                current.MoveFocus(trav_n);
                                break;
                            case "Down":
                                current.MoveFocus(trav_d);
                                break;
                        }
                        e.Handled = true;
                        break;
                    case Key.Tab:
                        current.MoveFocus(trav_n);
                        e.Handled = true;
                        break;
                }
            }

        }
   
        // UTIL: ウインドウの位置・サイズ移動

        // [使いかた]
        // Window win=x.CopyWindowPosition(from)
        // 呼び出し側でtargetを作って使ったほうがいいだろうな
        public static T CopyWindowPosition<T>(this T target,Window from)
          where T : Window
        {
            // A normal window's position and size are copied. A maximized source only maximizes
            // the target, and a minimized source leaves the target untouched. The target is
            // returned for chaining as in the usage note above.
            if ( from.WindowState == WindowState.Normal )
            {
                target.WindowState = WindowState.Normal;
                target.Left = from.Left;
                target.Top = from.Top;
                target.Width = from.Width;
                target.Height = from.Height;
            }
            else if ( from.WindowState == WindowState.Maximized )
            {
                target.WindowState = WindowState.Maximized;
            }
            return target;
        }

        // UTIL: WPFビジュアルツリー操作

        // 指定型の親オブジェクトをさがす
        // 発見できない場合はnullを返す
        public static T FindParent<T>(DependencyObject child)
              where T : DependencyObject
        {
            // Walks up one visual parent per recursion and returns the nearest ancestor of type T,
            // never child itself; reaching the root returns null.
            DependencyObject po = VisualTreeHelper.GetParent(child);
            if (po == null)
            {
                return default(T);
            }

            var par = po as T;
            if (par != null)
            {
                return par;
            }

            return FindParent<T>(po);
        }

        // deisgn mode判定
        public static bool IsInDesignMode =>
           LicenseManager.UsageMode==LicenseUsageMode.Designtime;
    }
}
