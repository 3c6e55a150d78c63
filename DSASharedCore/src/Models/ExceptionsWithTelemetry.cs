/*
 * Wraps several ExceptionWithTelemetry instances in one throwable exception so that multiple
 * failures can surface together. The given list is stored by reference in ExceptionList.
 */
using System.Collections.Generic;

namespace DSASharedCore.Models
{
    public class ExceptionsWithTelemetry : System.Exception
    {
        public List<ExceptionWithTelemetry> ExceptionList { get; set; }
        /// <summary>
        /// Keeps the base Exception default message, and a null list is stored as null.
        /// </summary>
        public ExceptionsWithTelemetry(List<ExceptionWithTelemetry> exceptionList)
        {
            ExceptionList = exceptionList;
        }

        public ExceptionsWithTelemetry(List<ExceptionWithTelemetry> exceptionList, string message) : base(message)
        {
            ExceptionList = exceptionList;
        }

        public ExceptionsWithTelemetry(List<ExceptionWithTelemetry> exceptionList, string message, System.Exception innerException) : base(message, innerException)
        {
            ExceptionList = exceptionList;
        }
    }
}
