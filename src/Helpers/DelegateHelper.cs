/*
 * Invokes each subscriber of a delegate or EventHandler in turn. A subscriber whose call fails
 * with a COMException, an InvalidCastException or a TargetInvocationException is dropped, and the
 * remaining subscribers still run. The value-returning overloads hand back the pruned delegate,
 * and the caller must store it in place of the old one. The ref overloads write it back into the
 * caller's variable instead. Any other exception type escapes and ends the loop, so later
 * subscribers are not called.
 */
using System;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Helpers
{
    static class DelegateHelper
    {
        public static Delegate Call(Delegate This, params object[] args)
        {
            if (This != null)
            {
                // GetInvocationList returns a snapshot array, so removing entries from This inside
                // the loop does not disturb the iteration.
                var items = This.GetInvocationList();
                foreach (var item in items)
                {
                    try
                    {
                        // Exceptions raised inside the target method come back wrapped in
                        // TargetInvocationException, which is why that case is caught below.
                        item.DynamicInvoke(args);
                    }
                    catch (COMException)
                    {
                        // Delegate.Remove returns null once the last subscriber is removed, so the
                        // returned value can be null even when This was not.
                        This = Delegate.Remove(This, item);
                    }
                    catch (InvalidCastException)
                    {
                        This = Delegate.Remove(This, item);
                    }
                    catch (System.Reflection.TargetInvocationException e)
                    {
                        // Only this overload logs the failure message before dropping the
                        // subscriber; the other overloads drop it silently.
                        Console.WriteLine(e.Message);
                        This = Delegate.Remove(This, item);
                    }
                }
            }
            return This;
        }
        /// <summary>
        /// Because This is passed by ref, every removal is already visible in the caller's
        /// variable, even if an uncaught exception leaves the loop part way through.
        /// </summary>
        public static void Call(ref Delegate This, params object[] args)
        {
            if (This != null)
            {
                var items = This.GetInvocationList();
                foreach (var item in items)
                {
                    try
                    {
                        item.DynamicInvoke(args);
                    }
                    catch (COMException)
                    {
                        This = Delegate.Remove(This, item);
                    }
                    catch (InvalidCastException)
                    {
                        This = Delegate.Remove(This, item);
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                        This = Delegate.Remove(This, item);
                    }
                }
            }
        }
        /// <summary>
        /// Each entry is cast back to EventHandler and called directly with sender and e. The -= on
        /// the local copy removes the failing entry and can leave the returned handler null.
        /// </summary>
        public static EventHandler Call(EventHandler This, object sender, EventArgs e)
        {
            if (This != null)
            {
                var items = This.GetInvocationList();
                foreach (var item in items)
                {
                    try
                    {
                        ((EventHandler)item).Invoke(sender, e);
                    }
                    catch (COMException)
                    {
                        This -= (EventHandler)item;
                    }
                    catch (InvalidCastException)
                    {
                        This -= (EventHandler)item;
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                        This -= (EventHandler)item;
                    }
                }
            }
            return This;
        }
        /// <summary>
        /// Same pruning as the overload above, but each removal is written straight back through
        /// the ref parameter.
        /// </summary>
        public static void Call(ref EventHandler This, object sender, EventArgs e)
        {
            if (This != null)
            {
                var items = This.GetInvocationList();
                foreach (var item in items)
                {
                    try
                    {
                        ((EventHandler)item).Invoke(sender, e);
                    }
                    catch (COMException)
                    {
                        This = (EventHandler)Delegate.Remove(This, item);
                    }
                    catch (InvalidCastException)
                    {
                        This = (EventHandler)Delegate.Remove(This, item);
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                        This = (EventHandler)Delegate.Remove(This, item);
                    }
                }
            }
        }

        #region ------
        private static Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private static Guid IID_IConnectionPoint = new Guid("50BBBF5E-DC59-4814-9C4E-A90C1AA8DDB9");
        #endregion
    }
}
