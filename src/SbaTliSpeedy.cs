/*
 * Adapts the TLI library's Tli object to ISbaTli and builds the SbaCcf data objects from it.
 * Handles cross the interface as plain objects: a TliPeer for an associate, a TliLink for a
 * conversation, and a TliColleagueData wrapping a peer for a colleague. Each method casts back to
 * the kind it expects. Library callbacks are bound with lambdas that forward to the SbaCcf
 * delegates. The file also holds that wrapper class and the string parameter map in which
 * associates and colleagues keep their fields.
 */
using System;
using System.Collections.Generic;
using SpeedyTli;

namespace Intel.SBA.SbaCcf
{
    /// <summary>
    /// Transport over the Speedy TLI library.
    /// </summary>
    internal class SbaTliSpeedy : ISbaTli
    {
        private static readonly Object SyncObject = new Object();
        private static SbaTliSpeedy _instance = null;

        private readonly string _tliImplementation = "Speedy";
        /// <summary>
        /// Created with the singleton, so a failure constructing Tli surfaces inside SbaCcf.loadTli
        /// and selects the NULL transport.
        /// </summary>
        private readonly Tli _tli = new Tli();

        private LoggerDelegate _tliLogger;

        /// <summary>
        /// Double-checked lock, as in SbaCcf.Instance.
        /// </summary>
        public static SbaTliSpeedy Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new SbaTliSpeedy();
                        }
                    }
                }
                return _instance;
            }
        }

        private SbaTliSpeedy()
        {
        }

        public bool Restart()
        {
            logMsg("Restart");
            return _tli.Restart();
        }

        public TliStatus Init()
        {
            return Init(null);
        }

        public TliStatus Init(string appName)
        {
            logMsg("Init " + appName);
            // The library status is cast to TliStatus by number, and SbaCcf casts it again, so the
            // three enumerations must agree numerically.
            return (TliStatus)_tli.Init(appName);
        }

        public void GetVersion(out string tliImplementation, out string tliVersion)
        {
            tliImplementation = _tliImplementation;
            // Library version, which SbaCcf.getStatus checks against its minimum.
            tliVersion = Tli.Version;
        }

        public string tliAppData(string key)
        {
            return _tli.AppData(key);
        }

        public TliStatus tliStatus(bool reCheck)
        {
            return (TliStatus)_tli.Status;
        }

        public string tliErrDetails()
        {
            return _tli.ErrDetails;
        }

        public void TliSetLogger(LoggerDelegate logger)
        {
            _tliLogger = logger;
        }

        /// <summary>
        /// Logger exceptions are swallowed so logging cannot break a transport call.
        /// </summary>
        private void logMsg(string msg)
        {
            if (_tliLogger != null)
            {
                try
                {
                    _tliLogger("= SbaCcf TLI = " + msg);
                }
                catch (System.Exception)
                {
                }
            }
        }

        public void SetTheInvitationHandler(TliInvitationHandlerDelegate handler)
        {
            // The lambdas adapt the library's callback types to the SbaCcf delegates; setting a
            // handler replaces any earlier one on the library object.
            _tli.InvitationHandler = peer => handler(peer);
        }

        public void SetTheNewConversationHandler(TliNewConversationHandlerDelegate handler)
        {
            _tli.NewConversationHandler = (peer, link) => handler(peer, link);
        }

        /// <summary>
        /// The TLI raises no conversation events of its own.
        /// </summary>
        public void SetTheConversationEventHandler(TliConversationEventHandlerDelegate handler)
        {
        }

        public void tliSetTheAssociatesChangeHandler(SbaCcfNotifierDelegate handler)
        {
            // The library's value is forwarded unchanged to SbaCcf's associates-change callback.
            _tli.AssociatesChangeHandler = count => handler(count);
        }

        public List<Object> FindAssociates()
        {
            return new List<Object>(_tli.FindPeers());
        }

        public bool tliAssociateHasThisApp(Object dataAssociate)
        {
            // The cast throws InvalidCastException for anything but a TliPeer.
            return _tli.HasThisApp((TliPeer)dataAssociate);
        }

        public string tliAppCurrent()
        {
            return _tli.AppName;
        }

        public SbaCcfAssociate AssociateData(Object data)
        {
            // Anything but a TliPeer yields null, which SbaCcf treats as an invalid colleague.
            TliPeer peer = data as TliPeer;
            if (peer == null)
            {
                return null;
            }
            SbaCcfAssociate a = new SbaCcfAssociate();
            a.Name = peer.Name;
            a.ID = peer.ID;
            // The peer is wrapped because ColleagueData accepts only TliColleagueData; passing the
            // raw peer there would return null.
            a.Colleague = ColleagueData(new TliColleagueData { Data = peer });
            a.tliData = peer;
            return a;
        }

        public SbaCcfColleague ColleagueData(Object data)
        {
            TliColleagueData d = data as TliColleagueData;
            // Example: Me supplies such a wrapper and gets a colleague back, while the raw peer
            // from MeAssociate passed here gives null.
            TliPeer peer = d == null ? null : d.Data as TliPeer;
            if (peer == null)
            {
                return null;
            }
            SbaCcfColleague col = new SbaCcfColleague();
            col.Name = peer.Name;
            col.ID = peer.ID;
            return col;
        }

        public bool SendInvitation(Object dataAssociate, out Object dataConversation, int invitationTimeout)
        {
            TliLink link;
            // Waits inside the library for up to invitationTimeout. The link is handed back even
            // when the invitation is not accepted, and End later closes it if it is non-null.
            bool success = _tli.Invite((TliPeer)dataAssociate, invitationTimeout, out link);
            logMsg("Invitation " + (success ? "accepted" : "not accepted"));
            dataConversation = link;
            return success;
        }

        /// <summary>
        /// On any failure the message is logged, reported to errDelegate with code 1, and 1 is
        /// returned; otherwise 0.
        /// </summary>
        public int SendMessage(Object data, string msg, TliErrorDelegate errDelegate)
        {
            try
            {
                ((TliLink)data).Send(Utils.string2bytes(msg));
            }
            catch (System.Exception e)
            {
                logMsg("Send failed: " + e.Message);
                errDelegate(data, 1, 0);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 instead of throwing, which SbaCcfConversation.receive treats as the remote
        /// side closing.
        /// </summary>
        public int tliReadBegin(Object tliData, byte[] buffer, AsyncCallback onReceipt)
        {
            try
            {
                ((TliLink)tliData).BeginRead(buffer, onReceipt);
            }
            catch (System.Exception)
            {
                return 1;
            }
            return 0;
        }

        public int tliReadReceived(Object tliData, Object res)
        {
            // Returns the byte count read; zero ends the conversation's read loop.
            return ((TliLink)tliData).EndRead((IAsyncResult)res);
        }

        public void tliCloseConversation(Object dataConversation)
        {
            ((TliLink)dataConversation).Close();
        }

        public Object Me()
        {
            return new TliColleagueData { Data = _tli.Me };
        }

        public Object MeAssociate()
        {
            return _tli.Me;
        }
    }

    /// <summary>
    /// Gives colleague handles their own type, so ColleagueData and AssociateData can tell the two
    /// kinds of handle apart.
    /// </summary>
    public class TliColleagueData
    {
        public object Data;
    }
    
    /// <summary>
    /// Named parameter values
    /// </summary>
    public class SbaParamValueClass
    {
        private Dictionary<string, string> _paramValues;
        
        public SbaParamValueClass()
        {
            _paramValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// A missing parameter gives null rather than throwing.
        /// </summary>
        public string ParamValue(string parameter)
        {
            if (_paramValues.ContainsKey(parameter))
            {
                return _paramValues[parameter];
            }
            return null;
        }

        public void SetParamValue(string parameter, string data)
        {
            // Adds the entry or overwrites an existing one.
            _paramValues[parameter] = data;
        }

        /// <summary>
        /// The live dictionary, not a copy; changes made through it show up in ParamValue.
        /// </summary>
        public Dictionary<string, string> ParamValues
        {
            get { return _paramValues; }
        }
    }
}
