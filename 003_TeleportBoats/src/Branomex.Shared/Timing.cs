using System.Collections.Generic;

namespace Branomex.Shared.Timing
{
    /// <summary>
    /// Remembers one value for one key for a lifetime in seconds. Keys are compared with the
    /// default equality comparer, so one entry is kept at a time.
    /// </summary>
    public sealed class TimedContextCache<TKey, TValue>
    {
        private readonly double _lifetimeSeconds;
        private bool _hasEntry;
        private TKey _key;
        private float _storedAt;
        private TValue _value;

        public TimedContextCache(double lifetimeSeconds) { _lifetimeSeconds = lifetimeSeconds; }

        public bool TryGet(TKey key, float now, out TValue value)
        {
            if (_hasEntry && EqualityComparer<TKey>.Default.Equals(_key, key) && now >= _storedAt && now - _storedAt < _lifetimeSeconds)
            {
                value = _value;
                return true;
            }

            value = default;
            return false;
        }

        public void Store(TKey key, float now, TValue value)
        {
            _hasEntry = true;
            _key = key;
            _storedAt = now;
            _value = value;
        }

        public void Clear()
        {
            _hasEntry = false;
            _key = default;
            _value = default;
        }
    }
}
