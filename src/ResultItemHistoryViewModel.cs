/*
 * Wraps one MetaData record as a read-only row of the version history list. It exposes the
 * record's fields directly and formats the publish time for display in the culture passed in.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// One version of the definition selected in the import window.
    /// </summary>
    public class ResultItemHistoryViewModel : BaseViewModel
    {
        private readonly MetaData md;
        private readonly CultureInfo culture;

        public ResultItemHistoryViewModel(MetaData md, int locationIndex, ObservableCollection<string> tags, CultureInfo culture)
        {
            this.md = md;
            this.culture = culture;
        }

        public SlugNameVersion SNV => md;
        public string NickName => md.Name;
        public int Version => md.Version;
        public string Note => md.Note;
        public bool Clusterable => md.Clusterable;
        public bool Hopable => md.Hopable;
        public DateTime PublishedDateTimeUtc => md.DateTimeUtc;
        /// <summary>
        /// Converts the stored UTC time to the machine's local zone, then formats it with the given
        /// culture's short date and short time pattern.
        /// </summary>
        public string PublishedDate => md.DateTimeUtc.ToLocalTime().ToString("g", culture);
    }
}
