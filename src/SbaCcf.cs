/*
 * Presents the collaboration layer as a process-wide singleton over one static transport, chosen
 * once when the type initializes. Init registers SbaCcf's own callbacks with the transport and
 * records its status. Most public operations then re-query that status through chkStatus and throw
 * SbaCcfException unless it is OK. Outgoing conversations come from InitiateConversation and
 * incoming ones from the transport calling newConversationHandler; both go through conversationNew
 * into one list of live conversations, which SbaCcfConversation.End prunes. Client callbacks set
 * here are invoked from SbaCcf's own transport callbacks and are never registered with the
 * transport directly.
 */
using System;
using System.Collections.Generic;

namespace Intel.SBA.SbaCcf
{
    public class SbaCcf
    {
        /// <summary>
        /// Its return value becomes invitationHandler's return value to the transport.
        /// </summary>
        public delegate int ConversationRequestHandlerDelegate(SbaCcfAssociate colleague);

        /// <summary>
        /// Called for each incoming conversation before it is accepted; its return value is
        /// ignored.
        /// </summary>
        public delegate int NewConversationHandlerDelegate(SbaCcfConversation conversation);

        /// <summary>
        /// getStatus casts TliStatus straight into this enum, so each member must keep the same
        /// number as its TliStatus counterpart. The numbering skips 5.
        /// </summary>
        public enum SbaCcfStatus
        {
            SBACCF_OK = 0,
            SBACCF_NOT_INITED = 1,
            SBACCF_NOT_INSTALLED = 2,
            SBACCF_NOT_AVAILABLE = 3,
            SBACCF_NOT_ACTIVE = 4,
            SBACCF_NO_USER = 6,
            SBACCF_ERROR = 7,
        }
        
      #region Version

        private static readonly string _version = "0.6.5";
        
        /// <summary>
        /// Lowest transport version that getStatus accepts, compared with Utils.CompareVersions. A
        /// reported version of 2.4, or 2 (read as 2.0), sets SBACCF_ERROR.
        /// </summary>
        private static readonly string _MinTliVersion = "2.5";
        
      #endregion

        /// <summary>
        /// Holds the result of the last getStatus call; only getStatus and the constructor write
        /// it, so it can be stale between checks.
        /// </summary>
        private SbaCcfStatus _status = SbaCcfStatus.SBACCF_NOT_INITED;
        public SbaCcfStatus Status { get { return _status; } }

        /// <summary>
        /// Reads the cached status without asking the transport again; every
        /// SbaCcfAssociate.IsConnected answers from this.
        /// </summary>
        public bool IsAvailable
        {
            get { return _status == SbaCcfStatus.SBACCF_OK; }
        }

        /// <summary>
        /// Passes straight to the transport with no status check, so it works before Init as far as
        /// the transport allows.
        /// </summary>
        public string AppData(string key)
        {
            return tli.tliAppData(key);
        }

        public string AppCurrent()
        {
            return tli.tliAppCurrent();
        }

        public void GetVersions(out string SbaCCfVersion, out string tliVersion)
        {
            SbaCCfVersion = "SbaCcf: " + _version;

            string tliImpl;
            string tliVer;
            tli.GetVersion(out tliImpl, out tliVer);
            // Example: a transport reporting implementation Speedy and an empty version yields
            // Speedy: *unknown* for tliVersion.
            if (String.IsNullOrEmpty(tliVer))
            {
                tliVer = "*unknown*";
            }
            tliVersion = tliImpl + ": " + tliVer;

        }
        
        #region Singleton

        private static readonly Object SyncObject = new Object();
        private static SbaCcf _instance = null;
        
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static SbaCcf Instance
        {
            get
            {
                // Double-checked lock: the outer test skips locking once the instance exists, and
                // the inner test stops two threads that both saw null from building two instances.
                if (_instance == null)
                {
                    lock (SyncObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new SbaCcf();
                        }
                    }
                }
                return _instance;
            }
        }

      #endregion
        
        /// <summary>
        /// Live conversations, at most one per associate instance. Add and Remove run under
        /// ConversationsSyncObject.
        /// </summary>
        private List<SbaCcfConversation> _allConversations = new List<SbaCcfConversation>();
        /// <summary>
        /// Timeout.Infinite, which is -1, is passed unchanged to the transport's invitation call
        /// unless a caller sets another value.
        /// </summary>
        private int _invitationTimeout = System.Threading.Timeout.Infinite;

        private static readonly Object ConversationsSyncObject = new Object();
        
        private SbaCcf()
        {
            _status = SbaCcfStatus.SBACCF_NOT_INITED;
        }
        
        /// <summary>
        /// Attempt to restart the tli
        /// </summary>
        /// <returns></returns>
        public bool Restart()
        {
            // Neither re-registers callbacks nor refreshes the cached status.
            return tli.Restart();
        }

        /// <summary>
        /// Initialize this instance and the tli
        /// Should be called once by the client
        /// and before any SBA functions
        /// </summary>
        /// <returns></returns>
        public SbaCcfStatus Init()
        {
            // A null app name registers only the associates-change callback, not the invitation or
            // conversation callbacks.
            return Init(null);
        }

        /// <summary>
        /// Every call goes through this static transport, shared by all users of the singleton; it
        /// is the NULL transport when the TLI library cannot be loaded.
        /// </summary>
        internal static ISbaTli tli = loadTli();

        /// <summary>
        /// Runs once, from the static initializer of tli. Any exception while obtaining the
        /// TLI-backed transport, such as its library failing to load, falls back to the NULL
        /// transport. That transport's status is never OK, so every guarded operation throws.
        /// </summary>
        private static ISbaTli loadTli()
        {
            try
            {
                return speedyTli();
            }
            catch (System.Exception)
            {
                return SbaTliNULL.Instance;
            }
        }

        /// <summary>
        /// Kept apart so that a missing TLI library fails here, inside loadTli's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ISbaTli speedyTli()
        {
            return SbaTliSpeedy.Instance;
        }
        
        /// <summary>
        /// The logger goes to the transport, which prefixes each message and swallows exceptions
        /// the logger throws.
        /// </summary>
        public void SetLogger(LoggerDelegate logger)
        {
            _logger = logger;
            tli.TliSetLogger(logger);
        }
        
        /// <summary>
        /// If you have an associated APP
        /// you can initialize the system channel by
        /// specifying your appName
        /// OR pass in null to avoid initializing the system channel 
        /// </summary>
        /// <param name="appName"></param>
        /// <returns></returns>
        public SbaCcfStatus Init(string appName)
        {
            try
            {
                // The status returned here is not kept; chkStatus below asks the transport again.
                tli.Init(appName);
                tli.tliSetTheAssociatesChangeHandler(associatesChangeHandlerFromTli);

                // Only an app name enables incoming traffic. Without one, no invitation or
                // new-conversation callbacks reach this class, and the conversation list is left
                // as it was.
                if (appName != null)
                {
                    tli.SetTheConversationEventHandler(conversationEventHandler);
                    tli.SetTheInvitationHandler(invitationHandler);
                    tli.SetTheNewConversationHandler(newConversationHandler);
                    
                    _allConversations.Clear();
                }
                // Throws when the status is not OK or the transport version is too old; the catch
                // blocks below turn that into a returned status.
                chkStatus();
            }
            catch(SbaCcfException)
            {
                // EAT IT AND DIE ON FIRST USE
            }
            catch (System.Exception)
            {
                // EAT IT AND DIE ON FIRST USE
            }

            // Example: a failed version check sets SBACCF_ERROR before throwing, so Init returns
            // SBACCF_ERROR. If tli.Init itself throws, Status keeps its previous value,
            // SBACCF_NOT_INITED on first use.
            return _status;
        }

        private SbaCcfStatus getStatus()
        {
            _status = (SbaCcfStatus)tli.tliStatus(true);
            // Only an OK status reaches the version check, so a transport that is down reports its
            // own status rather than SBACCF_ERROR.
            if (_status == SbaCcfStatus.SBACCF_OK)
            {
                // check version
                string tliVer;
                string impl;
                tli.GetVersion(out impl, out tliVer);
                // An empty version reads as 0.0 and letters become zeros, so a version of beta
                // reads as 0000.0 and fails.
                if (Utils.CompareVersions(tliVer, _MinTliVersion) < 0)
                {
                    _status = SbaCcfStatus.SBACCF_ERROR;
                    SbaCcfException.Throw(string.Format("TLI (ccf) version {0} is less than {1}", tliVer, _MinTliVersion));
                }
            }
            return _status;
        }

        private void chkStatus(SbaCcfStatus status)
        {
            // Re-queries the transport on every call, so each guarded operation costs one status
            // query and refreshes Status.
            getStatus();
            if (_status != status)
            {
                string err = string.Format("SbaCcf Status is : {0}", _status.ToString());
                if (!string.IsNullOrEmpty(tli.tliErrDetails()))
                {
                    // Transport error text, when present, is appended in parentheses, as in SbaCcf
                    // Status is : SBACCF_NOT_INSTALLED (details).
                    err += string.Format(" ({0})", tli.tliErrDetails());
                }
                SbaCcfException.Throw(err);
            }
        }

        private void chkStatus()
        {
            chkStatus(SbaCcfStatus.SBACCF_OK);
        }
        
        /// <summary>
        /// Current User
        /// </summary>
        /// <returns></returns>
        public SbaCcfColleague Me()
        {
            // The transport's Me returns the colleague-shaped handle that ColleagueData accepts.
            // With the NULL transport both calls return null, so this returns null.
            return tli.ColleagueData(tli.Me());
        }
        
        public SbaCcfAssociate MeAssociate()
        {
            // MeAssociate returns the raw associate handle that AssociateData expects, a different
            // kind of handle from the one Me returns.
            return tli.AssociateData(tli.MeAssociate());
        }
        
        /// <summary>
        /// Handle a conversation request from a person trying to reach you
        /// </summary>
        /// <param name="handler"></param>
        public void SetTheConversationRequestHandler(ConversationRequestHandlerDelegate handler)
        {
            // Stored here only; invitationHandler consults it each time the transport reports an
            // invitation.
            _requestHandler = handler;
        }

        public void SetTheNewConversationHandler(NewConversationHandlerDelegate handler)
        {
            _newHandler = handler;
        }

        public void SetTheAssociatesChangeHandler(SbaCcfNotifierDelegate handler)
        {
            _associatesChangeHandler = handler;
        }

        /// <summary>
        /// Registered with the transport by Init. It forwards the value to the client handler, if
        /// any, and returns it unchanged.
        /// </summary>
        private int associatesChangeHandlerFromTli(int val)
        {
            if (_associatesChangeHandler != null)
            {
                _associatesChangeHandler(val);
            }
            return val;
        }

        /// <summary>
        /// Only affects later InitiateConversation calls that do not pass their own timeout.
        /// </summary>
        public int InvitationRequestTimeout
        {
            get { return _invitationTimeout; }
            set { _invitationTimeout = value; }
        }

        /// <summary>
        /// Create a conversation with a colleague
        /// </summary>
        /// <param name="associate"></param>
        /// <param name="ConversationChange"></param>
        /// <returns></returns>
        public SbaCcfConversation InitiateConversation(SbaCcfAssociate associate, SbaCcfNotificationDelegate ConversationChange)
        {
            return  InitiateConversation(associate, ConversationChange, _invitationTimeout);

        }
        
        /// <summary>
        /// Create a conversation with a colleague
        /// </summary>
        /// <param name="associate"></param>
        /// <param name="ConversationChange"></param>
        /// <param name="invitationTimeOut"></param>
        /// <returns></returns>
        public SbaCcfConversation InitiateConversation(SbaCcfAssociate associate, SbaCcfNotificationDelegate ConversationChange, int invitationTimeOut)
        {
            // The status is checked first, and the conversation is registered before the
            // invitation goes out, so a second conversation with the same associate instance is
            // rejected before anything is sent.
            chkStatus();           
            // IsConnected reflects the global status, not this associate, so once chkStatus has
            // passed only a null associate fails here.
            if (associate == null || !associate.IsConnected)
            {
                SbaCcfException.Throw(String.Format("Invalid Colleague for new conversation"));
            }
            SbaCcfConversation c = conversationNew(associate);
            c.NotificationHandler = ConversationChange;
            // Blocks in the transport's invitation call for up to invitationTimeOut, then starts
            // reading if the invitation was accepted.
            c.Initiate(invitationTimeOut);
            // Not Conversing covers both a rejected invitation and a read that could not start.
            // The conversation is then unregistered, its link closed if one was returned, and the
            // caller gets null.
            if (c.State != SbaCcfConversationState.Conversing)
            {
                conversationRemove(c);
                c.End();
                c = null;
            }
            return c;
        }
        
        /// <summary>
        /// Lookup conversation by associate
        /// </summary>
        /// <param name="associate"></param>
        /// <returns></returns>
        private SbaCcfConversation findConversation(SbaCcfAssociate associate)
        {
            if (associate == null)
            {
                return null;
            }
            // Reference comparison: SbaCcfAssociate does not override equality, and AssociateData
            // builds a new object on each call, so only the same associate instance matches.
            return _allConversations.Find(delegate(SbaCcfConversation conversation)
            {
                return conversation.Associate == associate;
            }
                );
        }

        /// <summary>
        /// Create a new conversation starting here
        /// </summary>
        /// 
        /// <param name="associate"></param>
        /// <returns></returns>
        internal SbaCcfConversation conversationNew(SbaCcfAssociate associate)
        {
            // Throws before anything is added, so a duplicate leaves the list unchanged.
            if (findConversation(associate) != null)
            {
                SbaCcfException.Throw(String.Format("Conversation already exists with {0}", associate.Name, associate.Colleague));
            }
            SbaCcfConversation c = new SbaCcfConversation();
            if (c != null)
            {
                c.Associate = associate;
                lock (ConversationsSyncObject)
                {
                    _allConversations.Add(c);
                }
            }
            return c;
        }

        /// <summary>
        /// REMOVE A CONVERSATION
        /// </summary>
        /// <param name="conversation"></param>
        internal void conversationRemove(SbaCcfConversation conversation)
        {
            // Removing a conversation that is not present does nothing, so End can call this after
            // InitiateConversation already has.
            lock (ConversationsSyncObject)
            {
                _allConversations.Remove(conversation);
            }
        }

        public void FindAssociates(List<SbaCcfAssociate> associates)
        {
            FindAssociates(associates, true);
        }
        
        /// <summary>
        /// Find associates
        /// </summary>
        /// <param name="associates"></param>
        /// <param name="forThisAppOnly"></param>
        public void FindAssociates(List<SbaCcfAssociate> associates, bool forThisAppOnly)
        {
            // Cleared before the status check, so a throw leaves the caller's list empty rather
            // than holding old results.
            associates.Clear();
            chkStatus();
            List<object> allAssociate = tli.FindAssociates();
            foreach (object a in allAssociate)
            {
                // With forThisAppOnly false every associate is converted; otherwise the transport
                // decides per associate whether it has this app.
                if (!forThisAppOnly || tli.tliAssociateHasThisApp(a))
                {
                    associates.Add(tli.AssociateData(a));
                }
            }
        }
        
    #region Invitation / Conversation Handlers
    
        private ConversationRequestHandlerDelegate _requestHandler;
        private LoggerDelegate _logger;
        private SbaCcfNotifierDelegate _associatesChangeHandler;
        
        /// <summary>
        /// Called by the transport for an incoming invitation. It throws like any guarded call when
        /// the status is not OK. It returns 0 when no request handler is set, otherwise the client
        /// handler's result.
        /// </summary>
        private int invitationHandler(object dataAssociate)
        {
            chkStatus();
            int res = 0;
            // copy to our library
            if (_requestHandler != null)
            {
                SbaCcfAssociate assoc = tli.AssociateData(dataAssociate);
                res = _requestHandler(assoc);
            }
            return res;
        }

        private NewConversationHandlerDelegate _newHandler;
        
        /// <summary>
        /// Called by the transport with an associate handle and the new conversation's link handle.
        /// </summary>
        private int newConversationHandler(object objAssociate, object objConversation)
        {
            SbaCcfAssociate assoc = tli.AssociateData(objAssociate);
            // A handle the transport cannot convert gives a null associate, and the exception goes
            // back into the transport's call.
            if (assoc == null || !assoc.IsConnected)
            {
                SbaCcfException.Throw(String.Format("Invalid Colleague for new conversation"));
            }
            SbaCcfConversation c = conversationNew(assoc);
            // The link must be stored before Accept, which starts reading on it.
            c.tliData = objConversation;
            if (_newHandler != null)
            {
                // Runs before Accept so the client can set NotificationHandler before the first
                // message can arrive.
                _newHandler(c);
            }
            c.Accept();
            // If reading could not start, End unregisters the conversation and closes its link.
            // The transport gets 0 either way.
            if (c.State != SbaCcfConversationState.Conversing)
            {
                c.End();
                c = null;
            }
            return 0;
        }

        /// <summary>
        /// Registered by Init, but returns 0 without acting on its arguments.
        /// </summary>
        private int conversationEventHandler(object objConversation, int type, object data)
        {
            return 0;
        }

      #endregion
    }
}
