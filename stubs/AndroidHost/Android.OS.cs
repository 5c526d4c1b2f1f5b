// Stand-in for Android's Android.OS types (Bundle, PowerManager and its wake locks) as part 003 calls them.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.OS
{
    /// <summary>
    /// Holds only strings; Android's Bundle also stores numbers, booleans, arrays, parcelables and
    /// other bundles.
    /// </summary>
    public class Bundle
    {
        private readonly Dictionary<string, string> _values;

        public Bundle()
        {
            _values = new Dictionary<string, string>();
        }

        internal Bundle(IDictionary<string, string> values)
        {
            _values = new Dictionary<string, string>(values);
        }

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value : null;
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1
    }

    public class PowerManager
    {
        private readonly List<WakeLock> _wakeLocks = new List<WakeLock>();

        /// <summary>
        /// Every wake lock made so far (stand-in only).
        /// </summary>
        public IReadOnlyList<WakeLock> WakeLocks
        {
            get
            {
                lock (_wakeLocks)
                    return _wakeLocks.ToArray();
            }
        }

        public static PowerManager FromContext(Context context) => context.GetSystemService(Context.PowerService) as PowerManager;

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            var wakeLock = new WakeLock(levelAndFlags, tag);
            lock (_wakeLocks)
                _wakeLocks.Add(wakeLock);
            return wakeLock;
        }

        /// <summary>
        /// Reference counted as Android's: held while acquires outnumber releases; releasing one not held throws.
        /// </summary>
        public class WakeLock
        {
            private int _held;

            internal WakeLock(WakeLockFlags flags, string tag)
            {
                Flags = flags;
                Tag = tag;
            }

            public WakeLockFlags Flags { get; }

            public string Tag { get; }

            public int AcquireCount { get; private set; }

            public int ReleaseCount { get; private set; }

            public bool IsHeld
            {
                get
                {
                    lock (this)
                        return _held > 0;
                }
            }

            public void Acquire()
            {
                lock (this)
                {
                    AcquireCount++;
                    _held++;
                }
            }

            public void Release()
            {
                lock (this)
                {
                    // Android's WakeLock reports this as a RuntimeException saying the lock is
                    // under-locked; here it is an InvalidOperationException.
                    if (_held == 0)
                        throw new InvalidOperationException("Released more often than acquired: " + Tag);
                    ReleaseCount++;
                    _held--;
                }
            }
        }
    }
}
