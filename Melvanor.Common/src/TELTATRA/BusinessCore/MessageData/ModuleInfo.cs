using System.Runtime.Serialization;
namespace TELTATRA.BusinessCore.MessageData
{
    /// <summary>
    /// Information regarding a module that is registering with the manager.
    /// This "header" shows what module the rest of the message is applicable to.
    /// </summary>
    [DataContract( Namespace = "TELTATRA.BusinessCore.MessageData" )]
    public class ModuleInfo
    {
        /// <summary>
        /// The module type, or "Adapter" or "ManagerDotNet"
        /// </summary>
        [DataMember( Order=1, EmitDefaultValue=false )]
        public string Type { get; set; }

        /// <summary>
        /// A group for peer-to-peer module types
        /// Use "Default" to indicate we don't care.
        /// </summary>
        [DataMember( Order=2, EmitDefaultValue=false )]
        public string PeerGroup { get; set; }

        /// <summary>
        /// A hierarchy level for Manager->Adapter module types
        /// Use "Default" to indicate we don't care.
        /// </summary>
        [DataMember( Order=3, EmitDefaultValue=false )]
        public string System { get; set; }

        /// <summary>
        /// The defaults fill in "Default" for both peer group and system. Passing null explicitly
        /// stores null, which EmitDefaultValue=false then leaves out of the serialized message.
        /// </summary>
        public ModuleInfo( string type, string peerGroup = "Default", string system = "Default")
        {
            Type = type;
            PeerGroup = peerGroup;
            System = system;
        }
    }
}
