using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Updater.Tests
{
    public class ServiceLauncherTests
    {
        private readonly ServiceLauncher launcher = new ServiceLauncher();

        private static string TempFile(byte[] content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void GetFileHashGivesUpperCaseHexWithoutDashes()
        {
            byte[] content = { 1, 2, 3 };
            string path = TempFile(content);
            string expected = string.Concat(SHA256.Create().ComputeHash(content).Select(b => b.ToString("X2")));
            Assert.Equal(expected, launcher.GetFileHash(path));
            File.Delete(path);
        }
    }
}
