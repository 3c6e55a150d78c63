/*
 * Keeps one process-wide set of sessions, created in the static constructor and keyed by a random
 * 64-bit id. AddNewSession registers a session and then attaches its SessionData. PurgeSessions
 * drops sessions older than four hours by their UTC creation time, and RemoveSession drops one by
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DSASharedCore;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Interfaces;

namespace DSARestService
{
    public class SessionsContainer
    {
        public Dictionary<ulong, Session> Sessions { get; } = new Dictionary<ulong, Session>();
        /// <summary>
        /// Four hours. A session made at 10:00 UTC survives a purge at exactly 14:00 because the
        /// test is strictly greater, and goes at any later purge.
        /// </summary>
        private readonly TimeSpan _sessionTimeout = new TimeSpan(4, 0, 0);
        
        private static readonly SessionsContainer _instance; //single instance of session container
        
        #region construction

        private SessionsContainer()
        {
        }

        static SessionsContainer()
        {
            _instance = new SessionsContainer();
        }

        public static SessionsContainer GetInstance()
        {
            return _instance;
        }
        #endregion

        /// <summary>
        /// Remove sessions exceeding its lifetime
        /// </summary>
        public void PurgeSessions()
        {
            // ToList copies the pairs first, so Remove inside the loop does not disturb the
            // enumeration.
            foreach (var pair in Sessions.ToList())
            {
                var sessionAge = DateTime.UtcNow - pair.Value.Timestamp;
                
                if (sessionAge > _sessionTimeout)
                {
                    Sessions.Remove(pair.Key);

                    DsaSharedCore.Logging.TraceInformation($"Removed {pair.Key} from cache.", GetType());
                }
            }
        }

        public Session AddNewSession(ISettingsRead cachedSettings)
        {
            var session = new Session();

            // Dictionary.Add throws ArgumentException if the random Id is already a key. The
            // SessionData is attached only after registration.
            _instance.Sessions.Add(session.Id, session);

            session.SessionData = new SessionData(cachedSettings);

            session.SessionData.InstallFlowController.SessionId = session.Id; 

            return session;
        }

        public void RemoveSession(ulong sessionId)
        {
            if (_instance.Sessions.ContainsKey(sessionId))
            {
                _instance.Sessions.Remove(sessionId);
            }
        }
    }

    public class Session
    {
        public ulong Id { get; }
        public DateTime Timestamp { get; }//the object time stamp is also the session start time
        public SessionData SessionData { get; set; }

        public uint TelemetrySessionId { get; set; }

        public Session()
        {
            Id = GenerateSessionId();
            Timestamp = DateTime.UtcNow;
        }

        private static ulong GenerateSessionId()
        {
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // The eight random bytes become the ulong, so any value from 0 to 2^64-1 can come
                // out.
                var randomNumber = new byte[8]; // 8 bytes is 64-bit ulong

                rngCsp.GetBytes(randomNumber);

                return BitConverter.ToUInt64(randomNumber, 0);
            }
        }
    }
}
