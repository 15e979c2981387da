using System;
using System.Collections.Generic;

/*
 * THIS IS JUST A NULL Implimentation
 * DOES Very little
 */
namespace Intel.SBA.SbaCcf
{
    /// <summary>
    /// Transport that never connects: it reports TLI_NOT_INSTALLED, finds no associates and fails
    /// every invitation.
    /// </summary>
    internal class SbaTliNULL : ISbaTli
    {
        private static readonly Object SyncObject = new Object();
        private TliStatus _status;
        
        private LoggerDelegate _tliLogger;
     
        private static readonly Object SyncAssociateList = new Object();
        private static SbaTliNULL _instance = null;

        private readonly string _tliImplementation = "NULL";
        
        public static SbaTliNULL Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new SbaTliNULL();
                        }
                    }
                }
                return _instance;
            }
        }
    
        private SbaTliNULL()
        {
            _status = TliStatus.TLI_NOT_AVAILABLE;
        }

        /// <summary>
        /// Always TLI_NOT_INSTALLED, whatever reCheck is, so SbaCcf never reaches SBACCF_OK with
        /// this transport.
        /// </summary>
        public TliStatus tliStatus(bool reCheck)
        {
            _status = TliStatus.TLI_NOT_INSTALLED;
            return _status;
        }

        public string tliErrDetails()
        {
            return "NO TLI";
        }
        
        private string getVersion()
        {
            return "NONE";
        }
        
        public void GetVersion(out string implementation, out string version)
        {
            implementation = _tliImplementation;
            version = getVersion();
        }

        /// <summary>
        /// Whether the app is supported
        /// </summary>
        /// <param name="appName"></param>
        /// <returns></returns>
        public static bool tliAppSupported(string appName)
        {
            return false;
        }

      
        /// <summary>
        /// Get app variable
        /// Assumes initialized
        /// which sets the app name in TLI
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string tliAppData(string appName, string key)
        {
            // Always throws, so the return below it is never reached.
            SbaCcfException.Throw(String.Format("NO APP - {0}", appName));
            return null;
        }

        /// <summary>
        /// Get app variable
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string tliAppData(string key)
        {
            // Returns null, so IsSbaRegistryToCcf looks up the subkey "{}".
            return null;
        }

        /// <summary>
        /// The name of current client app
        /// </summary>
        /// <returns></returns>
        public string tliAppCurrent()
        {
            return "";
        }

        /// <summary>
        /// Set logger to be used by TLI class
        /// </summary>
        /// <param name="logger"></param>
        public void TliSetLogger(LoggerDelegate logger)
        {
            _tliLogger = logger;
        }
        
        private void logMsg(string msg)
        {
            if (_tliLogger != null)
            {
                // Errors from the client logger are swallowed so that logging never breaks a call.
                try
                {
                    string m = "= SbaCcf TLI = " + msg;
                    _tliLogger(m);
                }
                catch (System.Exception)
                {
                }
            }
        }
        
        /// <summary>
        /// Restarts TLI
        /// </summary>
        /// <returns></returns>
        public bool Restart()
        {
            return false;
        }

        /// <summary>
        /// Initialize this instance
        /// TLI must be up and running with active connection
        /// TLI initialization must also set the app name
        /// </summary>
        /// <returns></returns>
        public TliStatus Init()
        {
            return Init(null);
        }
        
        /// <param name="appName"></param>
        /// <returns></returns>
        public TliStatus Init(string appName)
        {
            // The appName is ignored; the result is always TLI_NOT_INSTALLED.
            _status = TliStatus.TLI_NOT_INSTALLED;
            return _status;
        }

        public TliStatus Init0(string appName)
        {

            _status = TliStatus.TLI_NOT_INSTALLED;
            return _status;
        }
        
        // most every action should verify the TLI status
        private TliStatus getState()
        {
            _status = TliStatus.TLI_NOT_INSTALLED;
            return _status;
        }

        /// <summary>
        /// return information about found associates
        /// </summary>
        /// <returns></returns>
        public List<Object> FindAssociates()
        {
            return new List<Object>();
        }
        
        public bool tliAssociateHasThisApp(Object dataAssociate)
        {
            return false;
        }

        public SbaCcfColleague ColleagueData(Object data)
        {
            return null;
        }

        /// <summary>
        /// Always null, so newConversationHandler would throw "Invalid Colleague" if it were ever
        /// called.
        /// </summary>
        public SbaCcfAssociate AssociateData(Object data)
        {
            return null;
        }

        /// <summary>
        /// Send an invitation
        /// </summary>
        /// <param name="objColleague"></param>
        /// <returns></returns>
        public bool SendInvitation(Object objColleague, out Object objConversation, int waitForInvitationResponse)
        {
            // Always rejects, so InitiateConversation would return null here.
            objConversation = null;
            return false;
        }
        
        /// <summary>
        /// Return current user
        /// </summary>
        /// <returns></returns>
        public Object Me()
        {
            return null;
        }
        public Object MeAssociate()
        {
            return null;
        }

        public int tliReadBegin(Object tliData, byte [] buffer, AsyncCallback onReceipt)
        {
            // for this to really work we must setup a conversation
            return 1; // error
        }

        public int tliReadReceived(Object tliData, Object res)
        {
            return 0;
        }             
        
        public void tliCloseConversation(Object tliData)
        {
        }

        public int SendMessage(Object data, string msg, TliErrorDelegate errDelegate)
        {
            return 0;

        }
        
        /// <summary>
        /// The handler setters drop their handlers, so no invitations or events are ever delivered.
        /// </summary>
        public void SetTheInvitationHandler(TliInvitationHandlerDelegate handler)
        {
        }
        public void SetTheNewConversationHandler(TliNewConversationHandlerDelegate handler)
        {
        }

        public void SetTheConversationEventHandler(TliConversationEventHandlerDelegate handler)
        {
        }

        public void tliSetTheAssociatesChangeHandler(SbaCcfNotifierDelegate handler)
        {
        }
    }
}
