/*
 * Downloads and installs the client and its patches from a GitHub repository named in a config
 * built in the constructor. InitializeClient reads version.xml from the repository. If
 * launcher.exe is missing it downloads the full client; otherwise it compares the server version
 * with the one stored in Data/Launcher/version.dat and applies a single patch zip. Each download
 * is checked against a SHA-256 hash taken from the XML and then extracted over the application
 * folder. Only the full client download can resume a partial file; patches are always fetched
 * whole into the temp folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using Launcher;

namespace Updater
{
    public class ServiceLauncher
    {
        /// <summary>
        /// A single static client is shared by all instances, so header changes made on it affect
        /// every request.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public LauncherConfig config { get; private set; }
        public string GlobalPath { get; private set; }
        
        public ServiceLauncher()
        {
            // Folder that holds version.dat. It must already exist, because SetLocalVersion writes
            // into it without creating it.
            GlobalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Launcher");
            // This is a process-wide setting, so it also applies to any other web request the
            // process makes after construction.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            config = new LauncherConfig
            {
                Version = "1.0.0",
                User = "sample-user",
                Repository = "game-launcher",
                AppName = "launcher.exe"
            };
        }

        public LauncherConfig LoadLauncherConfig()
        {
            throw new NotImplementedException("La configuración se define directamente en el código. No usar LoadLauncherConfig().");
        }

        private bool IsClientInstalled()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.AppName));
        }

        private bool IsLauncherInstalled()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.exe"));
        }

        // ----------------------------------------------------------------------
        // MÉTODOS DE ACCESO A SERVIDORES
        // ----------------------------------------------------------------------
        
        public string StreamBuildRemoteXML() =>
            $"https://raw.githubusercontent.com/{config.User}/{config.Repository}/refs/heads/main/version.xml";

        /// <summary>
        /// For version 1.2.3 this gives .../releases/download/v1.2.3/Version1.2.3.zip, so the
        /// release tag and the zip name must both follow that pattern.
        /// </summary>
        private string StreamBuildPatchURL(string version) =>
            $"https://github.com/{config.User}/{config.Repository}/releases/download/v{version}/Version{version}.zip";

        private string StreamBuildClientURL() =>
            $"https://github.com/{config.User}/{config.Repository}/releases/download/client/client.zip";

        /// <summary>
        /// Fetches text such as version.xml. On an HTTP failure it shows the message with the URL
        /// and then rethrows, so callers still see the exception.
        /// </summary>
        private async Task<string> DownloadString(string url)
        {
            try
            {
                // Checking the count first keeps the User-Agent from being added again on every
                // call to the shared client.
                if (httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("MU-Launcher");
                return await httpClient.GetStringAsync(url);
            }
            catch (HttpRequestException ex)
            {
                System.Windows.MessageBox.Show(
                    string.Format(gTextManager.Get(77), ex.Message, url));
                throw;
            }
        }

        /// <summary>
        /// Returns version, patch hash and client hash in that order. Any missing element comes
        /// back as null, and a missing root element makes the lookups throw.
        /// </summary>
        private Tuple<string, string, string> ParseServerInfo(string xml)
        {
            XElement root = XDocument.Parse(xml).Root;
            string version = root.Element("version")?.Value;
            // An element named patchHash is preferred, and a plain hash element is used only when
            // patchHash is absent.
            string patchHash = root.Element("patchHash")?.Value ?? root.Element("hash")?.Value;
            string clientHash = root.Element("clientHash")?.Value;
            return Tuple.Create(version, patchHash, clientHash);
        }

        /// <summary>
        /// A null or empty expected hash counts as a match, so nothing is checked. A missing file
        /// or a hashing error counts as a mismatch and is reported through txt.
        /// </summary>
        private bool VerifyFileHash(string filePath, string expectedHash, IProgress<string> txt)
        {
            if (string.IsNullOrEmpty(expectedHash))
                return true;

            if (!File.Exists(filePath))
            {
                txt.Report("Archivo no encontrado para verificación de hash.");
                return false;
            }

            try
            {
                string actualHash = GetFileHash(filePath);
                // GetFileHash returns uppercase hex, so the comparison ignores case and lowercase
                // hashes in the XML still match.
                bool match = string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
                if (!match)
                    txt.Report("Hash SHA256 no coincide. Archivo corrupto o manipulado.");
                return match;
            }
            catch (Exception ex)
            {
                txt.Report("Error calculando hash: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing version.dat gives 0.0.0, so any higher server version causes a patch on the
        /// first run.
        /// </summary>
        private string GetLocalVersion()
        {
            string versionFile = Path.Combine(GlobalPath, "version.dat");
            return File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "0.0.0";
        }

        /// <summary>
        /// Called only after a patch has been extracted, so a failed patch leaves the old version
        /// in place and is tried again on the next run.
        /// </summary>
        private void SetLocalVersion(string version)
        {
            File.WriteAllText(Path.Combine(GlobalPath, "version.dat"), version);
        }

        /// <summary>
        /// Hashes the whole file as a stream and returns 64 uppercase hex characters with
        /// BitConverter's dashes removed.
        /// </summary>
        public string GetFileHash(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// System.Version compares each part as a number, so 1.10.0 is newer than 1.9.0. A null or
        /// malformed string throws, and the exception reaches the caller.
        /// </summary>
        private bool NeedsUpdate(string server, string local) =>
            new Version(server) > new Version(local);

        /// <summary>
        /// Streams the response into the file in 8 KB chunks so a large patch never sits fully in
        /// memory, and reports progress at most every half second.
        /// </summary>
        private async Task DownloadPatch(
            string url, string path,
            IProgress<double> progress,
            IProgress<string> text)
        {
            using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                // A missing Content-Length is stored as -1. In that case only the downloaded
                // amount and the speed are reported, with no percentage.
                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                bool canReportProgress = totalBytes != -1;

                using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write,
                                                       FileShare.None, 8192, true))
                {
                    byte[] buffer = new byte[8192];
                    long totalRead = 0;

                    var stream = await response.Content.ReadAsStreamAsync();
                    DateTime lastReportTime = DateTime.Now;
                    long lastReadBeforeReport = 0;

                    while (true)
                    {
                        int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0) break;

                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        DateTime now = DateTime.Now;
                        double secondsSinceLastReport = (now - lastReportTime).TotalSeconds;

                        if (secondsSinceLastReport >= 0.5)
                        {
                            double bytesSinceLastReport = totalRead - lastReadBeforeReport;
                            // Speed is measured over the last interval only. For example, 4 MB
                            // read in 0.5 s reports 8.00.
                            double speedMBps = (bytesSinceLastReport / secondsSinceLastReport) / 1024.0 / 1024.0;

                            double totalMB = totalBytes / 1024.0 / 1024.0;
                            double downloadedMB = totalRead / 1024.0 / 1024.0;

                            if (canReportProgress)
                            {
                                double pct = ((double)totalRead / totalBytes) * 100.0;
                                progress.Report(pct);
                                text.Report(string.Format(gTextManager.Get(40),
                                    $"{downloadedMB:F1}", $"{totalMB:F1}", $"{speedMBps:F2}"));
                            }
                            else
                            {
                                text.Report(string.Format(gTextManager.Get(41),
                                    $"{downloadedMB:F1}", $"{speedMBps:F2}"));
                            }

                            lastReportTime = now;
                            lastReadBeforeReport = totalRead;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts every entry over the target folder and overwrites files that already exist.
        /// Folders listed in the zip are created even when they are empty.
        /// </summary>
        private void ExtractZipWithOverwrite(string zipPath, string extractPath)
        {
            string basePath = Path.GetFullPath(extractPath);
            // The trailing separator makes the prefix test below reject sibling folders whose
            // names only begin with the target's name.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Full paths resolve any .. parts, and an entry that resolves outside the
                    // target folder aborts the whole extraction with an IOException.
                    string entryPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                    if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("La entrada del archivo queda fuera de la carpeta de destino: " + entry.FullName);

                    string entryDir = Path.GetDirectoryName(entryPath);

                    if (!Directory.Exists(entryDir))
                        Directory.CreateDirectory(entryDir);

                    // Folder entries have an empty Name, so only their directory is created.
                    if (!string.IsNullOrEmpty(entry.Name))
                        entry.ExtractToFile(entryPath, overwrite: true);
                }
            }
        }

        /// <summary>
        /// Downloads the patch for one version, checks its hash, extracts it and records the
        /// version. A hash mismatch throws InvalidDataException, and the finally block removes the
        /// temp zip on every outcome.
        /// </summary>
        private async Task DownloadAndApplyPatch(
            string version, string expectedHash,
            IProgress<double> pct, IProgress<string> txt)
        {
            string url = StreamBuildPatchURL(version);
            // The name includes the version so that patches for different versions never share a
            // temp file.
            string zipPath = Path.Combine(Path.GetTempPath(), $"patch_{version}.zip");

            try
            {
                await DownloadPatch(url, zipPath, pct, txt);
                txt.Report(gTextManager.Get(42));

                if (!VerifyFileHash(zipPath, expectedHash, txt))
                {
                    try { File.Delete(zipPath); } catch { }
                    throw new InvalidDataException("Hash SHA256 no coincide: " + url);
                }

                ExtractZipWithOverwrite(zipPath, AppDomain.CurrentDomain.BaseDirectory);
                File.Delete(zipPath);

                SetLocalVersion(version);
                txt.Report(gTextManager.Get(43));
            }
            finally
            {
                if (File.Exists(zipPath)) File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Applies at most one patch per call, the one for the server's current version. The patch
        /// is therefore expected to bring any older install fully up to date.
        /// </summary>
        public async Task<bool> CheckForUpdates(IProgress<double> progress, IProgress<string> progressText)
        {
            progressText.Report(gTextManager.Get(44));

            string xml = await DownloadString(StreamBuildRemoteXML());
            var info = ParseServerInfo(xml);

            string serverVersion = info.Item1;
            string expectedPatchHash = info.Item2;
            string localVersion = GetLocalVersion();

            // For example, server 1.2.0 against local 1.1.5 downloads Version1.2.0.zip. An equal
            // or lower server version leaves the client as it is.
            if (NeedsUpdate(serverVersion, localVersion))
            {
                progressText.Report(string.Format(gTextManager.Get(48), serverVersion));
                await DownloadAndApplyPatch(serverVersion, expectedPatchHash, progress, progressText);
                return true;
            }

            progressText.Report(gTextManager.Get(49));
            return false;
        }

        /// <summary>
        /// The presence of launcher.exe decides the path. Without it the full client is installed,
        /// followed by an update check; with it only the update check runs.
        /// </summary>
        public async Task<bool> InitializeClient(IProgress<double> progress, IProgress<string> text)
        {
            string xml = await DownloadString(StreamBuildRemoteXML());
            var info = ParseServerInfo(xml);
            string expectedClientHash = info.Item3;

            if (!IsLauncherInstalled())
            {
                text.Report(gTextManager.Get(80));
                return await DownloadAndInstallClient(progress, text, expectedClientHash);
            }
            else
            {
                return await CheckForUpdates(progress, text);
            }
        }

        /// <summary>
        /// Downloads into path, resuming from the bytes already on disk by sending a Range request,
        /// and falls back to a full download when the server cannot resume.
        /// </summary>
        private async Task DownloadFileResumable(
            string url, string path,
            IProgress<double> progress,
            IProgress<string> text)
        {
            long existingLength = File.Exists(path) ? new FileInfo(path).Length : 0;
            var request = new HttpRequestMessage(HttpMethod.Get, url);

            if (existingLength > 0)
                request.Headers.Range = new RangeHeaderValue(existingLength, null);

            using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                // A 416 status means the stored offset is unusable. The file is deleted and the
                // method calls itself once more, this time with no Range because the file is gone.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    if (File.Exists(path)) File.Delete(path);
                    request.Dispose();
                    response.Dispose();
                    await DownloadFileResumable(url, path, progress, text);
                    return;
                }

                response.EnsureSuccessStatusCode();

                // A 200 reply to a Range request carries the whole file, so the partial file is
                // discarded. Append mode then starts a new file.
                if (existingLength > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    existingLength = 0;
                    File.Delete(path);
                }

                long? partialContentLength = response.Content.Headers.ContentLength;
                // Content-Length covers only the remaining bytes. For example, 30 MB on disk plus
                // a 70 MB reply gives a total of 100 MB, and percentages count from that total.
                long totalSize = (partialContentLength.HasValue && partialContentLength.Value > 0)
                    ? partialContentLength.Value + existingLength
                    : -1L;

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write,
                                                       FileShare.None, 8192, true))
                {
                    byte[] buffer = new byte[8192];
                    long totalRead = existingLength;

                    DateTime lastReportTime = DateTime.Now;
                    long lastTotalRead = existingLength;

                    while (true)
                    {
                        int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0) break;

                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        DateTime now = DateTime.Now;
                        double secondsSinceLastReport = (now - lastReportTime).TotalSeconds;

                        if (secondsSinceLastReport >= 0.8)
                        {
                            // When the size is unknown the bar is held at 0, and the text shows
                            // only the downloaded megabytes.
                            double pct = totalSize > 0
                                ? ((double)totalRead / totalSize) * 100.0
                                : 0;

                            double bytesSinceLastReport = totalRead - lastTotalRead;
                            double speedMBps = (bytesSinceLastReport / secondsSinceLastReport) / 1024.0 / 1024.0;

                            string sizeText = totalSize > 0
                                ? string.Format(gTextManager.Get(79),
                                    $"{totalRead / 1024.0 / 1024.0:F1}",
                                    $"{totalSize / 1024.0 / 1024.0:F1}")
                                : $"{totalRead / 1024.0 / 1024.0:F1}MB";

                            progress.Report(pct);
                            text.Report(string.Format(gTextManager.Get(78), sizeText, $"{speedMBps:F2}"));

                            lastReportTime = now;
                            lastTotalRead = totalRead;
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// Installs the full client from a zip kept under local application data so that an
        /// interrupted download can resume on the next run. It returns false on a hash mismatch or
        /// any exception, and otherwise returns the result of the update check that follows.
        /// </summary>
        private async Task<bool> DownloadAndInstallClient(
            IProgress<double> pct, IProgress<string> txt, string expectedHash)
        {
            string url = StreamBuildClientURL();

            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MuProject", "Downloads");
            Directory.CreateDirectory(baseDir);
            string zipPath = Path.Combine(baseDir, "client.zip.download");

            try
            {
                if (File.Exists(zipPath))
                {
                    long existing = new FileInfo(zipPath).Length;
                    if (existing > 0)
                        txt.Report(gTextManager.Get(51));

                    // A leftover smaller than 1 MiB (1048576 bytes) is deleted and downloaded
                    // again from the start. Larger leftovers are kept and resumed.
                    if (existing < 1048576)
                    {
                        txt.Report(gTextManager.Get(52));
                        File.Delete(zipPath);
                    }
                }
                else
                {
                    txt.Report(gTextManager.Get(53));
                }

                await DownloadFileResumable(url, zipPath, pct, txt);
                txt.Report(gTextManager.Get(54));

                // On a mismatch the zip is deleted, so the next run downloads it again in full
                // instead of resuming a bad file.
                if (!VerifyFileHash(zipPath, expectedHash, txt))
                {
                    try { File.Delete(zipPath); } catch { }
                    return false;
                }

                ExtractZipWithOverwrite(zipPath, AppDomain.CurrentDomain.BaseDirectory);
                txt.Report(gTextManager.Get(55));
                File.Delete(zipPath);

                // The client zip may be older than the newest patch, so the update check runs
                // right after installing it.
                return await CheckForUpdates(pct, txt);
            }
            catch (Exception ex)
            {
                // Every failure of the install is only shown here, and the method then returns
                // false, so Window_Loaded still starts the launcher.
                System.Windows.MessageBox.Show(
                    string.Format(gTextManager.Get(57), ex.Message));
            }
            return false;
        }
    }
}
