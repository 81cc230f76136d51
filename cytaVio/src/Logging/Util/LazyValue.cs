using System;

namespace cytaVio.Logging.Util {
    /// <summary>
    /// A value computed on first use and kept; an exception from the factory is kept too and thrown
    /// again on every read.
    /// </summary>
    public class LazyValue<T> {
        private readonly object mutex = new object();
        private Func<T> factory;
        private T value;
        private Exception error;

        public LazyValue(Func<T> factory) {
            this.factory = factory;
        }

        public T Value {
            get {
                lock (this.mutex) {
                    if (this.factory != null) {
                        try {
                            this.value = this.factory();
                        } catch (Exception e) {
                            this.error = e;
                        }
                        this.factory = null;
                    }

                    if (this.error != null) {
                        throw this.error;
                    }

                    return this.value;
                }
            }
        }
    }
}
