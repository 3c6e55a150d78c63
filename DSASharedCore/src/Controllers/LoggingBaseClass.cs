/*
 * Sends Start and End trace lines for a method through DsaSharedCore.Logging, with
 * CallerMemberName filling in the calling method's name. The instance overloads log under
 * GetType(), the runtime type, so a derived class appears under its own name. The static overloads
 * take the type explicitly, for use in static methods.
 */
using System;
using System.Runtime.CompilerServices;

namespace DSASharedCore.Controllers
{
    /// <summary>
    /// Traces the start and end of a method, with its arguments and result, to the log.
    /// </summary>
    public abstract class LoggingBaseClass
    {
        protected void TraceMethodStart(string arguments = null, [CallerMemberName] string methodName = "")
        {
            DsaSharedCore.Logging.TraceMethod("Start", arguments, GetType(), methodName);
        }

        protected void TraceMethodEnd(object result = null, [CallerMemberName] string methodName = "")
        {
            // The result is turned into text with ToString, and a null result passes null rather
            // than a string.
            DsaSharedCore.Logging.TraceMethod("End", result?.ToString(), GetType(), methodName);
        }

        public static void TraceMethodStart(Type type, [CallerMemberName] string methodName = "")
        {
            DsaSharedCore.Logging.TraceMethod("Start", null, type, methodName);
        }

        public static void TraceMethodEnd(Type type, object result = null, [CallerMemberName] string methodName = "")
        {
            DsaSharedCore.Logging.TraceMethod("End", result?.ToString(), type, methodName);
        }
    }
}
