/*
 * Appends timestamped lines to text files, one directory per server and one file per context, when
 * logging is enabled in the preferences. WriteLine builds the target path, replaces characters
 * that are invalid in file names, queues a write action and releases a semaphore. A single
 * background loop, started on the first enabled call, waits on that semaphore and runs the queued
 * actions one at a time on the thread pool, so writes happen in the order they were queued. Errors
 * from creating directories and appending to files are swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace monochrome {
    class Logging {
        /// <summary>
        /// Each semaphore release lets one action be taken from the front of the queue and awaited
        /// before the next wait, and any exception it throws is discarded so the loop keeps
        /// running.
        /// </summary>
        static async void loggingLoop() {
            while (true) {
                await loggingTrigger.WaitAsync();
                Action action = loggingActions.First.Value;
                loggingActions.RemoveFirst();
                try {
                    await System.Threading.Tasks.Task.Run(action);
                } catch {
                    // ignore
                }
            }
        }

        private static SemaphoreSlim loggingTrigger = new SemaphoreSlim(0);
        private static LinkedList<Action> loggingActions = new LinkedList<Action>();
        private static bool loggingLoopRunning = false;

        /// <summary>
        /// Resolves a path that starts with '.' against reference, splitting only on backslashes:
        /// '.' parts are skipped, '..' moves up one directory and stays put at a root, and other
        /// parts are appended. Example: '..\logs' against 'C:\app\bin' gives 'C:\app\logs'. A path
        /// not starting with '.', a null reference, or any exception from the path calls leaves arg
        /// unchanged.
        /// </summary>
        private static string ExpandRelative(string arg, string reference) {
            if (arg.Length > 0 && arg[0] == '.' && reference != null) {
                try {
                    string[] parts = arg.Split('\\');
                    string refp = reference;
                    foreach (string part in parts) {
                        if (part == ".") {
                            continue;
                        }
                        if (part == "..") {
                            string temp = Path.GetDirectoryName(refp);
                            if (temp != null) {
                                refp = temp;
                            }
                        } else {
                            refp = System.IO.Path.Combine(refp, part);
                        }
                    }
                    arg = refp;
                } catch {
                    // oh well
                }
            }
            return arg;
        }

        /// <param name="returnLogTarget">Optional callback that receives the path to write to</param>
        public static void WriteLine(string server, string context, string line, Action<object> returnLogTarget) {
            PreferencesData prefs = PreferencesManager.Current;
            if (prefs.useLogging) {
                if (!loggingLoopRunning) {
                    loggingLoopRunning = true;
                    loggingLoop();
                }

                DateTime time = DateTime.Now;
                string appPath = PreferencesManager.AppPath;

                string logPathParent = prefs.loggingPath;
                if (appPath != null) {
                    logPathParent = ExpandRelative(logPathParent, appPath);
                }

                // Lines without a context go to a file named [server]; with daily splitting the
                // name gets a comma, a space and the yyyy-MM-dd date before '.txt', so each
                // context gets a new file per day.
                string logFileName = (context == null) ? "[server]" : context;

                if (prefs.splitLogsByDays) {
                    logFileName += ", " + time.ToString("yyyy-MM-dd");
                }
                logFileName += ".txt";

                // Each character that is invalid in a file name becomes an underscore; the
                // replacement keeps the length unchanged, so the scan resumes just after the
                // replaced position.
                char[] invalidChars = Path.GetInvalidFileNameChars();
                for (int i = 0; ; ) {
                    int invalidCharPos = logFileName.IndexOfAny(invalidChars, i);
                    if (invalidCharPos < 0) {
                        break;
                    }
                    logFileName = logFileName.Substring(0, invalidCharPos) + "_" + logFileName.Substring(invalidCharPos + 1);
                    i = invalidCharPos + 1;
                }

                // Each server name becomes a subdirectory under the log root.
                string logDirPath = System.IO.Path.Combine(logPathParent, server);
                string logFileFullPath = System.IO.Path.Combine(logDirPath, logFileName);
                // The callback receives the path before the write is queued, so the file may not
                // exist yet when it runs.
                if (returnLogTarget != null) {
                    returnLogTarget(logFileFullPath);
                }

                // The same time value gives both the date in the file name and the line prefix, so
                // a line never lands in a file for a different day than its timestamp.
                string toAppend = time.ToString(prefs.loggingTimestampFormat) + " " + line + "\r\n";

                // The closure captures the finished path and text, so later preference changes do
                // not affect a write that is already queued; a failed write drops the line without
                // notice.
                loggingActions.AddLast(delegate () {
                    try {
                        Directory.CreateDirectory(logDirPath);
                    } catch {
                    }
                    try {
                        File.AppendAllText(logFileFullPath, toAppend, Encoding.UTF8);
                    } catch {
                    }
                });
                // One release per queued action keeps the semaphore count equal to the number of
                // actions waiting.
                loggingTrigger.Release();
            }
        }
    }
}
