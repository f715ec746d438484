/*
 * Holds one header key/value pair. Each setter runs an optional callback before the field changes,
 * but only when the new value differs, and then raises OnPropertyChanged on every assignment. Make
 * builds an instance with the callback, IsChanged compares key and value with another instance,
 * and Clone copies only the pair.
 */
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using System;

namespace SQLServer2MongoDb.Models {
    public class CustomApiHeaderModel : BindableBase
    {
        private string _value;
        private string _key;

        public string Value { 
            get { return _value; }
            set
            {
                // The callback runs before the field is assigned, so it still sees the old value.
                // Assigning the same value skips the callback but still notifies.
                if (value != _value && ChangedEvent != null)
                {
                    ChangedEvent();
                }

                _value = value;
                OnPropertyChanged("Value");
            }
        }

        public string Key
        {
            get { return _key; }
            set
            {
                if (value != _key && ChangedEvent != null)
                {
                    ChangedEvent();
                }

                _key = value;
                OnPropertyChanged("Key");
            }
        }

        /// <summary>
        /// Kept out of JSON, so serialized headers carry only Key and Value.
        /// </summary>
        [JsonIgnore]
        public Action ChangedEvent { get; set; }

        public static CustomApiHeaderModel Make(string value, string key, Action changedEvent)
        {
            // ChangedEvent is assigned after Value and Key in the initializer, so the callback is
            // still null while they are set and does not fire during construction.
            return new CustomApiHeaderModel() { Value = value, Key = key, ChangedEvent = changedEvent};
        }

        public bool IsChanged(CustomApiHeaderModel src)
        {
            return this.Value != src.Value || this.Key != src.Key;
        }

        public CustomApiHeaderModel Clone()
        {
            // The copy has no ChangedEvent, so editing it never calls the original's callback.
            return new CustomApiHeaderModel() { Key = Key, Value = Value };
        }
    }
}
