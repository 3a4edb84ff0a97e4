/*
 * Keeps at most 100 non-null notices in arrival order under a lock, dropping the oldest when a
 * 101st arrives. PopNotices returns them as an object[] and empties the list in the same locked
 * step.
 */
using System;
using System.Collections.Generic;

namespace IxmeZo.Mseries.MetadataSrv {
    // The recent notices of a primary/backup pair, resent to the server that becomes primary.
    public class NoticeCache {
        private const int MaxNotices = 100;

        private List<object> _notices = new List<object>();

        public void AddNotice(object notice) {
            // A null notice is dropped, not stored.
            if (notice == null) return;
            lock (_notices) {
                _notices.Add(notice);
                if (_notices.Count > MaxNotices) _notices.RemoveAt(0);
            }
        }

        public object PopNotices() {
            lock (_notices) {
                object[] notices = _notices.ToArray();
                _notices.Clear();
                return notices;
            }
        }
    }
}
