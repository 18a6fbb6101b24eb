/*
 * Tests ServiceLauncher's private steps by calling them through reflection: hashing, parsing
 * server info, comparing versions, keeping version.dat, checking hashes, extracting zips and
 * resuming downloads. Each test builds its own temp files or folders, and the download test serves
 * bytes from a loopback HttpListener on a background task. The shared launcher instance keeps
 * state between calls, so version.dat is deleted before and after use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    public class ServiceLauncherTests
    {
        private readonly ServiceLauncher launcher = new ServiceLauncher();

        /// <summary>
        /// Collects log lines synchronously, so the tests can count them as soon as a call returns.
        /// </summary>
        private class Lines : List<string>, IProgress<string>
        {
            public void Report(string value) => Add(value);
        }

        // Llama a un método privado de ServiceLauncher y espera la Task que devuelva.
        private async Task<object> Call(string name, params object[] args)
        {
            // A Task result is only awaited and gives null, so a tested value must come from a
            // method that returns it directly.
            object result = null;
            try
            {
                result = typeof(ServiceLauncher).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(launcher, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception with its stack lets assertions such as
                // ThrowsAsync<IOException> see the real exception type instead of
                // TargetInvocationException.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            if (result is Task task)
            {
                await task;
                return null;
            }
            return result;
        }

        private static string TempFile(byte[] content)
        {
            // GetTempFileName creates an empty file, which the next line overwrites with the
            // content.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void GetFileHashGivesUpperCaseHexWithoutDashes()
        {
            string path = TempFile(new byte[] { (byte)'a', (byte)'b', (byte)'c' });
            // The expected value is a 64-character uppercase hex digest of the bytes "abc", with
            // no separators.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", launcher.GetFileHash(path));
            File.Delete(path);
        }

        [Fact]
        public async Task ParsesServerInfoAndComparesVersions()
        {
            Assert.Equal(Tuple.Create("1.2.3", "AB", "CD"), await Call("ParseServerInfo",
                "<info><version>1.2.3</version><patchHash>AB</patchHash><clientHash>CD</clientHash></info>"));
            // An info document with a single hash element yields that hash as the second item and
            // null as the third.
            Assert.Equal(Tuple.Create("1.2.3", "EF", (string)null), await Call("ParseServerInfo",
                "<info><version>1.2.3</version><hash>EF</hash></info>"));

            // The comparison is numeric per part: 1.0.10 is newer than 1.0.9, which a plain string
            // comparison would get wrong. Equal versions need no update.
            Assert.True((bool)await Call("NeedsUpdate", "1.0.10", "1.0.9"));
            Assert.False((bool)await Call("NeedsUpdate", "1.0.9", "1.0.9"));
        }

        [Fact]
        public async Task LocalVersionIsReadFromVersionDatAndKeptWhenAPatchFails()
        {
            string versionFile = Path.Combine(launcher.GlobalPath, "version.dat");
            // With no version.dat, the local version reads as 0.0.0.
            File.Delete(versionFile);
            try
            {
                Assert.Equal("0.0.0", await Call("GetLocalVersion"));
                await Call("SetLocalVersion", "1.0.7");
                Assert.Equal("1.0.7", await Call("GetLocalVersion"));

                // Sin red (o sin ese release) la descarga del parche falla y el fallo debe llegar al llamador.
                await Assert.ThrowsAnyAsync<Exception>(() => Call("DownloadAndApplyPatch", "1.0.8", "", new Progress<double>(), new Lines()));
                // The failed patch must leave the stored version at 1.0.7.
                Assert.Equal("1.0.7", await Call("GetLocalVersion"));
            }
            finally
            {
                File.Delete(versionFile);
            }
        }

        [Fact]
        public async Task VerifyFileHashAcceptsOnlyTheFilesOwnHash()
        {
            string path = TempFile(new byte[] { 4, 5, 6 });
            var lines = new Lines();

            // An empty expected hash is accepted without logging, and the comparison ignores case
            // because the lowercase hash also passes.
            Assert.True((bool)await Call("VerifyFileHash", path, "", lines));
            Assert.True((bool)await Call("VerifyFileHash", path, launcher.GetFileHash(path).ToLowerInvariant(), lines));
            Assert.Empty(lines);

            Assert.False((bool)await Call("VerifyFileHash", path, "00", lines));
            // A mismatch logs exactly one line. After the file is deleted, the check still returns
            // false instead of throwing.
            Assert.Single(lines);
            File.Delete(path);
            Assert.False((bool)await Call("VerifyFileHash", path, "00", lines));
        }

        [Fact]
        public async Task ExtractsOverTheFolderAndRefusesEntriesOutsideIt()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string dest = Path.Combine(root, "dest");
            Directory.CreateDirectory(dest);
            // The old content proves that extraction overwrites existing files.
            File.WriteAllText(Path.Combine(dest, "top.txt"), "old");
            string zipPath = Path.Combine(root, "patch.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("top.txt").Open())) writer.Write("new");
                using (var writer = new StreamWriter(zip.CreateEntry("sub/file.txt").Open())) writer.Write("sub");
            }

            await Call("ExtractZipWithOverwrite", zipPath, dest);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dest, "top.txt")));
            // The nested entry needs its sub folder created during extraction.
            Assert.Equal("sub", File.ReadAllText(Path.Combine(dest, "sub", "file.txt")));

            File.Delete(zipPath);
            // A second archive with a single entry that climbs out of dest through "..".
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("../outside.txt").Open())) writer.Write("out");

            await Assert.ThrowsAsync<IOException>(() => Call("ExtractZipWithOverwrite", zipPath, dest));
            // The refused entry must not have been written next to dest.
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task DownloadsResumeWithARangeAndStartOverOn416()
        {
            // 3 MiB (3145728 bytes) of seeded random data, so the halfway point is 1572864.
            byte[] content = new byte[3 * 1024 * 1024];
            new Random(1).NextBytes(content);
            var ranges = new List<string>();

            // Binding to port 0 lets the OS choose a free port, which is then released and reused
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            _ = Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the server is stopped, which ends the loop.
                    try { context = server.GetContext(); } catch (HttpListenerException) { return; }
                    string range = context.Request.Headers["Range"];
                    lock (ranges) ranges.Add(range);
                    // Strips the 6-character "bytes=" prefix and the trailing dash, so
                    // "bytes=1572864-" gives 1572864. A missing header means starting at 0.
                    long start = range == null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
                    if (start >= content.Length)
                    {
                        // A start at or past the end gets a 416 with no body.
                        context.Response.StatusCode = 416;
                    }
                    else
                    {
                        if (range != null)
                        {
                            // A ranged request is answered with 206 and a header such as "bytes
                            // 1572864-3145727/3145728".
                            context.Response.StatusCode = 206;
                            context.Response.AddHeader("Content-Range", $"bytes {start}-{content.Length - 1}/{content.Length}");
                        }
                        context.Response.ContentLength64 = content.Length - start;
                        context.Response.OutputStream.Write(content, (int)start, content.Length - (int)start);
                    }
                    context.Response.Close();
                }
            });

            string url = $"http://127.0.0.1:{port}/client.zip";
            // Starts from a file holding the first half, so the download must resume rather than
            // restart.
            string path = TempFile(content.Take(content.Length / 2).ToArray());
            try
            {
                await Call("DownloadFileResumable", url, path, new Progress<double>(), new Lines());
                Assert.Equal(content, File.ReadAllBytes(path));
                // Exactly one request was made, and it asked for the missing second half.
                Assert.Equal(new[] { $"bytes={content.Length / 2}-" }, ranges);

                ranges.Clear();
                await Call("DownloadFileResumable", url, path, new Progress<double>(), new Lines());
                Assert.Equal(content, File.ReadAllBytes(path));
                // The file is already complete, so the range starts at 3145728 and gets a 416. The
                // client then repeats the request with no Range and receives the whole body.
                Assert.Equal(new[] { $"bytes={content.Length}-", null }, ranges);

                File.Delete(path);
                // With no partial file present, DownloadPatch must still produce the full content.
                await Call("DownloadPatch", url, path, new Progress<double>(), new Lines());
                Assert.Equal(content, File.ReadAllBytes(path));
            }
            finally
            {
                server.Stop();
                File.Delete(path);
            }
        }
    }
}
