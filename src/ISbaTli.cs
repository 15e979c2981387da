/*
 * Declares the transport contract behind SbaCcf: startup and status, version and app data, logger
 * and callback registration, associate discovery, and conversation send, asynchronous read and
 * close. Associates, colleagues and conversations cross it as opaque Object handles that only the
 * implementing transport understands. SbaCcf keeps these handles in tliData fields and hands them
 * back unchanged. SbaCcf chooses between an implementation over the TLI library and a NULL one.
 */
using System;
using System.Collections.Generic;

namespace Intel.SBA.SbaCcf
{
    /// <summary>
    /// Logging api
    /// </summary>
    /// <param name="msg"></param>
    public delegate void LoggerDelegate(string msg);

    /// <summary>
    /// THIS IS AN EXACT INTERFACE TO THE TLI provided library
    /// IT IS NOT Intended to be used directly but through SbaCcf
    /// </summary>
    public interface ISbaTli
    {
        bool Restart();
        TliStatus Init();
        TliStatus Init(string appName);
        void GetVersion(out string tliImplementation, out string tliVersion);
        string tliAppData(string key);
        TliStatus tliStatus(bool reCheck);
        string tliErrDetails();
        void TliSetLogger(LoggerDelegate logger);
        
        void SetTheInvitationHandler(TliInvitationHandlerDelegate handler);
        void SetTheNewConversationHandler(TliNewConversationHandlerDelegate handler);
        void SetTheConversationEventHandler(TliConversationEventHandlerDelegate handler);
        void tliSetTheAssociatesChangeHandler(SbaCcfNotifierDelegate handler);
        

        List<Object> FindAssociates();
        bool tliAssociateHasThisApp(Object dataAssociate);
        string tliAppCurrent();
        SbaCcfAssociate AssociateData(Object data);
        SbaCcfColleague ColleagueData(Object data);

        
        bool SendInvitation(Object dataAssociate, out Object dataConversation, int invitationTimeout);
        int SendMessage(Object data, string msg, TliErrorDelegate errDelegate);
        
        /// <summary>
        /// Starts an asynchronous read into buffer and returns nonzero when the read cannot start.
        /// onReceipt later gets the IAsyncResult, which goes to tliReadReceived to learn the byte
        /// count.
        /// </summary>
        int tliReadBegin(Object tliData, byte [] buffer, AsyncCallback onReceipt);
        int tliReadReceived(Object tliData, Object res);
        void tliCloseConversation(Object dataConversation);
        Object Me();
        Object MeAssociate();
     
    }
}
