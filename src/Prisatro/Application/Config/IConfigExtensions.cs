/*
 * Adds typed reads on top of the string-only IConfig. Each helper calls Get, converts the text to
 * a bool, int, enum or full path, and treats a KeyNotFoundException as a missing key; ContainsKey,
 * IsTrue, GetPath and SetDefault also treat a null value that way. Most readers take an optional
 * fallback: when it is null the KeyNotFoundException is rethrown, otherwise the fallback is
 * returned. Parse errors such as FormatException are never caught, so a value that is present but
 * malformed always reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Prisatro.Application.Config
{
    public static class IConfigExtensions
    {
        /// <summary>
        /// A null value counts as absent, just like a thrown KeyNotFoundException. Any other
        /// exception from Get propagates, such as XmlConfig's ArgumentException for a key with too
        /// few parts.
        /// </summary>
        public static bool ContainsKey(this IConfig config, string key)
        {
            try
            {
                if (config.Get(key) == null)
                {
                    return false;
                }
                return true;
            }
            catch (KeyNotFoundException)
            {
                return false;
            }
        }

        public static bool IsTrue(this IConfig config, string key, bool? keyNotFoundValue)
        {
            try
            {
                string s;

                s = config.Get(key);
                if (s == null)
                {
                    // Turning null into KeyNotFoundException lets the catch below apply the same
                    // fallback as for a key that Get reports missing.
                    throw new KeyNotFoundException();
                }
                // Matching is done on trimmed lowercase text, so " Yes " and "JA" both give true.
                // Any word outside the eight listed raises FormatException, which the catch below
                // does not handle.
                s = s.Trim().ToLower();
                if (s.Equals("true")) return true;
                if (s.Equals("yes")) return true;
                if (s.Equals("wahr")) return true;
                if (s.Equals("ja")) return true;
                if (s.Equals("false")) return false;
                if (s.Equals("no")) return false;
                if (s.Equals("falsch")) return false;
                if (s.Equals("nein")) return false;
                throw new FormatException();
            }
            catch (KeyNotFoundException)
            {
                // keyNotFoundValue only covers a missing key; when it is null the original
                // exception is rethrown with its stack.
                if (keyNotFoundValue != null)
                {
                    return (bool)keyNotFoundValue;
                }
                throw;
            }
        }

        /// <summary>
        /// Strict form: a missing key throws instead of returning a default.
        /// </summary>
        public static bool IsTrue(this IConfig config, string key)
        {
            return config.IsTrue(key, null);
        }

        public static int GetInt(this IConfig config, string key, NumberStyles style, IFormatProvider provider, int? keyNotFoundValue)
        {
            try
            {
                // Unlike IsTrue, a null value is handed to int.Parse as is and is not mapped to
                // the fallback; only a KeyNotFoundException from Get is.
                return int.Parse(config.Get(key), style, provider);
            }
            catch (KeyNotFoundException)
            {
                if (keyNotFoundValue != null)
                {
                    return (int)keyNotFoundValue;
                }
                throw;
            }
        }

        public static int GetInt(this IConfig config, string key, int? keyNotFoundValue)
        {
            // A null provider makes int.Parse use the current culture's number format.
            return config.GetInt(key, NumberStyles.Integer, null, keyNotFoundValue);
        }

        public static int GetInt(this IConfig config, string key)
        {
            return config.GetInt(key, NumberStyles.Integer, null, null);
        }

        public static object GetEnum(this IConfig config, string key, Type type, object keyNotFoundValue)
        {
            try
            {
                string enumString;

                enumString = config.Get(key);
                // The final true makes the match case-insensitive, so "info" parses to a member
                // named Info.
                return Enum.Parse(type, enumString, true);
            }
            catch (KeyNotFoundException)
            {
                if (keyNotFoundValue != null)
                {
                    return keyNotFoundValue;
                }
                throw;
            }
        }

        /// <summary>
        /// For an enum T the fallback is boxed to a non-null object, so a missing key always
        /// returns it and never rethrows. Passing typeof(T) makes the cast back to T match.
        /// </summary>
        public static T GetEnum<T>(this IConfig config, string key, T keyNotFoundValue)
        {
            return (T)config.GetEnum(key, typeof(T), keyNotFoundValue);
        }

        public static string GetPath(this IConfig config, string key, string keyNotFoundValue)
        {
            try
            {
                string path;

                path = config.Get(key);
                if (path == null)
                {
                    throw new KeyNotFoundException();
                }
                // The path is made absolute and trailing slashes are removed, for example " C:\Temp\
                // " gives "C:\Temp"; a drive root such as "C:\" keeps its slash. A relative path
                // resolves against the current directory.
                path = Path.GetFullPath(path.Trim());
                return (path.Length > Path.GetPathRoot(path).Length) ? path.TrimEnd(new char[] { '\\', '/' }) : path;
            }
            catch (KeyNotFoundException)
            {
                // The fallback is normalized the same way as a configured value, so a relative
                // default like "logs\" becomes an absolute path without the trailing slash.
                if (keyNotFoundValue != null)
                {
                    string path = keyNotFoundValue;
                    path = Path.GetFullPath(path.Trim());
                    return (path.Length > Path.GetPathRoot(path).Length) ? path.TrimEnd(new char[] { '\\', '/' }) : path;
                }
                throw;
            }
        }

        public static string GetPath(this IConfig config, string key)
        {
            return config.GetPath(key, null);
        }

        /// <summary>
        /// Writes defaultValue only when the key is missing or its value is null; an existing value
        /// is kept.
        /// </summary>
        public static void SetDefault(this IConfig config, string key, string defaultValue)
        {
            try
            {
                if (config.Get(key) == null)
                {
                    config.Set(key, defaultValue);
                }
            }
            catch (KeyNotFoundException)
            {
                config.Set(key, defaultValue);
            }
        }
    }
}
