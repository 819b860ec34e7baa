using DefinitionLibrary.Shared;
using System.Windows;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// A row of the publish window: a candidate or the confirmation shown after it published. The
    /// three filter flags start as the window's own: only changed rows shown.
    /// </summary>
    public abstract class BasePublishViewModel : BaseViewModel
    {
        protected bool isTopLevelCandidate;
        protected bool displayChanged = true;
        protected bool displayPotentialSnippets;
        protected bool displayUnchanged;

        public bool IsTopLevelCandidate => isTopLevelCandidate;

        public abstract Revision ExampleRevision { get; }

        public abstract string DescriptionMarkdown { get; }

        public abstract Visibility Visibility { get; }

        public virtual void UpdateVisibility(bool displayChanged, bool displayPotentialSnippets, bool displayUnchanged)
        {
            this.displayChanged = displayChanged;
            this.displayPotentialSnippets = displayPotentialSnippets;
            this.displayUnchanged = displayUnchanged;
            OnPropertyChanged(nameof(Visibility));
        }
    }
}
