/*
 * Property store for configuration classes. A subclass property calls Get and Set, and
 * CallerMemberName makes the property's own name the key. Set stores a value only when it differs
 * from the current one and records it in a second map of changed values. HasModified reports
 * pending changes, and GetModifiedValuesAndReset hands out that map and empties it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ELVAZO.NetworkClient.Model
{
    /// <summary>
    /// Base of the configurations: each tracked property keeps its value here, and a new value
    /// marks it modified until GetModifiedValuesAndReset.
    /// </summary>
    public abstract class ConfigBase
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, object> modified = new Dictionary<string, object>();

        protected T Get<T>(T defaultValue = default(T), [CallerMemberName] string name = null)
        {
            object value;
            // An unset name returns defaultValue, while a value stored under a different type
            // makes the cast throw InvalidCastException.
            return this.values.TryGetValue(name, out value) ? (T)value : defaultValue;
        }

        protected void Set<T>(T value, [CallerMemberName] string name = null)
        {
            // A value equal to the current one, or to default(T) when unset, is neither stored nor
            // marked; setting 0 on an unset int changes nothing. Arrays compare by reference, so a
            // new array with equal contents still counts as a change.
            if (!Equals(Get<T>(default(T), name), value))
            {
                this.values[name] = value;
                this.modified[name] = value;
            }
        }

        public bool HasModified()
        {
            return this.modified.Count > 0;
        }

        public Dictionary<string, object> GetModifiedValuesAndReset()
        {
            // Returns a copy, so clearing the map does not empty the dictionary the caller
            // receives.
            var result = new Dictionary<string, object>(this.modified);
            this.modified.Clear();
            return result;
        }
    }
}
