/*
 * Tests SettingsViewModel against a mocked remote storage manager: grouping and labelling of
 * connections, tracking ID checks, when closing saves, the compressed shareable code and the
 * factories it exposes. Tests that write settings.json wrap their work in TempAppData, which
 * points XDG_CONFIG_HOME at a throwaway folder. The class joins the "AppData" collection so xUnit
 * does not run it in parallel with other tests that change that process-wide variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Moq;
using Xunit;

namespace DefinitionLibrary.Tests
{
    [Collection("AppData")]
    public class SettingsViewModelTests
    {
        /// <summary>
        /// Supplies a fresh Settings unless one is given, so a test can inspect the same instance
        /// the view model edits; the remaining constructor arguments are left at null, false or 0.
        /// </summary>
        static SettingsViewModel ViewModel(Mock<IRemoteStorageManager> rsm, Settings settings = null) =>
            new SettingsViewModel(rsm.Object, settings ?? new Settings(), null, false, null, null, 0, 0, null, null);

        /// <summary>
        /// The file the tests expect the view model to save, looked up under the folder TempAppData
        /// redirects.
        /// </summary>
        static string SavedFile => Path.Combine(Settings.AppDataFolder, "settings.json");

        [Fact]
        public void ConnGroups_ListTheManagersContextsByTypeThenClientId()
        {
            // Contexts are given as GitHub/b, File/null, GitHub/a and must come back ordered by
            // type then client ID: File first, then a before b.
            var rsm = Fakes.Manager(Fakes.Context("GitHub", "b").Object, Fakes.Context("File", null).Object, Fakes.Context("GitHub", "a").Object);
            // Each label echoes the client ID, so "label a" confirms the label belongs to the
            // GitHub/a group at index 1.
            rsm.Setup(r => r.GetLabel(It.IsAny<IAuthenticationContext>())).Returns<IAuthenticationContext>(c => "label " + c.ClientId);

            var groups = ViewModel(rsm).ConnGroups;

            Assert.Equal(new[] { "File", "GitHub", "GitHub" }, groups.Select(g => g.GroupType));
            Assert.Equal(new[] { null, "a", "b" }, groups.Select(g => g.ClientId));
            Assert.Equal("label a", groups[1].LocationLabel);
        }

        [Theory]
        [InlineData("InstrumentationKey=1b2f9f1c-0d4e-4b8a-9c3e-2f5d6a7b8c9d;IngestionEndpoint=https://in.example.com/", "Valid ID")]
        [InlineData("UA-123456789-1", "UA is not supported yet")]
        [InlineData("G-ABCDEFGHIJ", "GA4 is not supported yet")]
        public void TrackingId_RecognisedIdIsKeptAndSaved(string id, string explanation)
        {
            using (new TempAppData())
            {
                var rsm = Fakes.Manager();
                var settings = new Settings();
                var vm = ViewModel(rsm, settings);

                // A recognised ID is copied into Settings, the manager applies its contexts and
                // locations to them and the file is written before any close, so the close text
                // becomes "Save and Close".
                vm.TrackingId = id;

                Assert.Equal(explanation, vm.TrackingIdExplanation);
                Assert.Equal(id, settings.TrackingId);
                Assert.Equal("Save and Close", vm.CloseButtonText);
                rsm.Verify(r => r.ApplyAuthContextsAndLocationsToSettings(settings));
                Assert.Equal(id, File.ReadAllText(SavedFile).DeserialiseSettingsFromJson<Settings>().TrackingId);
            }
        }

        [Fact]
        public void TrackingId_InvalidIdIsShownButNotKept()
        {
            using (new TempAppData())
            {
                var settings = new Settings { TrackingId = "G-ABCDEFGHIJ" };
                var vm = ViewModel(Fakes.Manager(), settings);
                Assert.Equal("G-ABCDEFGHIJ", vm.TrackingId);

                // An invalid ID is still shown with its explanation, but Settings keeps the
                // earlier ID, nothing is saved and the close button still reads "Close".
                vm.TrackingId = "not an id";

                Assert.Equal("Invalid ID", vm.TrackingIdExplanation);
                Assert.Equal("G-ABCDEFGHIJ", settings.TrackingId);
                Assert.Equal("Close", vm.CloseButtonText);
                Assert.False(File.Exists(SavedFile));
            }
        }

        [Fact]
        public void Close_SavesOnlyWhenAltered()
        {
            using (new TempAppData())
            {
                var rsm = Fakes.Manager();
                var vm = ViewModel(rsm);
                var confirmed = new List<bool>();
                // OnConfirm reports whether the close saved: false for the first, unaltered close
                // and true after AllowBasicTelemetry changes, which the saved file carries as
                // TrackingConsent.
                vm.OnConfirm += confirmed.Add;

                vm.CloseCommand.Execute(null);
                Assert.False(File.Exists(SavedFile));

                vm.AllowBasicTelemetry = true;
                Assert.Equal("Save and Close", vm.CloseButtonText);
                vm.CloseCommand.Execute(null);

                Assert.Equal(new[] { false, true }, confirmed);
                Assert.True(File.ReadAllText(SavedFile).DeserialiseSettingsFromJson<Settings>().TrackingConsent);
            }
        }

        [Fact]
        public void ShareableCode_ReadsBackWhatWasCopied()
        {
            var vm = ViewModel(Fakes.Manager());
            var shareable = new SettingsForShareableCode(new Settings { TrackingId = "G-ABCDEFGHIJ" }) { RhinoComputeUrls = new List<string> { "http://localhost:6500" } };

            // ToCompressedBase64Json and ShareableCodeToSettings must invert each other for the
            // tracking ID and the compute URLs.
            var back = SettingsViewModel.ShareableCodeToSettings(vm.ToCompressedBase64Json(shareable));

            Assert.Equal("G-ABCDEFGHIJ", back.TrackingId);
            Assert.Equal(new[] { "http://localhost:6500" }, back.RhinoComputeUrls);
        }

        [Fact]
        public void ShareableCode_RejectsTextThatIsNotBase64OrNotGzip()
        {
            // Text that is not valid Base64 must fail with FormatException; valid Base64 of plain
            // JSON that was never gzipped must fail while decompressing.
            Assert.Throws<FormatException>(() => SettingsViewModel.ShareableCodeToSettings("not base64!"));
            var notGzip = Record.Exception(() => SettingsViewModel.ShareableCodeToSettings(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"TrackingId\":\"x\"}"))));
            // .NET Framework reports bad gzip data as InvalidDataException; Mono's GZipStream as IOException.
            Assert.True(notGzip is InvalidDataException || (Type.GetType("Mono.Runtime") != null && notGzip is IOException), notGzip?.ToString());
        }

        [Fact]
        public void Groups_AreAddedAndRemovedThroughTheManager()
        {
            var rsm = Fakes.Manager();
            var vm = ViewModel(rsm);
            var context = Fakes.Context("GitHub", "id").Object;

            // Adding a group registers the context with the manager with no locations, labels it
            // and marks the settings as altered.
            vm.AddNewGroup(context, "Team");

            rsm.Verify(r => r.Add(context, It.Is<IRemoteStorageLocation[]>(a => a.Length == 0)));
            rsm.Verify(r => r.SetLabel(context, "Team"));
            var group = Assert.Single(vm.ConnGroups);
            Assert.Equal("Team", group.LocationLabel);
            Assert.Equal("Save and Close", vm.CloseButtonText);

            // The group's Remove button calls back the view model after the user confirms.
            var removeGroup = (Action<ConnectionGroupViewModel, IAuthenticationContext>)typeof(ConnectionGroupViewModel)
                .GetField("removeGroupCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(group);
            // Invoking the private callback directly skips the confirmation; the field is found by
            // name, so renaming it breaks this test.
            removeGroup(group, context);

            Assert.Empty(vm.ConnGroups);
            rsm.Verify(r => r.RemoveAuthenticationContext(context));
        }

        [Fact]
        public void Factories_AreTheManagers()
        {
            var rsm = Fakes.Manager();
            var context = Fakes.Context().Object;
            var location = Fakes.Location("https://github.com/o/r").Object;
            // The view model's factory functions must hand back exactly the manager's objects,
            // which Assert.Same checks by reference.
            rsm.Setup(r => r.CreateAuthenticationContext("GitHubContext", null, null, null)).Returns(context);
            rsm.Setup(r => r.CreateLocation(context, "https://github.com/o/r", false)).Returns(location);
            var vm = ViewModel(rsm);

            Assert.Same(context, vm.AuthContextFactoryFn("GitHubContext", null, null, null));
            Assert.Same(location, vm.LocationFactoryFn(context, "https://github.com/o/r", false));
        }
    }
}
