using System.Linq;
using Xunit;

// LocalData.Root, BackupTasks.Root and FENROVIK_GOOGLE_ENDPOINT are process-wide, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
