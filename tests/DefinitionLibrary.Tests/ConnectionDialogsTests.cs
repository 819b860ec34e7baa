/*
 * Exercises the connection dialogs' view models against the Moq fakes built by Fakes. Each test
 * drives a view model only through its public commands, properties and events, then checks the
 * texts, flags and callbacks it exposes. Location checks and discovery rely on a fake location's
 * access turning from NotYetSet to its given value once connection info is requested.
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
    public class ConnectionGroupViewModelTests
    {
        [Fact]
        public void Locations_AreReReadFromTheManagerAfterAddAndRemove()
        {
            var context = Fakes.Context().Object;
            var rsm = Fakes.Manager(context);
            var location = Fakes.Location("https://github.com/o/r").Object;
            var stored = new List<IRemoteStorageLocation>();
            // Hands back a fresh copy of the backing list on every call. The group therefore sees
            // whatever Add and RemoveLocation have left in it, and a list it already holds does
            // not change underneath it.
            rsm.Setup(r => r.GetRemoteStorageLocations(context)).Returns(() => new List<IRemoteStorageLocation>(stored));
            rsm.Setup(r => r.Add(context, It.IsAny<IRemoteStorageLocation[]>())).Callback<IAuthenticationContext, IRemoteStorageLocation[]>((c, l) => stored.AddRange(l));
            // Together with the Add callback this makes the mock behave like a store, so the
            // group's Locations change only if it re-reads them from the manager after each call.
            rsm.Setup(r => r.RemoveLocation(context, It.IsAny<IRemoteStorageLocation[]>())).Callback<IAuthenticationContext, IRemoteStorageLocation[]>((c, l) => stored.RemoveAll(l.Contains));
            var group = new ConnectionGroupViewModel(rsm.Object, context, null, "Team");
            var changes = Fakes.Changes(group);
            // The summary uses the singular for exactly one location: 0 gives "0 locations", 1
            // gives "1 location".
            Assert.Equal("0 locations", group.LocationsSummaryText);

            group.AddNewConnections(location);
            Assert.Same(location, Assert.Single(group.Locations));
            Assert.Equal("1 location", group.LocationsSummaryText);

            // Dropping the notifications from the add means the check below can only pass if the
            // removal itself announced the new summary text.
            changes.Clear();
            group.RemoveConnection(location);
            Assert.Empty(group.Locations);
            Assert.Equal("0 locations", group.LocationsSummaryText);
            Assert.Contains(nameof(ConnectionGroupViewModel.LocationsSummaryText), changes);
        }

        [Fact]
        public void Authenticate_RefreshesTheButtonTextAfterTheSignIn()
        {
            // Kept as a Mock rather than its Object so that the sign-in handler below can change
            // State afterwards.
            var context = Fakes.Context(state: AuthState.NotAuthenticated);
            var group = new ConnectionGroupViewModel(Fakes.Manager(context.Object).Object, context.Object, null);
            // Stands in for the sign-in. After the handler runs, State reads Authenticated, and
            // the button text is expected to change from "Authenticate" to "Reset" along with a
            // PropertyChanged for it.
            group.OnAuthenticate += (s, e) => context.Setup(c => c.State).Returns(AuthState.Authenticated);
            var changes = Fakes.Changes(group);
            Assert.Equal("Authenticate", group.AuthenticationButtonText);

            group.AuthenticateCommand.Execute(null);

            context.Verify(c => c.ResetAuth());
            Assert.Contains(nameof(ConnectionGroupViewModel.AuthenticationButtonText), changes);
            Assert.Equal("Reset", group.AuthenticationButtonText);
        }

        [Fact]
        public void LocationLabel_IsStoredByTheManager()
        {
            var context = Fakes.Context().Object;
            var rsm = Fakes.Manager(context);
            var group = new ConnectionGroupViewModel(rsm.Object, context, null);

            group.LocationLabel = "Design team";

            rsm.Verify(r => r.SetLabel(context, "Design team"));
        }

        [Fact]
        public void DisplayClientId_ShowsPatDefaultOrTheId()
        {
            var context = Fakes.Context(clientId: "abc", login: "ana");
            var group = new ConnectionGroupViewModel(Fakes.Manager().Object, context.Object, null);
            Assert.Equal("Client ID", group.DisplayClientIdLabel);
            Assert.Equal("abc", group.DisplayClientId);

            // The default client id differs from "abc" only in case, yet the display switches to
            // "(Default)", so the comparison ignores case.
            context.Setup(c => c.DefaultClientId).Returns("ABC");
            Assert.Equal("(Default)", group.DisplayClientId);

            // With UsePat set, the label becomes "Auth Method" and the text names the login. It is
            // marked read-only until PatHasWriteAccess is true.
            context.Setup(c => c.UsePat).Returns(true);
            Assert.Equal("Auth Method", group.DisplayClientIdLabel);
            Assert.Equal("PAT (read-only) — ana", group.DisplayClientId);
            context.Setup(c => c.PatHasWriteAccess).Returns(true);
            Assert.Equal("PAT — ana", group.DisplayClientId);
        }
    }

    public class AddLocationViewModelTests
    {
        static AddLocationViewModel Checked(IRemoteStorageLocation created, string url = "https://github.com/o/r")
        {
            // The factory builds a location only for this exact URL entered by hand (discovered
            // false). Any other call gets null, which the last test uses to reach the no-location
            // path.
            var vm = new AddLocationViewModel(Fakes.Context().Object, (c, u, discovered) => u == url && !discovered ? created : null, "URL", null, null);
            vm.ReviewCanCheck(url);
            Assert.True(vm.CanCheck);
            // The faked tasks are already complete, so the tests read the check's outcome as soon
            // as Execute returns.
            vm.CheckCommand.Execute(null);
            return vm;
        }

        [Fact]
        public void Check_ResolvedAndAccessibleCanBeConfirmed()
        {
            // The resolved id has an upper-case owner and repository while the entered URL is
            // lower case. The status still says "Successfully checked" with the entered URL, so
            // ids that differ only in case count as the same location.
            var location = Fakes.Location("https://github.com/O/R");
            location.Setup(l => l.ResolveUrl()).ReturnsAsync(Tuple.Create(true, (string)null));

            var vm = Checked(location.Object);

            Assert.True(vm.CanConfirm);
            Assert.Equal("Successfully checked https://github.com/o/r", vm.CheckStatusText);
            IRemoteStorageLocation confirmed = null;
            vm.OnConfirm += l => confirmed = l;
            vm.ConfirmCommand.Execute(null);
            Assert.Same(location.Object, confirmed);

            // Editing the URL after a successful check is expected to withdraw the confirmation.
            vm.ReviewCanCheck("https://github.com/o/other");
            Assert.False(vm.CanConfirm);
        }

        [Fact]
        public void Check_ReportsOtherCanonicalForm()
        {
            // An id that differs from the entered URL by more than case yields the "resolved to"
            // message, which names the id.
            var location = Fakes.Location("https://github.com/o/renamed");
            location.Setup(l => l.ResolveUrl()).ReturnsAsync(Tuple.Create(true, (string)null));

            Assert.Equal("Successfully resolved to https://github.com/o/renamed", Checked(location.Object).CheckStatusText);
        }

        [Fact]
        public void Check_ResolvedButInaccessibleCannotBeConfirmed()
        {
            var location = Fakes.Location("https://github.com/o/r", StorageAccessType.NoAccess);
            location.Setup(l => l.ResolveUrl()).ReturnsAsync(Tuple.Create(true, (string)null));

            var vm = Checked(location.Object);

            Assert.False(vm.CanConfirm);
            Assert.Equal("Resolved to https://github.com/o/r but this was found to be inaccessible", vm.CheckStatusText);
        }

        [Fact]
        public void Check_ShowsTheResolutionError()
        {
            var location = Fakes.Location(null);
            location.Setup(l => l.ResolveUrl()).ReturnsAsync(Tuple.Create(false, "Repository not found"));

            var vm = Checked(location.Object);

            Assert.False(vm.CanConfirm);
            Assert.Equal("Repository not found", vm.CheckStatusText);
        }

        [Fact]
        public void Check_WithoutLocationFromTheFactory()
        {
            // Passing null as the created location makes the factory return null, which reaches
            // the generic failure text.
            var vm = Checked(null);

            Assert.False(vm.CanConfirm);
            Assert.Equal("Unable to perform check. Please consult the logs for more information", vm.CheckStatusText);
        }
    }

    public class DiscoverLocationsViewModelTests
    {
        static IDiscoveredLocation Discovered(string url) => Mock.Of<IDiscoveredLocation>(d => d.Url == url);

        static DiscoverLocationsViewModel Loaded(Func<string, IRemoteStorageLocation> create, params string[] urls)
        {
            var context = Fakes.Context();
            context.Setup(c => c.DiscoverLocations()).ReturnsAsync(urls.Select(Discovered).ToList());
            // The factory builds only locations flagged as discovered, and the used-URL callback
            // reports one location as already connected.
            var vm = new DiscoverLocationsViewModel(context.Object, (c, url, discovered) => discovered ? create(url) : null, "GitHub repository URL", null,
                () => new List<string> { "https://github.com/o/used" }, null);
            vm.Load().Wait();
            return vm;
        }

        [Fact]
        public void Load_LeavesOutUrlsAlreadyUsed()
        {
            // The used URL is given with different case and a trailing slash yet is still left
            // out, so discovered URLs are normalised before they are compared with those in use.
            var vm = Loaded(null, "https://GitHub.com/o/used/", "https://github.com/o/new");

            Assert.Equal("https://github.com/o/new", Assert.Single(vm.DiscoveredLocations).Url);
            Assert.Equal("Found 1 new available locations", vm.DiscoveryStatusStr);
        }

        [Fact]
        public void Confirm_ReportsInaccessiblePicksAndConfirmsNothing()
        {
            // Each location's label is "Repo " plus the URL's last character, and the one ending
            // in b resolves to NoAccess.
            var vm = Loaded(url => Fakes.Location(url, url.EndsWith("b") ? StorageAccessType.NoAccess : StorageAccessType.Read, "Repo " + url.Last()).Object,
                "https://github.com/o/a", "https://github.com/o/b");
            var confirmed = false;
            vm.OnConfirm += l => confirmed = true;

            foreach (var d in vm.DiscoveredLocations) vm.SelectedLocations.Add(d);
            vm.ConfirmCommand.Execute(null);

            Assert.False(confirmed);
            // The status names the inaccessible pick by its label, and OnConfirm is not raised
            // while a pick is inaccessible.
            Assert.Equal("Repo b was found to be inaccessible. Please de-select and try again", vm.DiscoveryStatusStr);
        }

        [Fact]
        public void Confirm_HandsOnAccessiblePicks()
        {
            var vm = Loaded(url => Fakes.Location(url, StorageAccessType.Write).Object, "https://github.com/o/a", "https://github.com/o/b");
            List<IRemoteStorageLocation> confirmed = null;
            vm.OnConfirm += l => confirmed = l;

            vm.SelectedLocations.Add(vm.DiscoveredLocations[1]);
            vm.ConfirmCommand.Execute(null);

            Assert.Equal("https://github.com/o/b", Assert.Single(confirmed).LocationId);
        }
    }
}
