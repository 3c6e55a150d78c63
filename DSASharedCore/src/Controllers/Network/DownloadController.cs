using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DSASharedCore.Controllers.Network
{
    /// <summary>
    /// Downloads files and checks them against the size and hash they were offered with.
    /// </summary>
    public class DownloadController : LoggingBaseClass
    {
        private static readonly DownloadController _instance = new DownloadController();
        private const int BUFFER_SIZE = 81920;

        private DownloadController()
        {
        }

        public static DownloadController GetInstance() => _instance;

        /// <summary>
        /// The User-Agent every download is sent with: the running program's version.
        /// </summary>
        public static string DsaUserAgent { get; set; }

        /// <summary>
        /// Downloads uri to file. A file of another size or hash (SecurityController.CalculateFileHash) is deleted and
        /// refused with InvalidDataException; a cancelled download leaves no file. progress gets the bytes written so far.
        /// </summary>
        public async Task DownloadToFile(Uri uri, string file, long size, string hash, Action<long> progress = null, CancellationToken cancellationToken = default)
        {
            TraceMethodStart($"uri: {uri}, file: {file}, size: {size}");
            try
            {
                using (var client = new HttpClient())
                {
                    if (!string.IsNullOrEmpty(DsaUserAgent))
                    {
                        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "DSA/" + DsaUserAgent);
                    }
                    using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[BUFFER_SIZE];
                            long written = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, read, cancellationToken);
                                written += read;
                                progress?.Invoke(written);
                            }
                        }
                    }
                }

                var length = new FileInfo(file).Length;
                if (length != size)
                {
                    throw new InvalidDataException($"{file}: size {length} instead of {size}");
                }
                var fileHash = SecurityController.CalculateFileHash(file);
                if (!string.Equals(fileHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"{file}: hash {fileHash} instead of {hash}");
                }
            }
            catch (Exception)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                throw;
            }
            TraceMethodEnd();
        }

        /// <summary>
        /// The user's own Downloads folder.
        /// </summary>
        public static string GetUsersDownloadDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// The download folder of the settings, or the user's Downloads folder when none is set.
        /// </summary>
        public static string GetDownloadDirectory(string settingsDownloadDirectory)
        {
            return string.IsNullOrWhiteSpace(settingsDownloadDirectory) ? GetUsersDownloadDirectory() : settingsDownloadDirectory;
        }
    }
}
