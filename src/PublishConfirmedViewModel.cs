/*
 * Represents a finished publish as a row in the publish list. It holds the published revision and
 * builds a one-line confirmation from the revision's name and version, the location label, the
 * platform and an optional owner.
 */
using DefinitionLibrary.Shared;
using System.Windows;

namespace DefinitionLibrary.UI
{
    public class PublishConfirmedViewModel : BasePublishViewModel
    {
        private readonly string label;
        private readonly string platform;
        private readonly string owner;
        private readonly Revision revision;

        public PublishConfirmedViewModel(Revision revision, string label, string platform, string owner, bool isTopLevelCandidate)
            : base()
        {
            this.revision = revision;
            this.label = label;
            this.platform = platform;
            this.owner = owner;
            this.isTopLevelCandidate = isTopLevelCandidate;
        }

        public override Revision ExampleRevision { get => revision; }

        /// <summary>
        /// A confirmation row has no description text, so this is always null.
        /// </summary>
        public override string DescriptionMarkdown { get => null; }

        /// <summary>
        /// For revision Foo at version 3, label Main, platform Web and an empty owner, this gives
        /// "Foo v3 published successfully to Main | Web"; a non-empty owner Ann appends " | Ann".
        /// </summary>
        public string ConfirmationMessage { get => $"{revision.Name} v{revision.Version} published successfully to {label} | {platform}" + (string.IsNullOrEmpty(owner) ? "" : " | " + owner); }

        /// <summary>
        /// Only displayChanged decides this row's visibility; the snippet and unchanged flags have
        /// no effect here.
        /// </summary>
        public override Visibility Visibility => displayChanged ? Visibility.Visible : Visibility.Collapsed;
    }
}
