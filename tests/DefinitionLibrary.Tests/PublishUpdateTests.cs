/*
 * Exercises the publish and update window view models against Moq fakes of the remote storage
 * manager, authentication context, canvas context and canvas positioner. Each test gives a Prepare
 * delegate that returns a success flag, an error text and the canvas pair. It then waits on Load
 * and checks the messages, candidate lists and button texts that result. The update tests share
 * one location whose metadata history holds versions 1 to 4 of the slug "box", and every expected
 * text is worked out from the candidate's current version within that range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Moq;
using Xunit;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// Covers the ways PublishViewModel.Load stops early; in each case it must leave PublishItems
    /// null and announce its final LoadingMessage.
    /// </summary>
    public class PublishViewModelTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so these mocks and the setups
        /// in the constructor start fresh in each one.
        /// </summary>
        readonly Mock<IAuthenticationContext> context = Fakes.Context();
        readonly Mock<IRemoteStorageManager> rsm;
        readonly Mock<ICanvasContext> cc = new Mock<ICanvasContext>();
        readonly Mock<ICanvasPositioner> cp = new Mock<ICanvasPositioner>();
        readonly Mock<IFileLogger> logger = new Mock<IFileLogger>();

        public PublishViewModelTests()
        {
            // Built here rather than as a field initializer because it needs the context field,
            // which a field initializer cannot read; by default the manager offers index 0 as
            // publishable and a single GitHub location.
            rsm = Fakes.Manager(context.Object);
            rsm.Setup(r => r.GetPublishableIndices()).Returns(new List<int> { 0 });
            rsm.Setup(r => r.GetRemoteStorageLocations(context.Object)).Returns(new List<IRemoteStorageLocation> { Fakes.Location("https://github.com/o/lib").Object });
        }

        /// <summary>
        /// Loads with the given preparation and returns the message the window shows at the end,
        /// as last announced through PropertyChanged.
        /// </summary>
        string LoadedMessage(Func<Task<Tuple<bool, string, ICanvasContext, ICanvasPositioner>>> prepare)
        {
            var vm = new PublishViewModel(rsm.Object, logger.Object) { Prepare = prepare };
            // Records the last value raised for LoadingMessage, so the final assertion also proves
            // the view model announced its closing message rather than only setting it.
            string announced = null;
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(PublishViewModel.LoadingMessage)) announced = vm.LoadingMessage; };
            vm.Load().Wait();
            Assert.Null(vm.PublishItems);
            Assert.Equal(vm.LoadingMessage, announced);
            return announced;
        }

        /// <summary>
        /// A successful preparation: a true flag, no error text and the shared canvas mocks.
        /// </summary>
        Task<Tuple<bool, string, ICanvasContext, ICanvasPositioner>> Prepared() => Task.FromResult(Tuple.Create(true, (string)null, cc.Object, cp.Object));

        [Fact]
        public void Load_StopsWhenAConnectionIsNotAuthenticated()
        {
            // An unauthenticated context must stop Load after SetCurrentAsHome has run but before
            // any publish candidates are created.
            context.Setup(c => c.State).Returns(AuthState.NotAuthenticated);

            Assert.Equal("Not all connections are authenticated.  Please authenticate using the Settings window.", LoadedMessage(Prepared));
            cp.Verify(p => p.SetCurrentAsHome());
            cc.Verify(c => c.CreatePublishCandidates(), Times.Never);
        }

        [Fact]
        public void Load_StopsWithoutPublishableLocation()
        {
            // An index of -1 replaces the default index 0, leaving no location to publish to.
            rsm.Setup(r => r.GetPublishableIndices()).Returns(new List<int> { -1 });

            Assert.Equal("No publishable connections found.", LoadedMessage(Prepared));
        }

        [Fact]
        public void Load_ShowsTheErrorWhenPreparationFails()
        {
            // A failed preparation logs its own error text but shows a generic message; the second
            // case shows that an exception thrown by Prepare ends in the same message.
            Assert.Equal("Error during loading, please see logs for details",
                LoadedMessage(() => Task.FromResult(Tuple.Create(false, "No document", (ICanvasContext)null, (ICanvasPositioner)null))));
            logger.Verify(l => l.Log("PublishViewModelCallback preparation error", "Message", "No document"));

            Assert.Equal("Error during loading, please see logs for details",
                LoadedMessage(() => throw new InvalidOperationException("canvas busy")));
        }
    }

    /// <summary>
    /// Covers UpdateViewModel loading and the per-candidate texts of UpdateCandidateViewModel, all
    /// against the version 1 to 4 history set up in the constructor.
    /// </summary>
    public class UpdateViewModelTests
    {
        readonly Mock<IRemoteStorageLocation> location = Fakes.Location("https://github.com/o/lib");
        readonly Mock<ICanvasContext> cc = new Mock<ICanvasContext>();
        readonly Mock<ICanvasPositioner> cp = new Mock<ICanvasPositioner>();

        public UpdateViewModelTests()
        {
            location.Setup(l => l.GetMetaDataHistory("box", ContentFormat.GhFile)).ReturnsAsync(
                Enumerable.Range(1, 4).Select(v => new MetaData { Name = "Box", Slug = "box", Version = v, ContentFormat = ContentFormat.GhFile }).ToList());
        }

        /// <summary>
        /// Builds a change candidate with one container node; a null url gives a document with no
        /// revision, modified sets IsModified, and downstream adds that many empty dependent
        /// candidates.
        /// </summary>
        static Mock<IChangeCandidate> Candidate(string url, int version, bool modified = false, int downstream = 0)
        {
            var revision = url == null ? null : new Revision { Name = "Box", Slug = "box", Version = version, Url = url };
            var document = Mock.Of<IDocumentNode>(d => d.Revision == revision && d.ContentFormat == ContentFormat.GhFile && d.IsModified == modified
                && d.AncestorDocumentNodes == new List<IDocumentNode>());
            var node = Mock.Of<IContainerNode>(n => n.DocumentNode == document && n.DisplayName == "Box" && n.Traversals == new List<List<string>>());
            var candidate = new Mock<IChangeCandidate>();
            candidate.Setup(c => c.ContainerNodes).Returns(new List<IContainerNode> { node });
            candidate.Setup(c => c.Downstream).Returns(Enumerable.Range(0, downstream).Select(i => Mock.Of<IChangeCandidate>()).ToList());
            // Lets ChangeProgress keep assigned values, so a test can mark the candidate finished
            // and the view model reads the new value back.
            candidate.SetupProperty(c => c.ChangeProgress);
            return candidate;
        }

        UpdateCandidateViewModel Loaded(Mock<IChangeCandidate> candidate)
        {
            // Each call replaces ChangeCandidates with just this candidate before the view model
            // is built and loaded.
            cc.Setup(c => c.ChangeCandidates).Returns(new List<IChangeCandidate> { candidate.Object });
            var vm = new UpdateCandidateViewModel(cc.Object, cp.Object, 0, null, null, location.Object);
            vm.Load().Wait();
            return vm;
        }

        [Fact]
        public void Load_BuildsACandidatePerChangeWithALocation()
        {
            // Only the lib URL is set up to resolve to a location, so the candidate on the gone
            // URL and the one without a revision are expected to be left out.
            var rsm = Fakes.Manager();
            rsm.Setup(r => r.GetLocationByUrl("https://github.com/o/lib")).Returns(location.Object);
            cc.Setup(c => c.CreateChangeCandidates()).ReturnsAsync(true);
            cc.Setup(c => c.ChangeCandidates).Returns(new List<IChangeCandidate>
            {
                Candidate("https://github.com/o/lib", 2).Object,
                Candidate("https://github.com/o/gone", 1).Object,
                Candidate(null, 0).Object,
                Candidate("https://github.com/o/lib", 4).Object,
            });
            var vm = new UpdateViewModel(rsm.Object, null) { Prepare = () => Task.FromResult(Tuple.Create(true, (string)null, cc.Object, cp.Object)) };

            vm.Load().Wait();

            // Versions 2 and 4 remain; against history 1 to 4, version 2 has a newer version and
            // counts as an update, while version 4 counts as at latest, giving one of each.
            Assert.Equal(new[] { 2, 4 }, vm.Candidates.Select(c => c.Version));
            Assert.Equal("Updates available (1)", vm.DisplayUpdatesAvailableText);
            Assert.Equal("Based on latest version (1)", vm.DisplayAtLatestText);
            // Both positioner calls are expected on a successful load.
            cp.Verify(p => p.SetCurrentAsHome());
            cp.Verify(p => p.RegisterComponentNavigations("3", It.Is<IContainerNode[]>(n => n.Length == 1)));
        }

        [Fact]
        public void Load_ShowsThePreparationError()
        {
            // With a failed preparation the error text itself is shown, unlike the publish
            // window's generic message, and no candidates are built.
            var vm = new UpdateViewModel(Fakes.Manager().Object, null) { Prepare = () => Task.FromResult(Tuple.Create(false, "No document is open", (ICanvasContext)null, (ICanvasPositioner)null)) };
            string announced = null;
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(UpdateViewModel.LoadingMessage)) announced = vm.LoadingMessage; };

            vm.Load().Wait();

            Assert.Equal("No document is open", announced);
            Assert.Empty(vm.Candidates);
        }

        [Fact]
        public void ChangeTexts_FollowTheSelectedVersion()
        {
            // Current version 2 of history 1 to 4 with two dependents: the default selection is
            // version 3, one step up, and the current version 2 is disabled in the list.
            var vm = Loaded(Candidate("https://github.com/o/lib", 2, downstream: 2));

            Assert.True(vm.UpdatesAvailable);
            Assert.Equal(3, vm.SelectedMetaData.Version);
            Assert.False(vm.MetaDataHistory.Single(h => h.Version == 2).IsEnabled);
            Assert.Equal("Update", vm.ChangeButtonText);
            Assert.Equal("Roll forward 1 version (2 dependent other clusters)", vm.ChangeButtonExplanation);

            // Explanations count versions from the current one: 3 minus 2 gives "1 version", 4
            // gives "2 versions", 1 gives roll back 1; the dependent count 2 comes from the two
            // downstream candidates.
            vm.SelectedMetaData = vm.MetaDataHistory.Single(h => h.Version == 4);
            Assert.Equal("Roll forward 2 versions (2 dependent other clusters)", vm.ChangeButtonExplanation);

            vm.SelectedMetaData = vm.MetaDataHistory.Single(h => h.Version == 1);
            Assert.Equal("Roll back", vm.ChangeButtonText);
            Assert.Equal("Roll back 1 version (2 dependent other clusters)", vm.ChangeButtonExplanation);
            Assert.True(vm.ActionEnabled);
        }

        [Fact]
        public void ChangeTexts_RevertAModifiedCandidateAndReportAFinishedChange()
        {
            // A modified candidate shows "*", and selecting its own version 2 offers a revert
            // rather than an update or roll back.
            var candidate = Candidate("https://github.com/o/lib", 2, modified: true);
            var vm = Loaded(candidate);
            Assert.Equal("*", vm.ModifiedMarker);

            vm.SelectedMetaData = vm.MetaDataHistory.Single(h => h.Version == 2);
            Assert.Equal("Revert", vm.ChangeButtonText);
            Assert.Equal("Revert to published repository version", vm.ChangeButtonExplanation);

            // Once the change is finished, the button text empties and the explanation names the
            // former version with its modified marker, "2*".
            candidate.Object.ChangeProgress = ChangeProgress.Finished;
            Assert.Equal("", vm.ChangeButtonText);
            Assert.Equal("Changed from 2*", vm.ChangeButtonExplanation);
        }

        [Fact]
        public void ChangeTexts_AtTheHighestVersionWithoutSelection()
        {
            // At version 4, the top of the history, nothing is selected, so the action is disabled
            // and the explanation is empty while the text defaults to "Roll back".
            var vm = Loaded(Candidate("https://github.com/o/lib", 4));

            Assert.False(vm.UpdatesAvailable);
            Assert.Null(vm.SelectedMetaData);
            Assert.Equal("Roll back", vm.ChangeButtonText);
            Assert.Equal("", vm.ChangeButtonExplanation);
            Assert.False(vm.ActionEnabled);
        }

        [Fact]
        public void Load_TakesAHistoryWithoutTheCurrentVersionOrWithoutEntries()
        {
            // Version 5 is absent from history 1 to 4, so no entry is selected and no update is
            // reported.
            var vm = Loaded(Candidate("https://github.com/o/lib", 5));
            Assert.False(vm.UpdatesAvailable);
            Assert.Null(vm.SelectedMetaData);

            // A history holding a single null entry must load as an empty list with no selection.
            location.Setup(l => l.GetMetaDataHistory("box", ContentFormat.GhFile)).ReturnsAsync(new List<MetaData> { null });
            vm = Loaded(Candidate("https://github.com/o/lib", 2));
            Assert.Empty(vm.MetaDataHistory);
            Assert.False(vm.UpdatesAvailable);
            Assert.Null(vm.SelectedMetaData);
        }
    }
}
