/*
 * Checks a downloaded file against the install record fetched from the communication service and
 * runs it only when its size and hash both match. Start fetches the InstallDetail through a
 * DsaClient and builds the file path from its download directory and file name. It passes the file
 * to InstallFile only after both checks succeed; a missing record or any mismatch is logged and
 * leaves the error exit code. InstallFile chooses the install action from the file extension, and
 * for archives it reports the extraction path back to the service before running what it finds
 * inside.
 */
using System;
using System.IO;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Helpers;
using DSACommunicationServiceProxy;


namespace DSAServiceHelper
{
    internal class Install : LoggingBaseClass
    {

        internal int Start(UInt64 sessionId, int downloadCenterRecordId)
        {
            TraceMethodStart($"sessionId: {sessionId}, downloadCenterRecordId: {downloadCenterRecordId}");
            // Stays at the error code unless InstallFile is reached, so every rejection path below
            // only logs and returns it.
            int result = Common.ERROR_EXIT_CODE;
            InstallDetail installDetail;
            // The client is disposed right after the lookup, so no service connection is held open
            // while the file is hashed and installed.
            using (DsaClient dsaClient = new DsaClient())
            {
                installDetail = dsaClient.GetInstallDetail(sessionId, downloadCenterRecordId);
            }

            if (installDetail != null)
            {
                var filePath = Path.Combine(installDetail.DownloadDirectory, installDetail.FileName);
                // FileInfo.Length throws FileNotFoundException when the file is absent, and
                // nothing here catches it, so the exception reaches the caller.
                var fileInfo = new FileInfo(filePath);
                // Size is compared before hashing, so a file of the wrong length is rejected
                // without being read through.
                if (fileInfo.Length == installDetail.FileSize)
                {
                    var fileHash = SecurityController.CalculateFileHash(filePath);
                    // string.Equals is an ordinal, case-sensitive comparison, so the computed and
                    // stored hashes must also match in letter case.
                    if (string.Equals(fileHash, installDetail.FileHash))
                    {
                        result = InstallFile(installDetail, fileInfo.Extension, sessionId, downloadCenterRecordId);
                    }
                    else
                    {
                        DSASharedCore.DsaSharedCore.Logging.TraceError($"Wrong file hash for {downloadCenterRecordId}", GetType());
                    }
                }
                else
                {
                    DSASharedCore.DsaSharedCore.Logging.TraceError($"Wrong file size for {downloadCenterRecordId}", GetType());
                }
            }
            else
            {
                DSASharedCore.DsaSharedCore.Logging.TraceError($"Failed to get install detail for {sessionId}, {downloadCenterRecordId}", GetType());
            }

            TraceMethodEnd($"{result}");
            return result;
        }

        private int InstallFile(InstallDetail installDetail, string extension, UInt64 sessionId,
            int downloadCenterRecordId)
        {
            TraceMethodStart($"extension: {extension}, recordId: {downloadCenterRecordId}");
            var installationHelper = new InstallationHelper();
            int result;

            var filePath = Path.Combine(installDetail.DownloadDirectory, installDetail.FileName);
            // Defaults to the download directory, so the .exe and .msi cases use it as their
            // working directory; only the .zip case replaces it.
            string archiveExtractPath = installDetail.DownloadDirectory;

            // Lowercasing makes the match case-insensitive, e.g. ".ZIP" goes to the archive case.
            switch (extension.ToLower())
            {
                case ".zip":
                    archiveExtractPath = installationHelper.ExtractArchive(filePath);
                    if (archiveExtractPath == null)
                    {
                        // A null extraction path counts as failure, and the service is never told
                        // about any path.
                        return Common.ERROR_EXIT_CODE;
                    }
                    using (var dsaClient = new DsaClient())
                    {
                        // The extraction path is stored for this session and record before
                        // anything inside the archive is run.
                        dsaClient.SetArchiveExtractPath(sessionId, downloadCenterRecordId, archiveExtractPath);
                    }

                    // Archive contents are tried in a fixed order: an executable, then an MSI,
                    // then an INF matching the hardware signature. Only the first kind found is
                    // installed.
                    var exe = installationHelper.FindExesInDirectory(archiveExtractPath);
                    if (!string.IsNullOrWhiteSpace(exe))
                    {
                        result = installationHelper.StartExecutableInShell(exe, Path.GetDirectoryName(exe),
                            installDetail.CommandParameters);
                    }
                    else
                    {
                        var msi = installationHelper.FindMsisInDirectory(archiveExtractPath);
                        if (!string.IsNullOrWhiteSpace(msi))
                        {
                            result = installationHelper.StartMsi(msi, Path.GetDirectoryName(msi), out _);
                        }
                        else
                        {
                            var inf = installationHelper.FindInfInDirectory(archiveExtractPath, installDetail.HardwareSignature);
                            if (!string.IsNullOrWhiteSpace(inf))
                            {
                                result = installationHelper.InstallInf(inf);
                            }
                            else
                            {
                                // Throwing rather than returning the error code leaves handling to
                                // the caller; in Program that catch logs it and keeps the error
                                // exit code.
                                throw new Exception($"No files to install found in {filePath}");
                            }
                        }
                    }
                    break;
                case ".exe":
                    result = installationHelper.StartExecutableInShell(filePath, archiveExtractPath,
                        installDetail.CommandParameters);
                    break;
                case ".msi":
                    result = installationHelper.StartMsi(filePath, archiveExtractPath, out _);
                    break;
                default:
                    throw new Exception($"File type {extension} is unknown.");
            }

            TraceMethodEnd($"{result}");
            return result;
        }

    }
}
