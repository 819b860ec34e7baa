using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// One row of the import window's results: the latest version of a definition in one location.
    /// The properties named by the column keys (Name, Versions, Language, StorageLocation,
    /// Platform, LatestPublishDate, AuthorMaintainer, Tags, Plugins, Owner) are what the columns
    /// show and sort on.
    /// </summary>
    public class SearchResultViewModel : BaseViewModel
    {
        private readonly MetaData md;
        private readonly string authorName;
        private readonly string maintainerName;
        private readonly CultureInfo culture;

        public SearchResultViewModel(MetaData md, string locationId, string label, string locationType, string owner, int locationIndex,
            string authorName, string maintainerName, ObservableCollection<string> tags, CultureInfo culture)
        {
            this.md = md;
            this.authorName = authorName;
            this.maintainerName = maintainerName;
            this.culture = culture;
            LocationId = locationId;
            StorageLocation = label;
            Platform = locationType;
            Owner = owner;
            LocationIndex = locationIndex;
        }

        public string Name => md.Name;
        public string Slug => md.Slug;
        public int LatestVersion => md.Version;
        public int Versions => md.Version;
        public ContentFormat ContentFormat => md.ContentFormat;
        public string Language => md.ContentFormat.ToString();
        public string LocationId { get; }
        public int LocationIndex { get; }
        public string StorageLocation { get; }
        public string Platform { get; }
        public string Owner { get; }

        /// <summary>
        /// The maintainer's login, compared with the user's logins to decide ownership.
        /// </summary>
        public string Maintainer => md.Maintainer;

        /// <summary>
        /// The maintainer's display name, or the login when no name is known.
        /// </summary>
        public string MaintainerName => maintainerName;

        /// <summary>
        /// "Author" when the maintainer is the same person or unknown, else "Author / Maintainer".
        /// </summary>
        public string AuthorMaintainer => string.IsNullOrEmpty(maintainerName) || maintainerName == authorName ? authorName : authorName + " / " + maintainerName;

        public DateTime LatestPublishDateTime => md.DateTimeUtc;
        public string LatestPublishDate => md.DateTimeUtc.ToLocalTime().ToString("d", culture);

        public IEnumerable<string> Tags => md.Tags ?? new List<string>();
        public IEnumerable<string> Plugins => md.Plugins?.Select(p => p.Name).ToList() ?? new List<string>();
    }
}
