/*
 * Two UI helpers. Refresh lets a WPF element's pending rendering run while the caller keeps the UI
 * thread, and SetTextToClipboardSafe puts text on the clipboard with retries.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace NexoRachmistrzOpisyKPiR
{
    public static class FunkcjeUI
    {
        /// <summary>
        /// Dispatcher.Invoke at Render priority returns only after earlier queued work at Render or
        /// higher priority has run. This lets a window shown just before paint while the caller
        /// keeps the UI thread busy.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            Action EmptyDelegate = delegate () { ; };
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }   

        /// <summary>
        /// Each attempt tries the Windows Forms clipboard, which itself retries 5 times 100 ms
        /// apart, then the WPF clipboard. Only when both fail does it wait delayMs, and the failure
        /// of the last attempt is rethrown. With retries at zero or below, nothing is set and no
        /// error is raised.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "outcome is propagated as a failure signal at a higher level")]
        public static void SetTextToClipboardSafe(string? text, int retries = 10, int delayMs = 100)
        {
            if (text is null)
                text = string.Empty;

            // schowek bywa zajety przez inny proces — kilka powtorzen z pauza
            for (int attempt = 0; attempt < retries; attempt++)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetDataObject(text, true, 5, 100);
                    break;
                }
                catch (Exception)
                {
                    // druga proba przez schowek WPF; przy ostatniej probie blad jest propagowany
                    try
                    {
                        System.Windows.Clipboard.SetDataObject(text, true);
                        break;
                    }
                    catch (Exception)
                    {
                        if (attempt == retries - 1)
                            throw;
                        System.Threading.Thread.Sleep(delayMs);
                    }
                }
            }
        }
    }
}
