/*
 * Tests the import window's view model against a fake library of three definitions in two
 * locations, with authoring and collaborator answers keyed by location index. Each test gets fresh
 * fields, adjusts the fakes, then builds and loads a view model through Loaded. Selection finishes
 * asynchronously, so Select waits for ResultsItemSelected before history and description are
 * checked. The last class covers the change-maintainer dialog's view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Moq;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class ImportViewModelTests
    {
        readonly Mock<IAuthenticationContext> context = Fakes.Context(login: "me");
        readonly Mock<IRemoteStorageLocation> team = Fakes.Location("https://github.com/o/lib/", label: "Team lib");
        readonly Mock<IRemoteStorageLocation> other = Fakes.Location("https://github.com/o/other", label: "Other");
        readonly Mock<IRemoteStorageManager> rsm;
        readonly Mock<ICanvasContext> cc = new Mock<ICanvasContext>();
        readonly List<Tuple<MetaData, int>> library = new List<Tuple<MetaData, int>>();
        /// <summary>
        /// Held in a field rather than passed as a fixed argument, because the lambda passed at
        /// construction reads it on each call. A test can therefore swap in its own placement
        /// before running an import.
        /// </summary>
        Func<ICanvasDocumentNode, string, string, string, IFileLogger, Guid?> addCluster = (n, name, nick, description, log) => null;

        /// <summary>
        /// Author is set equal to the maintainer, and the publish day is the version number, so
        /// version 2 is dated 2 January 2024.
        /// </summary>
        static MetaData Md(string name, string slug, int version, ContentFormat format, string maintainer, params string[] tags) =>
            new MetaData { Name = name, Slug = slug, Version = version, ContentFormat = format, Maintainer = maintainer, Author = maintainer, Tags = tags.ToList(), DateTimeUtc = new DateTime(2024, 1, version, 0, 0, 0, DateTimeKind.Utc) };

        public ImportViewModelTests()
        {
            rsm = Fakes.Manager(context.Object);
            foreach (var l in new[] { team, other })
                l.Setup(x => x.AuthContext).Returns(context.Object);
            rsm.Setup(r => r.GetRemoteStorageLocations(context.Object)).Returns(new List<IRemoteStorageLocation> { team.Object, other.Object });
            // Indexes 0 and 1 match the location numbers stored with each library entry and the
            // keys of the authoring and collaborator dictionaries.
            rsm.Setup(r => r.GetLocationByIndex(0)).Returns(team.Object);
            rsm.Setup(r => r.GetLocationByIndex(1)).Returns(other.Object);
            // The library holds Box Frame v2 in the team location, maintained by me, clusterable
            // and tagged Facade; Boxes v1 in the other location, maintained by bo; and Script Tool
            // v3 in Definition format in the team location.
            var boxFrame = Md("Box Frame", "box-frame", 2, ContentFormat.GhFile, "me", "Facade");
            boxFrame.Clusterable = true;
            library.Add(Tuple.Create(boxFrame, 0));
            library.Add(Tuple.Create(Md("Boxes", "boxes", 1, ContentFormat.GhFile, "bo", "Roof"), 1));
            library.Add(Tuple.Create(Md("Script Tool", "script-tool", 3, ContentFormat.Definition, "me"), 0));
            rsm.Setup(r => r.GetMetaData()).ReturnsAsync(library);
            // Authoring info for box-frame names a different author and a later date. The load
            // test expects both to replace the metadata's author and date on that row.
            rsm.Setup(r => r.GetAllLatestAuthoringInfo()).ReturnsAsync(new Dictionary<int, List<PRAuthorDateSummary>>
            {
                { 0, new List<PRAuthorDateSummary> { new PRAuthorDateSummary { Slug = "box-frame", AuthorNamesByLogin = new Dictionary<string, string> { { "al", "Al Author" } }, Date = new DateTime(2024, 5, 1) } } },
            });
            // Collaborators per location map logins to display names: location 0 has me and bo,
            // and location 1 has only bo.
            rsm.Setup(r => r.GetAllCurrentCollaboratorsInfo()).ReturnsAsync(new Dictionary<int, List<UserInfo>>
            {
                { 0, new List<UserInfo> { new UserInfo { Login = "me", Name = "Me Myself" }, new UserInfo { Login = "bo", Name = "Bo Builder" } } },
                { 1, new List<UserInfo> { new UserInfo { Login = "bo", Name = "Bo Builder" } } },
            });
        }

        ImportViewModel Loaded()
        {
            var vm = new ImportViewModel(rsm.Object, cc.Object, false, null, (n, name, nick, description, log) => addCluster(n, name, nick, description, log), null, null, null, null);
            // Blocks until loading finishes, so every test starts with the results already filled.
            vm.Load().Wait();
            return vm;
        }

        static string[] Names(ImportViewModel vm) => vm.SearchResults.Select(r => r.Name).ToArray();

        /// <summary>
        /// Selects the row and waits for its history and description to arrive.
        /// </summary>
        static SearchResultViewModel Select(ImportViewModel vm, string name)
        {
            // TrySetResult tolerates the event firing more than once. The five-second wait turns a
            // missing event into a test failure instead of a hang.
            var selected = new TaskCompletionSource<bool>();
            vm.ResultsItemSelected += (s, e) => selected.TrySetResult(true);
            var row = vm.SearchResults.Single(r => r.Name == name);
            vm.SelectedSearchResult = row;
            Assert.True(selected.Task.Wait(5000), "no ResultsItemSelected");
            return row;
        }

        [Fact]
        public void Load_BuildsTheListsFromTheLibraryAnswers()
        {
            var vm = Loaded();

            Assert.True(vm.SearchFieldsEnabled);
            // Each filter list starts with "(any)", followed by its values in sorted order.
            // Authors include the name from authoring info, and the other logins appear as their
            // collaborator names.
            Assert.Equal(new[] { "(any)", "Box Frame", "Boxes", "Script Tool" }, vm.RepoNames);
            Assert.Equal(new[] { "(any)", "Al Author", "Bo Builder", "Me Myself" }, vm.RepoAuthors);
            Assert.Equal(new[] { "(any)", "Bo Builder", "Me Myself" }, vm.RepoMaintainers);
            Assert.Equal(new[] { "(any)", "Other", "Team lib" }, vm.LocationInfo.Select(l => l.DisplayValue));
            Assert.Equal(new[] { "Box Frame", "Boxes", "Script Tool" }, Names(vm));
            var boxFrame = vm.SearchResults[0];
            // The author from authoring info differs from the maintainer's name, so both are
            // shown, joined by " / ".
            Assert.Equal("Al Author / Me Myself", boxFrame.AuthorMaintainer);
            Assert.Equal(new DateTime(2024, 5, 1), boxFrame.LatestPublishDateTime);
            Assert.Equal("Team lib", boxFrame.StorageLocation);
            Assert.Null(vm.NoteAtBottom);
        }

        [Fact]
        public void Load_WithoutUserNamesLeavesOutEntriesThatHaveNoLocation()
        {
            // Without authoring and collaborator answers no login can be turned into a name, so
            // the row shows the raw login. The entry with location index -1 is expected to be left
            // out.
            rsm.Setup(r => r.GetAllLatestAuthoringInfo()).ReturnsAsync((Dictionary<int, List<PRAuthorDateSummary>>)null);
            rsm.Setup(r => r.GetAllCurrentCollaboratorsInfo()).ReturnsAsync((Dictionary<int, List<UserInfo>>)null);
            library.Add(Tuple.Create(Md("Orphan", "orphan", 1, ContentFormat.GhFile, "me"), -1));

            var vm = Loaded();

            Assert.Equal(new[] { "Box Frame", "Boxes", "Script Tool" }, Names(vm));
            Assert.Equal("me", vm.SearchResults[0].AuthorMaintainer);
        }

        [Fact]
        public void Load_StopsWhenAConnectionWithoutTokenIsNotAuthenticated()
        {
            // With the context not authenticated, loading is expected to stop before any metadata
            // is fetched, show the note and disable the search fields.
            context.Setup(c => c.State).Returns(AuthState.NotAuthenticated);

            var vm = Loaded();

            Assert.Equal("At least one connection is not authenticated.  Please authenticate using the Settings window", vm.NoteAtBottom);
            Assert.False(vm.SearchFieldsEnabled);
            rsm.Verify(r => r.GetMetaData(), Times.Never);
        }

        [Fact]
        public void Filters_NarrowTheResults()
        {
            var vm = Loaded();

            // "boxes" keeps only Boxes while "box" keeps both, which fits a case-insensitive match
            // on part of the name. Setting "(any)" removes the filter.
            vm.CurrentName = "boxes";
            Assert.Equal(new[] { "Boxes" }, Names(vm));
            vm.CurrentName = "box";
            Assert.Equal(new[] { "Box Frame", "Boxes" }, Names(vm));
            vm.CurrentName = "(any)";

            // The tag is typed in lower case yet still matches the Facade tag.
            vm.CurrentTag = "facade";
            vm.AddTagCommand.Execute(null);
            Assert.Equal(new[] { "Box Frame" }, Names(vm));
            vm.ClearAllTagsCommand.Execute(null);

            vm.CurrentLocation = vm.LocationInfo.Single(l => l.DisplayValue == "Team lib");
            // The location filter is applied by running UpdateSearchCommand, which leaves the two
            // team entries.
            vm.UpdateSearchCommand.Execute(null);
            Assert.Equal(new[] { "Box Frame", "Script Tool" }, Names(vm));

            // Turning code display off removes Script Tool, the one entry in Definition format,
            // while the Team lib filter still applies.
            vm.DisplayCode = false;
            Assert.Equal(new[] { "Box Frame" }, Names(vm));
        }

        [Fact]
        public void ToggleColumnSort_SecondClickReversesTheOrder()
        {
            var vm = Loaded();

            // The first click sorts versions in ascending order (1, 2, 3 gives Boxes, Box Frame,
            // Script Tool) and adds an up arrow to the header. The second click reverses both, and
            // other headers show no arrow.
            vm.ToggleColumnSortCommand.Execute("Versions");
            Assert.Equal(new[] { "Boxes", "Box Frame", "Script Tool" }, Names(vm));
            Assert.Equal("Ver. ▲", vm.VersionsHeaderText);

            vm.ToggleColumnSortCommand.Execute("Versions");
            Assert.Equal(new[] { "Script Tool", "Box Frame", "Boxes" }, Names(vm));
            Assert.Equal("Ver. ▼", vm.VersionsHeaderText);
            Assert.Equal("Name", vm.NameHeaderText);

            var changes = Fakes.Changes(vm);
            // Sorting by a new column is expected to announce that column's header text, here the
            // Owner column shown as Organization.
            vm.ToggleColumnSortCommand.Execute("Owner");
            Assert.Contains(nameof(ImportViewModel.OwnerHeaderText), changes);
            Assert.Equal("Organization ▲", vm.OwnerHeaderText);
        }

        void SetUpBoxFrameHistory()
        {
            team.Setup(l => l.GetMetaDataHistory("box-frame", ContentFormat.GhFile)).ReturnsAsync(new List<MetaData>
            {
                new MetaData { Name = "Box Frame", Slug = "box-frame", Version = 1, Clusterable = true },
                new MetaData { Name = "Box Frame", Slug = "box-frame", Version = 2, Clusterable = true },
            });
            team.Setup(l => l.GetDescriptionMarkdown("box-frame")).ReturnsAsync("# Box frame");
            team.Setup(l => l.GetDescriptionViewInBrowserUrl("box-frame")).Returns("https://github.com/o/lib/box-frame");
        }

        [Fact]
        public void SelectingARow_FillsHistoryAndDescription()
        {
            SetUpBoxFrameHistory();
            var vm = Loaded();

            Select(vm, "Box Frame");

            // History keeps the order it was returned in and the selection lands on version 2.
            // Cluster import is on because the versions are clusterable.
            Assert.Equal(new[] { 1, 2 }, vm.ResultItemHistory.Select(h => h.Version));
            Assert.Equal(2, vm.ResultItemHistorySelection.Version);
            Assert.Equal("# Box frame", vm.DescriptionMarkdown);
            Assert.True(vm.ViewInBrowserEnabled);
            Assert.True(vm.ImportAsClusterEnabled);
            Assert.False(vm.ImportAsScriptEnabled);
        }

        [Fact]
        public void SelectingARow_DropsTheHistoryOfTheRowSelectedBefore()
        {
            SetUpBoxFrameHistory();
            var earlierHistory = new TaskCompletionSource<List<MetaData>>();
            var requested = new ManualResetEventSlim();
            // The history of Boxes is held back on a task completed by hand, and the event reports
            // when that history has been requested.
            other.Setup(l => l.GetMetaDataHistory("boxes", ContentFormat.GhFile)).Returns(() => { requested.Set(); return earlierHistory.Task; });
            other.Setup(l => l.GetDescriptionMarkdown("boxes")).ReturnsAsync("# Boxes");
            var vm = Loaded();

            vm.SelectedSearchResult = vm.SearchResults.Single(r => r.Name == "Boxes");
            Assert.True(requested.Wait(5000));
            // Box Frame is selected while Boxes is still waiting, so the late Boxes answer must
            // not replace what Box Frame loaded.
            Select(vm, "Box Frame");
            earlierHistory.SetResult(new List<MetaData> { new MetaData { Name = "Boxes", Slug = "boxes", Version = 1 } });
            // Gives any continuation of the late answer time to run before the state is checked.
            Thread.Sleep(200);

            Assert.Equal(new[] { 1, 2 }, vm.ResultItemHistory.Select(h => h.Version));
            Assert.Equal("# Box frame", vm.DescriptionMarkdown);
        }

        [Fact]
        public void ImportAsCluster_PlacesTheDownloadAndRaisesClusterImported()
        {
            SetUpBoxFrameHistory();
            var instanceId = Guid.NewGuid();
            var revision = new Revision { Name = "Box Frame", Slug = "box-frame", Version = 2 };
            // The downloaded hierarchy's root node carries the revision and has no descendant
            // nodes.
            var root = Mock.Of<ICanvasDocumentNode>(n => n.Revision == revision && n.DescendantDocumentNodes == new List<IDocumentNode>());
            cc.Setup(c => c.DownloadHierarchy(0, It.Is<SlugNameVersion>(s => s.Version == 2), false))
                .ReturnsAsync(new DownloadHierarchyResult { Success = true, Hierarchy = Mock.Of<IHierarchy>(h => h.RootDocumentNode == root) });
            string placedName = null;
            // Records the name only when the placement receives the downloaded root node. It
            // returns a fixed instance id that the event and ImportedGuids must both report.
            addCluster = (n, name, nick, description, log) => { placedName = n == root ? name : null; return instanceId; };
            var vm = Loaded();
            Select(vm, "Box Frame");
            ImportEventArgs imported = null;
            vm.ClusterImported += (s, e) => imported = (ImportEventArgs)e;

            vm.ImportAsClusterCommand.Execute(null);

            Assert.Equal("Box Frame", placedName);
            Assert.Same(revision, imported.Revision);
            Assert.Equal(new[] { instanceId }, imported.InstanceIds);
            Assert.Equal(typeof(IClusterContainerNode), imported.ContainerNodeType);
            Assert.Contains(instanceId, vm.ImportedGuids);
            Assert.Equal("Successfully imported Box Frame v2", vm.NoteAtBottom);
        }

        [Fact]
        public void Imports_ClearTheirProgressWhenTheDownloadGivesNoResult()
        {
            team.Setup(l => l.GetMetaDataHistory("box-frame", ContentFormat.GhFile)).ReturnsAsync(new List<MetaData>
            {
                new MetaData { Name = "Box Frame", Slug = "box-frame", Version = 2, Clusterable = true, Hopable = true },
            });
            // Every download yields no result, and after each of the four imports the close button
            // and all import buttons must be enabled again.
            cc.Setup(c => c.DownloadHierarchy(0, It.IsAny<SlugNameVersion>(), It.IsAny<bool>())).ReturnsAsync((DownloadHierarchyResult)null);
            var vm = Loaded();
            Select(vm, "Box Frame");

            foreach (var import in new[] { vm.ImportAsClusterCommand, vm.ImportAsHopsCommand, vm.ImportAsSnippetCommand, vm.DownloadAndOpenCommand })
            {
                import.Execute(null);
                Assert.True(vm.CloseEnabled);
                Assert.True(vm.ImportAsClusterEnabled && vm.ImportAsHopsEnabled && vm.ImportAsSnippetEnabled && vm.DownloadAndOpenEnabled);
            }
        }

        [Fact]
        public async Task ChangeMaintainer_MovesTheRowToTheNewMaintainer()
        {
            team.Setup(l => l.UpdateMaintainer("box-frame", ContentFormat.GhFile, "bo")).ReturnsAsync(true);
            var vm = Loaded();
            var row = Select(vm, "Box Frame");
            Assert.True(vm.ChangeMaintainerEnabled);
            // Lists the other people at the row's location by name with their logins: the author
            // from authoring info and bo, but not the current maintainer.
            var collaborators = vm.OtherCollaboratorsLoginsByName(row.LocationIndex);
            Assert.Equal(new[] { "Al Author", "Bo Builder" }, collaborators.Keys.OrderBy(k => k));
            Assert.Equal("bo", collaborators["Bo Builder"]);

            // A maintainer change that the location refuses leaves the maintainer list and the row
            // unchanged.
            team.Setup(l => l.UpdateMaintainer("box-frame", ContentFormat.GhFile, "al")).ReturnsAsync(false);
            await vm.ChangeMaintainer(row.LocationIndex, "Al Author");
            Assert.Equal(new[] { "(any)", "Bo Builder", "Me Myself" }, vm.RepoMaintainers);
            Assert.Equal("Al Author / Me Myself", vm.SearchResults.Single(r => r.Name == "Box Frame").AuthorMaintainer);

            await vm.ChangeMaintainer(row.LocationIndex, "Bo Builder");

            team.Verify(l => l.UpdateMaintainer("box-frame", ContentFormat.GhFile, "bo"));
            vm.CurrentMaintainer = "Bo Builder";
            // After the change, the Bo Builder filter finds Box Frame as well as Boxes, and the Me
            // Myself filter keeps only Script Tool.
            Assert.Equal(new[] { "Box Frame", "Boxes" }, Names(vm));
            vm.CurrentMaintainer = "Me Myself";
            Assert.Equal(new[] { "Script Tool" }, Names(vm));
        }

        [Fact]
        public async Task RemoveDefinition_HidesTheSlugAndRaisesDefinitionRemoved()
        {
            team.Setup(l => l.RemoveDefinition("box-frame")).ReturnsAsync(true);
            // Adds a second Box Frame row, version 1 in the other location, so the slug appears at
            // both indexes.
            library.Add(Tuple.Create(Md("Box Frame", "box-frame", 1, ContentFormat.GhFile, "bo"), 1));
            var vm = Loaded();
            Assert.Equal(2, vm.SearchResults.Count(r => r.Slug == "box-frame"));
            var row = vm.SearchResults.Single(r => r.Slug == "box-frame" && r.LocationIndex == 0);
            vm.SelectedSearchResult = row;
            Assert.True(vm.RemoveDefinitionEnabled);
            UpdateRemoveEventArgs removed = null;
            vm.DefinitionRemoved += (s, e) => removed = (UpdateRemoveEventArgs)e;

            await vm.RemoveDefinition(row.LocationIndex, row.Slug);

            // The removed revision comes from the selected team row, version 2. Afterwards both
            // box-frame rows are hidden, not just the removed one, and the selection is cleared.
            Assert.Equal("box-frame", removed.Removed.Slug);
            Assert.Equal(2, removed.Removed.Version);
            Assert.Null(vm.SelectedSearchResult);
            Assert.Equal(new[] { "Boxes", "Script Tool" }, Names(vm));
        }
    }

    public class ChangeOwnerViewModelTests
    {
        [Fact]
        public void SetIsEnabledOnlyForAKnownCollaboratorAndGivesItsLogin()
        {
            // Candidates map display names to logins, and only a name present in the map enables
            // the set button.
            var vm = new ChangeOwnerViewModel("Box Frame", "Me Myself", new Dictionary<string, string> { { "Bo Builder", "bo" }, { "Cy Coder", "cy" } });
            var changes = Fakes.Changes(vm);
            bool? closedWith = null;
            vm.CloseAction = r => closedWith = r;
            Assert.Equal(new[] { "Bo Builder", "Cy Coder" }, vm.RepoNewMaintainers);

            vm.CurrentNewMaintainer = "Nobody";
            Assert.False(vm.NewMaintainerEnabled);
            vm.CurrentNewMaintainer = "Bo Builder";
            // Going from a valid name back to null disables the button again.
            vm.CurrentNewMaintainer = null;
            Assert.False(vm.NewMaintainerEnabled);

            vm.CurrentNewMaintainer = "Cy Coder";
            Assert.True(vm.NewMaintainerEnabled);
            Assert.Equal("cy", vm.NewMaintainerLogin);
            // Choosing a maintainer is expected to fill and announce a warning that names that
            // person.
            Assert.Contains("Warning", changes);
            Assert.StartsWith("Attention: if you set Cy Coder as the new maintainer", vm.Warning);

            vm.SetNewMaintainerCommand.Execute(null);
            Assert.True(closedWith);
            // The close action receives true when the new maintainer is set and false on cancel.
            vm.CancelCommand.Execute(null);
            Assert.False(closedWith);
        }
    }
}
