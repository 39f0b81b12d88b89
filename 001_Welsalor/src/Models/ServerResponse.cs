using System.Runtime.Serialization;

namespace Welsalor.Models
{
    /// <summary>
    /// Returned from every response from the web service.
    /// </summary>
    [DataContract]
    internal class ServerResponse
    {
        /// <summary>
        /// True if the request succeeded.
        /// </summary>
        [DataMember]
        public bool Success { get; set; }
        /// <summary>
        /// A message about the request or the reason for the failure.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
    }
}
