/*
 * Returns the HTML text of a session's system inventory report, read from the path stored in the
 * session's detection result. An unknown session or a missing file is rejected first. The file
 * must then pass FileHelper's safety check as a normal file before it is read whole into a string.
 */
using DSASharedCore;
using DSASharedCore.Helpers;
using System;
using System.IO;

namespace DSARestService
{
    public class Report
    {
        /************************************************
         * private data
         ************************************************/
        private SessionsContainer _sessionsContainer => SessionsContainer.GetInstance();

        /************************************************
         * Public interfaces
         ************************************************/
        public string ReportHtml(ulong sessionId)
        {
            if (!_sessionsContainer.Sessions.ContainsKey(sessionId))
            {
                throw new ArgumentException($"unknown sessionid {sessionId}");
            }
            string reportFilePath = _sessionsContainer.Sessions[sessionId].SessionData.DetectionResult.SystemInventoryReportPath;
            if (!File.Exists(reportFilePath))
            {
                // The exception carries no path or message.
                throw new FileNotFoundException();
            }
            // Any result other than NormalFile blocks the read with a general Exception naming the
            // path.
            if (new FileHelper().IsFileSafe(reportFilePath) != FileHelper.PathSafetyEnum.NormalFile)
            {
                throw new Exception($"{reportFilePath} is not a normal file");
            }
            return File.ReadAllText(reportFilePath);
        }
    }
}
