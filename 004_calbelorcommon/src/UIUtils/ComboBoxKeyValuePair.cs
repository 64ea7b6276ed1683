/*
 * Holds a key and a display value for a combo box item, raising PropertyChanged only when a setter
 * really changes a value. Two items are equal when both key and value match under the default
 * comparers, and ToString shows the value so a list displays it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace calbelor.common.UIUtils
{
    public class ComboBoxKeyValuePair<TKey, TValue> : INotifyPropertyChanged
        , IEquatable<ComboBoxKeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// The default comparers accept nulls and use IEquatable where the type offers it, so
        /// setters and Equals work for both reference and value type arguments.
        /// </summary>
        static EqualityComparer<TKey> keycomp = EqualityComparer<TKey>.Default;
        static EqualityComparer<TValue> valcomp = EqualityComparer<TValue>.Default;

        private TKey __Key;
        private TValue __Value;

        /// <summary>
        /// Cached event args are reused for every notification instead of being allocated per
        /// change.
        /// </summary>
        private static readonly PropertyChangedEventArgs
            KeyPropertyChangedEventArgs = new PropertyChangedEventArgs("Key");
        private static readonly PropertyChangedEventArgs
            ValuePropertyChangedEventArgs = new PropertyChangedEventArgs("Value");
        public event PropertyChangedEventHandler PropertyChanged;

        // property
        public TKey Key
        {
            get { return __Key; }
            set
            {
                if (!keycomp.Equals(__Key, value))
                {
                    __Key = value;
                    PropertyChanged?.Invoke(this, KeyPropertyChangedEventArgs);
                }
            }
        }

        public TValue Value
        {
            get { return __Value; }
            set
            {
                if (!valcomp.Equals(__Value, value))
                {
                    __Value = value;
                    PropertyChanged?.Invoke(this, ValuePropertyChangedEventArgs);
                }
            }
        }

        public ComboBoxKeyValuePair() { }

        public ComboBoxKeyValuePair(
            TKey key,
            TValue val)
        {
            // This goes through the setters, so the change checks apply, but no handler can be
            // attached yet at this point.
            Key = key;
            Value = val;
        }


        /// <summary>
        /// A null Value gives a null string.
        /// </summary>
        public override string ToString()
            => Value?.ToString();

        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                var obja = obj as ComboBoxKeyValuePair<TKey, TValue>;
                if (obja != null)
                {
                    return this.Equals(obja);
                }
            }
            return false;
        }
        // IEquatable<ComboBoxKeyValuePair<TKey,TValue>
        public bool Equals(ComboBoxKeyValuePair<TKey, TValue> other)
        {
            if (other == null) return false;
            return (keycomp.Equals(this.Key, other.Key))
                && (valcomp.Equals(this.Value, other.Value));

        }

        /// <summary>
        /// Hashes only the key, which stays consistent with Equals because equal items have equal
        /// keys; items with the same key but different values share a hash and are told apart by
        /// Equals. Key should not change while the item sits in a hashed collection.
        /// </summary>
        public override int GetHashCode()
            => Key?.GetHashCode() ?? 0;
    }
}
