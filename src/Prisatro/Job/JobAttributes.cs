/*
 * Holds one job step's attributes as a case-insensitive map from name to value, and reads them
 * back as typed values. The indexer returns null for an absent key instead of throwing, so each
 * reader checks ContainsKey first. That separates an absent key, which yields the default, from a
 * stored value. Values may be strings, XPath results or other objects. GetObject also unwraps the
 * object beneath an XPathNavigator, and the enum readers parse the value's text ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace Prisatro.Job
{
    public class JobAttributes : Dictionary<string, object>
    {
        /// <summary>
        /// Keys compare ordinally ignoring case, so "Seconds" and "seconds" name the same
        /// attribute.
        /// </summary>
        public JobAttributes() : base(StringComparer.OrdinalIgnoreCase) { }
        /// <summary>
        /// Hides the base indexer: reading an absent key gives null instead of
        /// KeyNotFoundException, and writing adds or replaces the entry.
        /// </summary>
        public new object this[string key] { get { if (this.ContainsKey(key)) { return base[key]; } else { return null; } } set { base[key] = value; } }

        /// <summary>
        /// Only the texts true and false are recognised, in any case: "TRUE" gives true, while "1"
        /// or "yes" falls back to defaultValue like an absent key.
        /// </summary>
        public bool GetBoolean(string key, bool defaultValue)
        {
            if (this.ContainsKey(key))
            {
                string text = this[key].ToString().ToLower();
                if (text == "true")
                { return true; }
                else if (text == "false")
                { return false; }
            }
            return defaultValue;
        }

        /// <summary>
        /// A present value becomes text through its own ToString, so a single XPathNavigator gives
        /// its node's string value.
        /// </summary>
        public string GetString(string key, string defaultValue)
        {
            if (this.ContainsKey(key))
            {
                return this[key].ToString();
            }
            return defaultValue;
        }

        /// <summary>
        /// int.Parse throws FormatException or OverflowException on text that is not an int, for
        /// example "12.5"; only an absent key yields defaultValue.
        /// </summary>
        public int GetInt(string key, int defaultValue)
        {
            if (this.ContainsKey(key))
            {
                return int.Parse(this[key].ToString());
            }
            return defaultValue;
        }

        public bool GetBoolean(string key)
        {
            return this.GetBoolean(key, false);
        }

        public string GetString(string key)
        {
            return this.GetString(key, null);
        }

        public T GetObject<T>(string key)
        {
            return this.GetObject<T>(key, default(T));
        }

        /// <summary>
        /// A value of type T is returned as is, and an XPathNavigator whose UnderlyingObject is a T
        /// yields that object, so an XPath result can be read as the data element beneath it. Any
        /// other present value, null included, throws JobException; only an absent key yields
        /// defaultValue.
        /// </summary>
        public T GetObject<T>(string key, T defaultValue)
        {
            if (this.ContainsKey(key))
            {
                object value = this[key];
                if (value is T)
                { return (T)value; }
                else if ((value is XPathNavigator) && (((XPathNavigator)value).UnderlyingObject is T))
                { return (T)((XPathNavigator)value).UnderlyingObject; }
                else
                { throw new JobException(string.Format("Attribute {0} is not {1}", key, typeof(T).Name)); }
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads through the null-returning indexer, so an absent key makes ToString throw
        /// NullReferenceException. That exception returns keyNotFoundValue when it is not null and
        /// is rethrown otherwise. Enum.Parse ignores case, so "debug" matches a member named Debug.
        /// </summary>
        public object GetEnum(string key, Type type, object keyNotFoundValue)
        {
            try
            {
                string text = this[key].ToString();
                return Enum.Parse(type, text, true);
            }
            catch (NullReferenceException)
            {
                if (keyNotFoundValue != null) { return keyNotFoundValue; }
                else { throw; }
            }
            catch (KeyNotFoundException)
            {
                if (keyNotFoundValue != null) { return keyNotFoundValue; }
                else { throw; }
            }
        }

        /// <summary>
        /// The default is boxed to object, so a value-type enum default is never null and an absent
        /// key returns it.
        /// </summary>
        public T GetEnum<T>(string key, T keyNotFoundValue)
        {
            return (T)this.GetEnum(key, typeof(T), keyNotFoundValue);
        }
    }
}
