/*
 * Builds the Moq fakes the UI tests share and records the property names a view model announces.
 * Context and Manager give fixed answers. Location keeps its access in a captured local, so
 * requesting connection info changes what StorageAccessType returns afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DefinitionLibrary.Shared;
using Moq;

namespace DefinitionLibrary.Tests
{
    /// <summary>
    /// Builders for the objects the plug-in hands in, and a recorder of PropertyChanged names.
    /// </summary>
    static class Fakes
    {
        public static Mock<IAuthenticationContext> Context(string type = "GitHub", string clientId = "client", AuthState state = AuthState.Authenticated, string login = "me")
        {
            var context = new Mock<IAuthenticationContext>();
            context.Setup(c => c.AuthenticationContextType).Returns(type);
            context.Setup(c => c.ClientId).Returns(clientId);
            context.Setup(c => c.State).Returns(state);
            // The display name equals the login, so a view model that shows names will show the
            // login here.
            context.Setup(c => c.UserInfo).Returns(new UserInfo { Login = login, Name = login });
            return context;
        }

        /// <summary>
        /// A location whose access is looked up by GetConnectionInfoForCurrentUser: it starts
        /// NotYetSet and becomes the given access.
        /// </summary>
        public static Mock<IRemoteStorageLocation> Location(string id, StorageAccessType access = StorageAccessType.Write, string label = null)
        {
            var current = StorageAccessType.NotYetSet;
            var location = new Mock<IRemoteStorageLocation>();
            location.Setup(l => l.LocationId).Returns(id);
            location.Setup(l => l.Label).Returns(label ?? id);
            // A lambda is used so that each read sees the captured value as it is at that moment,
            // not as it was at setup time.
            location.Setup(l => l.StorageAccessType).Returns(() => current);
            location.Setup(l => l.GetConnectionInfoForCurrentUser()).Returns(() => { current = access; return Task.CompletedTask; });
            return location;
        }

        public static Mock<IRemoteStorageManager> Manager(params IAuthenticationContext[] contexts)
        {
            var rsm = new Mock<IRemoteStorageManager>();
            rsm.Setup(r => r.AuthenticationContexts).Returns(new List<IAuthenticationContext>(contexts));
            // Every context gets an empty location list by default. A test's later, more specific
            // setup for one context takes precedence, because Moq uses the latest matching setup.
            rsm.Setup(r => r.GetRemoteStorageLocations(It.IsAny<IAuthenticationContext>())).Returns(new List<IRemoteStorageLocation>());
            return rsm;
        }

        public static List<string> Changes(INotifyPropertyChanged viewModel)
        {
            var names = new List<string>();
            viewModel.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }
    }
}
