/*
 * Moves keyboard focus to an element asynchronously. A thread-pool worker waits about 50
 * milliseconds, then synchronously invokes Focus and Keyboard.Focus on the element's own
 * dispatcher thread.
 */
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Input;

namespace Melnorel.RenlaZa {
    public static class FocusHelper {
        public static void Focus(UIElement element) {
            ThreadPool.QueueUserWorkItem(new WaitCallback(foo => {
                // The try covers the cast, the wait and the dispatched call, and any exception is
                // swallowed, so a failed focus attempt is silent.
                try {
                    UIElement elem = (UIElement)foo;
                    Thread.Sleep(50);
                    elem.Dispatcher.Invoke(DispatcherPriority.Normal, new MethodInvoker(() => {
                        elem.Focus();
                        Keyboard.Focus(elem);
                    }));
                } catch {
                }
            }), element);
        }
        private delegate void MethodInvoker();
    }
}
