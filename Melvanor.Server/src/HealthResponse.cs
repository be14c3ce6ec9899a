using System.Runtime.Serialization;
using Melvanor.Server;

namespace M9NDMessages.DataStructures
{
    /// <summary>
    /// One bridge system's answer to a health request. A system that could not be asked at all
    /// counts as an error.
    /// </summary>
    public class HealthResponse
    {
        public string System { get; private set; }
        public healthResponseType ResponseType { get; set; }
        public string Description { get; set; }

        public HealthResponse(string system, bool requestFailed)
        {
            System = system;
            if (requestFailed)
            {
                ResponseType = healthResponseType.Error;
                Description = "Error requesting health status. Unable to contact system.";
            }
        }
    }
}

namespace M9ClientMessages.ServerMessageHandlers
{
    /// <summary>
    /// The health reply sent to a client: the worst state of all systems and a line per system.
    /// </summary>
    [DataContract]
    public class healthResponse
    {
        [DataMember]
        public healthResponseType type;

        [DataMember]
        public string status;

        public healthResponse(healthResponseType responseType, string description)
        {
            type = responseType;
            status = description;
        }
    }
}
