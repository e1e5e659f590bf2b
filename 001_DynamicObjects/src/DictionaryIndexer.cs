using System;
using System.Collections.Generic;

namespace DynamicObjects
{
    /// <summary>
    /// Indexer for dictionary
    /// </summary>
    public class DictionaryIndexer<TKey, TValue>
    {
        /// <summary>
        /// On change value with key
        /// </summary>
        public event EventHandler<DictionaryIndexerChangeEventArgs> OnValueChange;

        private Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
        /// <summary>
        /// EventArgs for DictionaryIndexer
        /// </summary>
        public class DictionaryIndexerChangeEventArgs : EventArgs
        {
            /// <summary>
            /// Key
            /// </summary>
            public TKey Key { get; set; }
            /// <summary>
            /// Old value
            /// </summary>
            public TValue PrevValue { get; set; }
            /// <summary>
            /// New value
            /// </summary>
            public TValue NewValue { get; set; }
            /// <summary>
            /// if event handler set Cancel to true, chanhe will be canceled
            /// </summary>
            public bool Cancel { get; set; }
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="key"></param>
            /// <param name="prevValue"></param>
            /// <param name="newValue"></param>
            public DictionaryIndexerChangeEventArgs(TKey key, TValue prevValue, TValue newValue)
            {
                Cancel = false;
                Key = key;
                PrevValue = prevValue;
                NewValue = newValue;
            }
        }

        /// <summary>
        /// Set or Get value for key
        /// on set value OnValueChange event
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Value</returns>
        public TValue this[TKey key]
        {
            // A missing key returns default(TValue) instead of throwing.
            get
            {
                if (dict.ContainsKey(key))
                    return dict[key];
                return default(TValue);
            }
            // Handlers see the old value (default for a new key) and can veto with Cancel; a
            // cancelled set leaves the dictionary unchanged.
            set
            {
                if (dict.ContainsKey(key))
                {
                    if (OnValueChange != null)
                    {
                        DictionaryIndexerChangeEventArgs e = new DictionaryIndexerChangeEventArgs(key, dict[key], value);
                        OnValueChange(this, e);
                        if (e.Cancel)
                            return;
                    }
                    dict[key] = value;
                }
                else
                {
                    if (OnValueChange != null)
                    {
                        DictionaryIndexerChangeEventArgs e = new DictionaryIndexerChangeEventArgs(key, default(TValue), value);
                        OnValueChange(this, e);
                        if (e.Cancel)
                            return;
                    }
                    dict.Add(key, value);
                }
            }
        }
        /// <summary>
        /// Clear the Dictionary
        /// </summary>
        public void Clear()
        {
            // Clearing raises no OnValueChange.
            dict.Clear();
        }
    }
}
