/*
 * Turns the asynchronous license and store calls of LicenseChecker into blocking calls that return
 * plain ints, lists, strings and result codes. Each asynchronous call is driven to completion by
 * WaitWithMsgPump, which keeps dispatching queued window messages while it waits, so a UI thread
 * calling in keeps painting and handling other messages. Keyboard and mouse messages are taken off
 * the queue during the wait but are not dispatched. CheckLicenseStatus also turns exceptions into
 * an ECommStoreResult code, while the other methods forward to LicenseChecker and share its static
 * state.
 */
using System;
using System.Collections.Generic;
using Windows.Services.Store;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace ECommStoreHelperCS
{
    public class ECommStoreHelperCS
    {
        /// <summary>
        /// Returns the StorePurchaseStatus as a 32-bit int. The index selects an entry of the
        /// product list loaded by GetStoreProductsInfo, and hwnd is passed through to the purchase
        /// request.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        public static int Purchase(Int32 index, IntPtr hwnd)
        {
            var operation = LicenseChecker.Purchase(index, hwnd);
            WaitWithMsgPump(operation);
            return (int)operation.Result;
        }

        /// <summary>
        /// If the fetch fails, the list comes back empty and the reason has to be read through
        /// GetRequestErrorCode.
        /// </summary>
        public static List<string> GetStoreProductsInfo()
        {
            var operation = LicenseChecker.GetStoreProductsInfo();
            WaitWithMsgPump(operation);
            return operation.Result;
        }

        /// <summary>
        /// Returns the code stored by a failed product-info request, or zero if no request has
        /// failed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        public static int GetRequestErrorCode()
        {
            return LicenseChecker.GetRequestErrorCode();
        }

        /// <summary>
        /// Returns the license cached by the most recent check without contacting the store.
        /// </summary>
        public static ECommLicense GetLicenseInfo()
        {
            return LicenseChecker.GetLicenseInfo();
        }

        public static TrackInfo GetTrackInfo()
        {
            return LicenseChecker.GetTrackInfo();
        }

        /// <summary>
        /// The returned code reports how the check went, and licenseinfo carries the license that
        /// was found.
        /// </summary>
        public static ECommStoreResult CheckLicenseStatus(out ECommLicense licenseinfo)
        {
            ECommStoreResult eStoreResult = ECommStoreResult.kECommStoreSuccess;
            // Preset so that the out parameter holds an unknown license whenever the check throws.
            licenseinfo = new ECommLicense() { licType = ECommLicenseType.kECLT_Unknown, status = ECommLicenseStatus.kECLS_Unknown };

            try
            {
                var operation = LicenseChecker.CheckLicenseStatus();
                WaitWithMsgPump(operation);
                licenseinfo = operation.Result;
            }
            catch (Exception exception)
            {
                // An exception from the task comes out of task.Wait wrapped in an
                // AggregateException, so the WebException that LicenseChecker rethrows is found as
                // the inner exception.
                if (exception.InnerException is System.Net.WebException)
                {
                    // there is no network/connection can be used
                    if (String.Compare(exception.InnerException.Message, "Internal Error", true) == 0)
                    {
                        // when there is no network, exception.InnerException.Message contents
                        eStoreResult = ECommStoreResult.kECommStoreErrorUnknown;
                    }
                    else
                    {
                        // Any other web failure is reported as a network error.
                        eStoreResult = ECommStoreResult.kECommStoreErrorNetwork;
                    }
                }
                else
                {
                    eStoreResult = ECommStoreResult.kECommStoreErrorUnknown;
                }
            }
            return eStoreResult;
        }

        public static String GetBtnTitle(Int32 index)
        {
            return LicenseChecker.GetBtnTitle(index);
        }

        public static void SetConfigUrl(String configUrl)
        {
            LicenseChecker.SetConfigUrl(configUrl);
        }

        public static void RecordFirstTimeOpenApplication()
        {
            LicenseChecker.RecordFirstTimeOpenApplication();
        }

        public static void InvokeProductReview()
        {
            WaitWithMsgPump(LicenseChecker.InvokeProductReviewAsync());
        }

        // Blocks the current thread/message loop until the given task is complete, msgs in msg loop will still be dispatched to controls.
        public static void WaitWithMsgPump(Task task)
        {
            // A task that has already finished skips the pumping loop and goes straight to
            // task.Wait below.
            if (!task.IsCompleted)
            {
                // The continuation sets evt when the task ends. The token lets it be cancelled
                // when WM_QUIT ends the wait early.
                using (ManualResetEvent evt = new ManualResetEvent(false))
                using (CancellationTokenSource cts = new CancellationTokenSource())
                using (Task continuation = task.ContinueWith(
                    _ => evt.Set(), cts.Token,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Current))
                {
                    // MsgWaitForMultipleObjectsEx takes raw handles, so the event's handle is read
                    // out while the event is alive inside the using block.
                    IntPtr[] objs = new[] { evt.SafeWaitHandle.DangerousGetHandle() };
                    bool quit = false;

                    // Each pass first drains every queued message, then sleeps until evt is
                    // signaled or new input arrives. A return of 0 means the handle at index 0,
                    // evt, was signaled.
                    do
                    {
                        NativeMethods.MSG msg;
                        while (NativeMethods.PeekMessage(out msg, IntPtr.Zero, 0, 0, NativeMethods.PM_REMOVE))
                        {
                            // WM_QUIT is posted again so that the caller's own message loop still
                            // sees it and exits. The wait then stops even though the task may
                            // still be running.
                            if (msg.message == NativeMethods.WM_QUIT)
                            {
                                NativeMethods.PostQuitMessage((int)msg.wParam);
                                cts.Cancel();
                                quit = true;
                                break;
                            }

                            // Keyboard and mouse messages have already been removed by PM_REMOVE,
                            // so skipping them here drops user input for as long as the wait
                            // lasts.
                            if (FilterMessage(ref msg))
                            {
                                NativeMethods.TranslateMessage(ref msg);
                                NativeMethods.DispatchMessage(ref msg);
                            }
                        }
                    }
                    // Any result other than the task's handle being signaled means there is more to pump.
                    while (!quit && NativeMethods.MsgWaitForMultipleObjectsEx(objs.Length, objs, -1, NativeMethods.QS_ALLINPUT, 0) != 0);

                    // Disposing a Task that has not completed throws, so the continuation is
                    // waited on before the using blocks end.
                    continuation.Wait();
                }
            }

            // Rethrows the task's exception, if any.
            task.Wait();
        }

        /// <summary>
        /// Returns false for messages in the keyboard or mouse ranges, so they are dropped, and
        /// true for everything else, which is dispatched.
        /// </summary>
        static Boolean FilterMessage(ref NativeMethods.MSG msg)
        {
            int nMsg = msg.message;

            if (nMsg >= NativeMethods.WM_KEYFIRST && nMsg <= NativeMethods.WM_KEYLAST
                || nMsg >= NativeMethods.WM_MOUSEFIRST && nMsg <= NativeMethods.WM_MOUSELAST)
            {
                return false;
            }

            return true;
        }

        private static class NativeMethods
        {
            public const int PM_REMOVE = 1;

            public const int QS_ALLINPUT = 0x1CFF;

            public const int WM_QUIT = 0x0012;

            public const int WM_KEYFIRST = 0x0100;
            public const int WM_KEYLAST = 0x0109;
            public const int WM_MOUSEFIRST = 0x0200;
            public const int WM_MOUSELAST = 0x020E;

            /// <summary>
            /// Sequential layout keeps the field order that the Win32 MSG structure uses, with its
            /// point split into pt_x and pt_y.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct MSG
            {
                public IntPtr hwnd;
                public int message;
                public IntPtr wParam;
                public IntPtr lParam;
                public int time;
                public int pt_x;
                public int pt_y;
            }

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern bool PeekMessage(out MSG msg, IntPtr hwnd, int msgMin, int msgMax, int remove);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool TranslateMessage([In, Out] ref MSG msg);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr DispatchMessage([In] ref MSG msg);

            /// <summary>
            /// Passing -1 as milliseconds makes the wait unbounded, so it returns only when the
            /// handle is signaled or input arrives.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern int MsgWaitForMultipleObjectsEx(int count, [In] IntPtr[] handles,
                int milliseconds, int waitMask, int flags);

            [DllImport("user32.dll")]
            public static extern void PostQuitMessage(int exitCode);
        }
    }
}
