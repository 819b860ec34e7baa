using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace DefinitionLibrary.Shared
{
    public static class Extensions
    {
        /// <summary>
        /// Ordinal comparison ignoring case; two nulls are equal.
        /// </summary>
        public static bool Eq(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a rooted drive path such as C:\folder and for a network path such as
        /// \\server\share; false for URLs and relative paths.
        /// </summary>
        public static bool IsLocalOrNetworkPath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;
            if (path.StartsWith(@"\\"))
                return true;
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }

        /// <summary>
        /// Adds the key with the value, or replaces the value the key has.
        /// </summary>
        public static void Upsert<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            dict[key] = value;
        }

        /// <summary>
        /// Adds the item to the key's set, creating the set when the key is new.
        /// </summary>
        public static void Upsert<TKey, TItem>(this Dictionary<TKey, HashSet<TItem>> dict, TKey key, TItem item)
        {
            if (!dict.TryGetValue(key, out var set))
            {
                set = new HashSet<TItem>();
                dict.Add(key, set);
            }
            set.Add(item);
        }

        /// <summary>
        /// Appends one item to a sequence.
        /// </summary>
        public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, T item)
        {
            return Enumerable.Concat(source, new[] { item });
        }

        /// <summary>
        /// Drops lists whose content equals that of an earlier list; the order is kept.
        /// </summary>
        public static IEnumerable<List<T>> GetDistinct<T>(this IEnumerable<List<T>> lists)
        {
            var kept = new List<List<T>>();
            foreach (var list in lists)
            {
                if (!kept.Any(k => k.SequenceEqual(list)))
                    kept.Add(list);
            }
            return kept;
        }

        /// <summary>
        /// Keeps the first container node of each document, so each document is visited once.
        /// </summary>
        public static IEnumerable<IContainerNode> RemoveMultipleInstancesInSameDocuments(this IEnumerable<IContainerNode> nodes)
        {
            var documents = new HashSet<IDocumentNode>();
            return nodes.Where(n => n != null && documents.Add(n.ParentDocumentNode)).ToList();
        }

        /// <summary>
        /// Lower case, with each run of characters other than letters and digits turned into one
        /// hyphen, e.g. "My Cluster (v2)" gives "my-cluster-v2".
        /// </summary>
        public static string ToSlug(this string name)
        {
            return Regex.Replace(name.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "-").Trim('-');
        }

        public static void OpenInBrowser(this string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static string SerialiseSettingsToJson<T>(this T obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T DeserialiseSettingsFromJson<T>(this string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// The revision as JSON, Base64-encoded, for storing on a canvas component.
        /// </summary>
        public static string ToEncodedJsonString(this Revision revision)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(revision.SerialiseSettingsToJson()));
        }
    }
}
