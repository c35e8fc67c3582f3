/*
 * Rate-limits outgoing lines with a queue of send timestamps. RequestSend first drops timestamps
 * older than two seconds, then sets a throttled latch once three or more remain and clears it only
 * when the queue is empty. While latched, a send is allowed only 1.5 seconds after the last
 * recorded one. Approved requests and OnLineSent both add a timestamp; Reset empties the queue but
 * leaves the latch to be cleared by the next RequestSend.
 */
using System;
using System.Collections.Generic;

namespace monochrome {
    public class FloodControl {
        private bool triggered;
        private LinkedList<DateTime> backlog;

        public FloodControl() {
            backlog = new LinkedList<DateTime>();
        }

        public void OnLineSent() {
            backlog.AddLast(DateTime.UtcNow);
        }

        public bool RequestSend() {
            DateTime now = DateTime.UtcNow;
            TimeSpan windowSize = TimeSpan.FromSeconds(2.0);
            int maxWindowSize = 3;

            while (backlog.Count > 0) {
                if ((now - backlog.First.Value) <= windowSize) {
                    break;
                }
                backlog.RemoveFirst();
            }
            // Example: three sends within two seconds set the latch, so a fourth request 0.5 s
            // after the third is refused, while one 1.5 s after it is allowed.
            if (backlog.Count >= maxWindowSize) {
                triggered = true;
            } else if (backlog.Count <= 0) {
                triggered = false;
            }
            if (canSend(now)) {
                backlog.AddLast(now);
                return true;
            }
            return false;
        }

        private bool canSend(DateTime time) {
            if (!triggered) {
                return true;
            }
            if (backlog.Count <= 0) {
                return true;
            }
            return (time - backlog.Last.Value) >= TimeSpan.FromSeconds(1.5);
        }

        public void Reset() {
            backlog.Clear();
        }
    }
}
