/*
 * Gives each test its own uniquely named temp directory, writes files into it and deletes the
 * whole tree on dispose.
 */
using System;
using System.IO;

namespace FenroVik.Tests
{
    /// <summary>
    /// A fresh folder under the system temp folder, removed when the test ends.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public string Path { get; private set; }
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so folders made by parallel tests do
        /// not share a name.
        /// </summary>
        public TestFolder() { Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fenrovik-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path); }
        public string Combine(params string[] parts) { var all = new string[parts.Length + 1]; all[0] = Path; parts.CopyTo(all, 1); return System.IO.Path.Combine(all); }
        /// <summary>
        /// Splitting on '/' lets Path.Combine insert the platform separator, and missing parent
        /// directories are created before the write.
        /// </summary>
        public string Write(string relative, string text) { string file = Combine(relative.Split('/')); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)); File.WriteAllText(file, text); return file; }
        /// <summary>
        /// A recursive delete that throws IOException, such as a file still held open, is swallowed
        /// so cleanup does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
