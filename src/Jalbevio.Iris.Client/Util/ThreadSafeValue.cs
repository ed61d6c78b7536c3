namespace Jalbevio.Iris.Client.Util
{
    /// <summary>
    /// Holds a value that is read and written under a lock object. Several values can share one
    /// lock, so that a lock on any of them guards the whole group.
    /// </summary>
    public class ThreadSafeValue<T>
    {
        private T _value;

        /// <summary>
        /// Creates a value with a lock object of its own.
        /// </summary>
        public ThreadSafeValue()
            : this(new object())
        {
        }

        /// <summary>
        /// Creates a value guarded by the given lock object.
        /// </summary>
        /// <param name="lockObject">lock shared with other values</param>
        public ThreadSafeValue(object lockObject)
        {
            Lock = lockObject;
        }

        /// <summary>
        /// The lock object that guards Value.
        /// </summary>
        public object Lock { get; private set; }

        /// <summary>
        /// The value, read and written under Lock.
        /// </summary>
        public T Value
        {
            get
            {
                lock (Lock)
                {
                    return _value;
                }
            }
            set
            {
                lock (Lock)
                {
                    _value = value;
                }
            }
        }
    }
}
