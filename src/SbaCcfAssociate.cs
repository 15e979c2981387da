/*
 * Describes a reachable peer for the client. Name, ID, organization and icon live as strings in
 * the inherited parameter map, and the colleague record and the transport handle live in fields.
 * Connectivity is not tracked per peer; it reports whether the whole SbaCcf layer last checked OK.
 */
using System;

namespace Intel.SBA.SbaCcf
{
    
    // WARNING : TO make this easier for the user colleague information is stored
	// im ParamValue attribute
	
    public class SbaCcfAssociate : SbaParamValueClass
    {
        public SbaCcfAssociate()
        {
        }

        /// <summary>
        /// Stored as Base64 text. Reading it before any icon is set passes null to
        /// FromBase64String, which throws ArgumentNullException.
        /// </summary>
        public byte[] Icon
        {
            get { return Convert.FromBase64String(ParamValue("Icon")); }
            set { SetParamValue("Icon", Convert.ToBase64String(value)); }
        }
        
        public byte[] Avatar
        {
            get { return Icon; }
            set { Icon = value; }
        }
        
        private SbaCcfColleague _colleague;
        /// <summary>
        /// The colleague member
        /// </summary>
        public SbaCcfColleague Colleague
        {
            get { return _colleague; }
            set { _colleague = value; }
        }
        
        /// <summary>
        /// Raw transport handle set by AssociateData and passed to SendInvitation when inviting
        /// this associate.
        /// </summary>
        internal Object tliData;
        
        public string Name
        {
            get { return ParamValue("Name"); }
            set { SetParamValue("Name", value); }
        }
        public string ID
        {
            get { return ParamValue("ID"); }
            set { SetParamValue("ID", value); }
        }
        public string Organization
        {
            get { return ParamValue("Organization"); }
            set { SetParamValue("Organization", value); }
        }
        
        public bool IsConnected
        {
            get { return SbaCcf.Instance.IsAvailable; } 
        }
    }
}
