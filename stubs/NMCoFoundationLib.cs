// Stands in for the string dictionary of the media services' COM foundation library
// (NMCoFoundationLib), which is Windows-only and not served: a plain in-memory dictionary of
// strings with the members the volume descriptor calls.
namespace NMCoFoundationLib
{
    using System.Collections.Generic;

    /// <summary>
    /// A read-only view of a dictionary of strings.
    /// </summary>
    public interface INMCFConstStringStringDictionary
    {
        /// <summary>
        /// Gets the value stored under the key, or null when the key is absent.
        /// </summary>
        string GetValue(string key);

        /// <summary>
        /// Gets an enumerator over the entries; call MoveNext before reading the first one.
        /// </summary>
        INMCFStringStringDictionaryEnumerator GetEnumerator();
    }

    /// <summary>
    /// Walks the entries of a dictionary of strings.
    /// </summary>
    public interface INMCFStringStringDictionaryEnumerator
    {
        bool MoveNext();

        string GetKey();

        string GetValue();
    }

    /// <summary>
    /// A dictionary of strings that can be written.
    /// </summary>
    public class NMCFStringStringDictionaryClass : INMCFConstStringStringDictionary
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// Stores the value under the key, replacing any earlier value.
        /// </summary>
        public void SetValue(string key, string value)
        {
            this.values[key] = value;
        }

        public string GetValue(string key)
        {
            string value;
            return this.values.TryGetValue(key, out value) ? value : null;
        }

        public INMCFStringStringDictionaryEnumerator GetEnumerator()
        {
            return new Enumerator(this.values.GetEnumerator());
        }

        private sealed class Enumerator : INMCFStringStringDictionaryEnumerator
        {
            private Dictionary<string, string>.Enumerator inner;

            public Enumerator(Dictionary<string, string>.Enumerator inner)
            {
                this.inner = inner;
            }

            public bool MoveNext()
            {
                return this.inner.MoveNext();
            }

            public string GetKey()
            {
                return this.inner.Current.Key;
            }

            public string GetValue()
            {
                return this.inner.Current.Value;
            }
        }
    }
}
