using System.Text;
using System.Windows;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
    public static class Extensions
    {
        public static Visibility Not(this Visibility visibility)
        {
            return visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// If the path is local or a network path, condense it to be shorter than the maxLength.  Leaves path the same if already shorter than max length.
        /// e.g. C:\Users\SomeUser\AppData\Local\Definitions\core\source\MyProject with a maximum length of 35 would change to C:\...\MyProject
        /// </summary>
        /// <param name="path"></param>
        /// <param name="maxLength"></param>
        /// <param name="ellipsis"></param>
        /// <returns></returns>
        public static string CondenseIfLocalOrNetwork(this string path, int maxLength, string ellipsis = "...")
        {
            // Paths that are not local or network, such as URLs, are returned unchanged whatever
            // their length.
            if (string.IsNullOrEmpty(path) || maxLength <= 0 || path.IsLocalOrNetworkPath() == false)
                return path;

            // If already within limit, keep it.
            if (path.Length <= maxLength)
                return path;

            // Keep root and the last folder, e.g. "C:\...\MyProject"
            string root = System.IO.Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
                root = string.Empty;

            string[] parts = path
                .Substring(root.Length)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                .Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar },
                       System.StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
                return path;

            string lastFolder = parts[parts.Length - 1];

            // Construct an ideal condensed path that starts and ends properly
            char sep = System.IO.Path.DirectorySeparatorChar;
            // Example: root "C:\", last folder "MyProject", ellipsis "..." gives
            // "C:\...\MyProject", 16 chars.
            string condensed = root.TrimEnd(sep) + sep + ellipsis + sep + lastFolder;

            // If that alone fits, good
            if (condensed.Length <= maxLength)
                return condensed;

            // If even that doesn't fit, shrink lastFolder piece — but still keep "<root>...<something>"
            int minimalRemainder = maxLength - (root.Length + ellipsis.Length + 2);
            if (minimalRemainder > 0 && lastFolder.Length > minimalRemainder)
            {
                // Keeps the end of the folder name, since that is usually the most telling part.
                string shortened = lastFolder.Substring(lastFolder.Length - minimalRemainder);
                return root.TrimEnd(sep) + sep + ellipsis + sep + shortened;
            }

            // fallback minimal condense
            int half = (maxLength - ellipsis.Length) / 2;
            int startSide = half;
            int endSide = maxLength - ellipsis.Length - half;

            string start = path.Substring(0, startSide);
            string endPart = path.Substring(path.Length - endSide);
            return start + ellipsis + endPart;
        }
        /// <summary>
        /// Gives a short, stable label for a token without showing it: the first 4 bytes of its
        /// SHA-256 as 8 hex chars, e.g. "pat_1a2b3c4d". Blank input gives null.
        /// </summary>
        public static string CreateShortPatFingerprint(this string pat)
        {
            if (string.IsNullOrWhiteSpace(pat))
                return null;

            var bytes = System.Text.Encoding.UTF8.GetBytes(pat);
            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = sha.ComputeHash(bytes);

            var fingerprint = System.BitConverter.ToString(hash, 0, 4)
                                .Replace("-", "")
                                .ToLowerInvariant();

            // optional prefix to make it obvious what's being displayed
            return "pat_" + fingerprint;
        }


    }
}
