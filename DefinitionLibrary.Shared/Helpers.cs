using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DefinitionLibrary.Shared
{
    public static class Helper
    {
        /// <summary>
        /// Runs the action on the Eto application's UI thread, waiting for it unless runAsync is
        /// set. With no application, or when already on its thread, the action runs at once.
        /// </summary>
        public static void RunOnUiThread(Action action, bool runAsync = false)
        {
            var app = Eto.Forms.Application.Instance;
            if (app == null || app.IsUIThread)
                action();
            else if (runAsync)
                app.AsyncInvoke(action);
            else
                app.Invoke(action);
        }

        private static readonly Regex repoUrlRegex = new Regex(@"github\.com[/:](?<owner>[^/]+)/(?<repo>[^/?#]+?)(\.git)?([/?#].*)?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Owner and repository of a GitHub URL, e.g. https://github.com/owner/repo.git gives
        /// ("owner", "repo"); for any other library URL or folder path, its two last segments.
        /// Null when there are fewer than two.
        /// </summary>
        public static Tuple<string, string> ParseRepoUrl(string url)
        {
            url = url?.Trim() ?? "";
            var match = repoUrlRegex.Match(url);
            if (match.Success)
                return Tuple.Create(match.Groups["owner"].Value, match.Groups["repo"].Value);
            var segments = url.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return segments.Length < 2 ? null : Tuple.Create(segments[segments.Length - 2], segments[segments.Length - 1]);
        }

        public static void SaveSettings(Settings settings)
        {
            Directory.CreateDirectory(Settings.AppDataFolder);
            File.WriteAllText(Path.Combine(Settings.AppDataFolder, "settings.json"), settings.SerialiseSettingsToJson());
        }

        /// <summary>
        /// Path of an item inside a library, e.g. "GhFile/my-cluster/3"; the version is left out
        /// when it is 0 or less.
        /// </summary>
        public static string RelPath_Content(ContentFormat contentFormat, string slug, int version)
        {
            return contentFormat + "/" + slug + (version > 0 ? "/" + version : "");
        }
    }

    public static class UrlComparer
    {
        /// <summary>
        /// Equal when both are null, or when they match ignoring case, surrounding white space and
        /// trailing slashes.
        /// </summary>
        public static bool AreUrlsEqual(string a, string b)
        {
            if (a == null || b == null)
                return a == b;
            return string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class RegionAndLanguageHelper
    {
        /// <summary>
        /// The culture of the user's regional settings, used to show dates.
        /// </summary>
        public static CultureInfo RealLocalCulture => CultureInfo.CurrentCulture;
    }

    /// <summary>
    /// Orders lists of strings element by element; when one is a prefix of the other, the shorter
    /// comes first. A null list counts as empty.
    /// </summary>
    public class MultiLevelComparer : IComparer<IEnumerable<string>>
    {
        public int Compare(IEnumerable<string> x, IEnumerable<string> y)
        {
            var a = x?.ToList() ?? new List<string>();
            var b = y?.ToList() ?? new List<string>();
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
            {
                var result = string.Compare(a[i], b[i], StringComparison.CurrentCulture);
                if (result != 0)
                    return result;
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
