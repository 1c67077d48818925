using System.Linq;
using Xunit;

namespace FenroVik.Tests
{
    public class BuildTests
    {
        [Fact]
        public void TheProgramCarriesItsWindowIconAndWorker()
        {
            var names = typeof(BackupEngine).Assembly.GetManifestResourceNames();
            Assert.Contains("FenroVik.App.xaml", names);
            Assert.Contains("FenroVik.Icon.png", names);
            Assert.Contains("FenroVik.BackupWorker.exe", names);
        }
    }
}
