using System.Linq;
using Brarovo.CashServer.Services;
using Xunit;

namespace JalneLio.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StartupPingShowsOnlineInTheStatusBar()
        {
            using (TestFront.Start())
            {
                TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any());
                var item = ServiceFactory.Instance.StatusBar.Items.Single();
                Assert.Equal("Solvonor: online", item.Text);
                Assert.False(item.HasProblem);
            }
        }
    }
}
