/*
 * Checks that the built assembly embeds its window markup, icon and worker executable. It also
 * checks that every element and button style the scheduler window's code looks up by name is in
 * that embedded markup, with the expected type. The second test reads the window's C# source from
 * the source tree and the markup from the assembly resource. It then cross-checks them, using
 * regular expressions on the code and LINQ to XML on the markup.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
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
            // Names are compared exactly, so renaming or moving an embedded file fails this test.
            var names = typeof(BackupEngine).Assembly.GetManifestResourceNames();
            Assert.Contains("FenroVik.App.xaml", names);
            Assert.Contains("FenroVik.Icon.png", names);
            Assert.Contains("FenroVik.BackupWorker.exe", names);
        }

        /// <summary>
        /// Every element and style that SchedulerWindow looks up must be in the window it loads,
        /// with the type it casts to; Find returns null otherwise.
        /// </summary>
        [Fact]
        public void TheWindowHoldsEveryNamedElementAndStyleOfTheController()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "src", "SchedulerWindow.cs"))) directory = Path.GetDirectoryName(directory);
            string code = File.ReadAllText(Path.Combine(directory, "src", "SchedulerWindow.cs"));
            XDocument window;
            using (var xaml = typeof(BackupEngine).Assembly.GetManifestResourceStream("FenroVik.App.xaml")) window = XDocument.Load(xaml);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Group 1 is the element type and group 2 its x:Name. Only calls written exactly as
            // Find<Type>("Name"), with a literal name, are checked.
            var found = Regex.Matches(code, "Find<(\\w+)>\\(\"(\\w+)\"\\)").Cast<Match>().ToList();
            // The floor of 20 stops the loop from passing with nothing to check if the call syntax
            // ever stops matching the pattern.
            Assert.True(found.Count >= 20);
            foreach (Match use in found)
            {
                // SingleOrDefault throws when two elements share a name, so a duplicate x:Name
                // also fails the test.
                var element = window.Descendants().SingleOrDefault(e => (string)e.Attribute(x + "Name") == use.Groups[2].Value);
                Assert.True(element != null && element.Name.LocalName == use.Groups[1].Value, use.Groups[2].Value + " should be a " + use.Groups[1].Value);
            }
            foreach (Match style in Regex.Matches(code, "FindResource\\(\"(\\w+)\"\\)"))
                Assert.True(window.Root.Descendants().Any(e => e.Name.LocalName == "Style" && (string)e.Attribute(x + "Key") == style.Groups[1].Value && (string)e.Attribute("TargetType") == "Button"), style.Groups[1].Value + " style is missing");
        }
    }
}
