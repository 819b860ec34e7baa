/*
 * Checks that running the about view model's close command raises its Close event exactly once,
 * counting the handler's calls in a captured local.
 */
using DefinitionLibrary.UI;
using Xunit;

namespace DefinitionLibrary.Tests
{
    public class AboutViewModelTests
    {
        [Fact]
        public void CloseCommand_ClosesTheWindow()
        {
            var vm = new AboutViewModel("Definition Library", "1.2.0", "Shares definitions", "Ana", "ana@example.com", "Docs:", "https://example.com/docs");
            var closed = 0;
            vm.Close += () => closed++;

            vm.CloseCommand.Execute(null);

            Assert.Equal(1, closed);
        }
    }
}
