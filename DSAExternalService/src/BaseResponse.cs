/*
 * WCF response shape with a success flag and optional exception details, both serialized.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace DSAExternalService
{
    /// <summary>
    /// Under DataContract, only DataMember-marked properties get serialized.
    /// </summary>
    [DataContract]
    public class BaseResponse
    {
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public ExceptionDetail Exception { get; set; }
    }
}
