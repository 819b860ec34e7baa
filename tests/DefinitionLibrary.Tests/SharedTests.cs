/*
 * Tests the shared helpers: string and dictionary extensions, slug and path checks, URL
 * comparison, repository URL parsing, the list comparer, and Settings serialisation and saving.
 * Most tests are plain input and output checks. SettingsTests writes settings.json, so it uses
 * TempAppData and joins the "AppData" collection, which keeps it from running in parallel with
 * other tests that redirect the same environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DefinitionLibrary.Shared;
using Moq;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void Eq_IgnoresCaseAndHandlesNull()
        {
            // Comparison ignores case only: two nulls are equal, null differs from text, and a
            // trailing space makes strings differ.
            Assert.True("GitHub".Eq("github"));
            Assert.True(Extensions.Eq(null, null));
            Assert.False("GitHub".Eq(null));
            Assert.False("GitHub".Eq("GitHub "));
        }

        [Fact]
        public void ToSlug_LowersAndJoinsWordsWithSingleHyphens()
        {
            // Leading spaces and punctuation are dropped and every run of separators becomes one
            // hyphen: "  My Cluster (v2)!" gives "my-cluster-v2", and "A--_--B" gives "a-b".
            Assert.Equal("my-cluster-v2", "  My Cluster (v2)!".ToSlug());
            Assert.Equal("a-b", "A--_--B".ToSlug());
        }

        [Fact]
        public void Upsert_ReplacesValueOrAddsToSet()
        {
            var names = new Dictionary<string, string> { { "al", "Al" } };
            // For a plain dictionary Upsert overwrites an existing key or adds a new one; for a
            // dictionary of sets it creates the set on first use and adds to it, so the repeated 1
            // is stored once.
            names.Upsert("al", "Alan");
            names.Upsert("bo", "Bo");
            Assert.Equal("Alan", names["al"]);
            Assert.Equal("Bo", names["bo"]);

            var sets = new Dictionary<string, HashSet<int>>();
            sets.Upsert("tag", 1);
            sets.Upsert("tag", 2);
            sets.Upsert("tag", 1);
            Assert.Equal(new[] { 1, 2 }, sets["tag"].OrderBy(i => i));
        }

        [Fact]
        public void Concat_AppendsOneItem()
        {
            // Concat takes a single item here, not a sequence, and appends it at the end.
            Assert.Equal(new[] { "a", "b" }, new[] { "a" }.Concat("b"));
        }

        [Fact]
        public void GetDistinct_DropsListsWithSameContentKeepingOrder()
        {
            // Lists count as equal only with the same items in the same order, so the second
            // "A","B" is dropped while "B","A" stays, and first occurrences keep their positions.
            var lists = new List<List<string>> { new List<string> { "A", "B" }, new List<string> { "C" }, new List<string> { "A", "B" }, new List<string> { "B", "A" } };
            var distinct = lists.GetDistinct().ToList();
            Assert.Equal(3, distinct.Count);
            Assert.Equal(new[] { "A", "B" }, distinct[0]);
            Assert.Equal(new[] { "C" }, distinct[1]);
            Assert.Equal(new[] { "B", "A" }, distinct[2]);
        }

        [Fact]
        public void RemoveMultipleInstancesInSameDocuments_KeepsFirstNodePerDocument()
        {
            var docA = Mock.Of<IDocumentNode>();
            var docB = Mock.Of<IDocumentNode>();
            var a1 = Mock.Of<IContainerNode>(n => n.ParentDocumentNode == docA);
            var b1 = Mock.Of<IContainerNode>(n => n.ParentDocumentNode == docB);
            var a2 = Mock.Of<IContainerNode>(n => n.ParentDocumentNode == docA);

            // The null node is dropped and a2 is dropped because a1 already came from docA; the
            // remaining nodes keep their input order.
            var kept = new[] { a1, null, b1, a2 }.RemoveMultipleInstancesInSameDocuments();

            Assert.Equal(new[] { a1, b1 }, kept);
        }

        [Fact]
        public void IsLocalOrNetworkPath_AcceptsDrivesAndSharesOnly()
        {
            // Drive-rooted and UNC paths pass; URLs and relative paths do not.
            Assert.True(@"C:\Users\me".IsLocalOrNetworkPath());
            Assert.True(@"\\server\share\lib".IsLocalOrNetworkPath());
            Assert.False("https://github.com/owner/repo".IsLocalOrNetworkPath());
            Assert.False(@"relative\path".IsLocalOrNetworkPath());
        }

        [Fact]
        public void ToEncodedJsonString_IsBase64OfTheRevisionJson()
        {
            var revision = new Revision { Name = "Box", Slug = "box", Version = 3, Url = "https://github.com/o/r" };
            // The encoded string must decode from Base64 to UTF-8 JSON that reads back as the same
            // revision.
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(revision.ToEncodedJsonString()));
            var back = json.DeserialiseSettingsFromJson<Revision>();
            Assert.Equal("box", back.Slug);
            Assert.Equal(3, back.Version);
        }
    }

    public class UrlComparerTests
    {
        [Fact]
        public void AreUrlsEqual_IgnoresCaseSpacesAndTrailingSlash()
        {
            // Case, surrounding spaces and a trailing slash are ignored; two nulls match, null
            // does not match a URL, and a longer repository name is a different URL.
            Assert.True(UrlComparer.AreUrlsEqual("https://github.com/Owner/Repo/", " https://github.com/owner/repo"));
            Assert.True(UrlComparer.AreUrlsEqual(null, null));
            Assert.False(UrlComparer.AreUrlsEqual("https://github.com/owner/repo", null));
            Assert.False(UrlComparer.AreUrlsEqual("https://github.com/owner/repo", "https://github.com/owner/repo2"));
        }
    }

    public class HelperTests
    {
        [Fact]
        public void ParseRepoUrl_GivesOwnerAndRepositoryOfGitHubUrlsAndLastTwoSegmentsOfOthers()
        {
            // GitHub URLs yield owner and repository with ".git" and any path after the repository
            // removed; other URLs and UNC paths yield their last two segments, ignoring a trailing
            // slash.
            Assert.Equal(Tuple.Create("owner", "repo"), Helper.ParseRepoUrl("https://github.com/owner/repo.git"));
            Assert.Equal(Tuple.Create("owner", "repo"), Helper.ParseRepoUrl("https://github.com/owner/repo/tree/main/folder"));
            Assert.Equal(Tuple.Create("Shared Documents", "lib"), Helper.ParseRepoUrl("https://contoso.sharepoint.com/sites/team/Shared Documents/lib/"));
            Assert.Equal(Tuple.Create("team", "definitions"), Helper.ParseRepoUrl(@"\\server\share\team\definitions"));
        }

        [Fact]
        public void RunOnUiThread_RunsAtOnceWithoutApplication()
        {
            var ran = false;
            // No UI application exists in the test process, and the flag must already be set when
            // the call returns.
            Helper.RunOnUiThread(() => ran = true, true);
            Assert.True(ran);
        }
    }

    public class MultiLevelComparerTests
    {
        [Fact]
        public void Compare_ElementByElementThenShorterFirst()
        {
            var comparer = new MultiLevelComparer();
            // Elements are compared in order and the first difference decides, so "a","z" sorts
            // before "b"; a prefix sorts before the longer list, null comes before any list, and
            // an array equals a list with the same items.
            Assert.True(comparer.Compare(new[] { "a", "z" }, new[] { "b" }) < 0);
            Assert.True(comparer.Compare(new[] { "a" }, new[] { "a", "b" }) < 0);
            Assert.True(comparer.Compare(null, new[] { "a" }) < 0);
            Assert.Equal(0, comparer.Compare(new[] { "a" }, new List<string> { "a" }));
        }
    }

    [Collection("AppData")]
    public class SettingsTests
    {
        /// <summary>
        /// One sample with a download folder, a tracking ID and one labelled GitHub connection
        /// group with a single location.
        /// </summary>
        static Settings Sample() => new Settings
        {
            DefaultDownloadDirectory = @"C:\downloads",
            TrackingId = "G-ABCDEFGHIJ",
            ConnectionGroups = new List<ConnectionGroupSettings>
            {
                new ConnectionGroupSettings { ContextType = "GitHub", ClientId = "id", Label = "Team", LocationIds = new List<string> { "https://github.com/o/r" } }
            }
        };

        [Fact]
        public void ShareableCode_RoundTripsAndAppliesOnlyTheShareablePart()
        {
            // Round-trips the shareable settings through JSON: compute settings survive, the
            // download folder is not carried, and ApplyTo copies the tracking ID and connection
            // groups into local settings while those keep their own download and log folders.
            var shareable = new SettingsForShareableCode(Sample()) { RhinoComputeUrls = new List<string> { "http://localhost:6500" }, RhinoComputeApiKey = "key", RhinoComputeTimeoutSeconds = 30, RhinoComputeMaxConcurrentRequests = 4 };

            var back = shareable.SerialiseSettingsToJson().DeserialiseSettingsFromJson<SettingsForShareableCode>();
            Assert.Equal(new[] { "http://localhost:6500" }, back.RhinoComputeUrls);
            Assert.Equal("key", back.RhinoComputeApiKey);
            Assert.Equal(30, back.RhinoComputeTimeoutSeconds);
            Assert.Equal(4, back.RhinoComputeMaxConcurrentRequests);
            Assert.Null(back.DefaultDownloadDirectory);

            var mine = new Settings { DefaultDownloadDirectory = @"D:\mine", LogDirectory = @"D:\logs" };
            back.ApplyTo(mine);
            Assert.Equal("G-ABCDEFGHIJ", mine.TrackingId);
            Assert.Equal("https://github.com/o/r", mine.ConnectionGroups.Single().LocationIds.Single());
            Assert.Equal("Team", mine.ConnectionGroups.Single().Label);
            Assert.Equal(@"D:\mine", mine.DefaultDownloadDirectory);
            Assert.Equal(@"D:\logs", mine.LogDirectory);
        }

        [Fact]
        public void SaveSettings_WritesTheJsonFileInTheAppDataFolder()
        {
            using (new TempAppData())
            {
                // SaveSettings must write settings.json into Settings.AppDataFolder, here the
                // temporary folder set by TempAppData.
                Helper.SaveSettings(Sample());

                var saved = File.ReadAllText(Path.Combine(Settings.AppDataFolder, "settings.json")).DeserialiseSettingsFromJson<Settings>();
                Assert.Equal(@"C:\downloads", saved.DefaultDownloadDirectory);
                Assert.Equal("id", saved.ConnectionGroups.Single().ClientId);
            }
        }
    }
}
