/*
 * Runs one conversation with an associate over a transport link. Initiate (outgoing) or Accept
 * (incoming) moves the state to Conversing and starts a read loop: receive asks the transport to
 * read into a reused buffer, and received decodes each chunk as UTF-8, queues it, notifies the
 * client and reads again. The loop stops when a read returns no bytes, which marks the
 * conversation terminated. SendMessage requires Conversing, while GetNextMessage also works once
 * Terminated. End unregisters the conversation from SbaCcf and closes the link.
 */
using System;
using System.Collections.Generic;

namespace Intel.SBA.SbaCcf
{
    /// <summary>
    /// The activity we have or are having now
    /// </summary>
    public enum SbaCcfConversationActivity
    {
        Init = 0,
        Opening = 1,
        Converse = 2,
        Closed = 3
    }
    
    /// <summary>
    /// Cast to int when passed to the notification handler, so these numbers are what clients
    /// receive.
    /// </summary>
    public enum SbaCcfConversationNotification
    {
        Invitation_Sent = 0,
        Invitation_Accepted = 1,
        Invitation_Rejected = 2,
        Conversation_Started = 3,
        Conversation_Closed_Remote = 4,
        Conversation_Closed_Local = 5,
        Message_Received = 6,
    }
    
    public class SbaCcfConversation : IDisposable
    {
        SbaCcfConversationType _type;
        SbaCcfConversationState _state;
        SbaCcfAssociate _associate;

        /// <summary>
        /// Client callback, cleared by End so no notification reaches the client after that.
        /// </summary>
        internal SbaCcfNotificationDelegate _notificationHandler;
        
        internal Object tliData; // this is the active conversation in the tli
        
        public SbaCcfConversationType Type
        {
            get { return _type; }
            internal set { _type = value; }
        }
        public SbaCcfConversationState State
        {
            get { return _state; }
            internal set { _state = value; }
        }
        
	public SbaCcfAssociate Associate
        {
            get { return _associate; }
            internal set { _associate = value; }
        }

	public SbaCcfNotificationDelegate NotificationHandler
        {
            get { return _notificationHandler; }
            set { _notificationHandler = value; }
        }
	/// <summary>
	/// Does nothing when no handler is set. Otherwise it calls the handler synchronously; for
	/// message notifications that runs on the thread executing the read callback.
	/// </summary>
	private void sendNotification(SbaCcfConversationNotification notification, Object objData)
        {
            if (_notificationHandler != null)
            {
                _notificationHandler((int)notification, null);
            }
        }
        private void sendNotification(SbaCcfConversationNotification notification)
        {
            sendNotification(notification, null);
        }

        /// <summary>
        /// A convenience function for repetitive API calls
        /// </summary>
        public string ColleagueName
        {
            get
            {
                string n = "";
                if (_associate != null && _associate.Colleague != null)
                {
                    n = _associate.Colleague.Name;
                }
                return n;
            }
        }
        
        /// <summary>
        /// One buffer, 16384 + 1 bytes, reused for every read on this conversation. received copies
        /// out the bytes read before starting the next read into it.
        /// </summary>
        private byte[] _receiveBuffer = new byte[MAX_MSG_SIZE + 1];

        /// <summary>
        /// Static, so the message queues of all conversations share one lock.
        /// </summary>
        private static readonly Object SyncObject = new Object();

        internal SbaCcfConversation()
        {
            State = SbaCcfConversationState.Conversation_Inactive;
            Type = SbaCcfConversationType.Conversation_None;
            _messages = new List<string>();
            _notificationHandler = null;
        }

        /// <summary>
        /// Blocks in the transport until the invitation is answered or times out. The link handle
        /// comes back through tliData either way.
        /// </summary>
        internal SbaCcfConversationState Initiate(int invitationTimeout)
        {
            Type = SbaCcfConversationType.Conversation_Initiator;
            State = SbaCcfConversationState.Inviting;
            bool worked = SbaCcf.tli.SendInvitation(this.Associate.tliData, out tliData, invitationTimeout);
            if (worked)
            {
                State = SbaCcfConversationState.Invitation_Accepted;
                // Invitation_Accepted is only held while the notification goes out; Converse needs
                // Conversing to start reading.
                sendNotification(SbaCcfConversationNotification.Invitation_Accepted);
                State = SbaCcfConversationState.Conversing;
                Converse();
            }
            else
            {
                State = SbaCcfConversationState.Invitation_Rejected;
                sendNotification(SbaCcfConversationNotification.Invitation_Rejected);
            }
            return State;
        }

        /// <summary>
        /// tliData must already hold the link; newConversationHandler sets it before calling.
        /// </summary>
        internal SbaCcfConversationState Accept()
        {
            Type = SbaCcfConversationType.Conversation_Responder;
            State = SbaCcfConversationState.Invitation_Accepted;
            State = SbaCcfConversationState.Conversing;
            Converse();
            return State;
        }

        /// <summary>
        /// Always returns Conversation_Inactive, since Dispose sets it just before.
        /// </summary>
        public SbaCcfConversationState End()
        {
            SbaCcf.Instance.conversationRemove(this);
            if (tliData != null)
            {
                SbaCcf.tli.tliCloseConversation(tliData);
            }
            _notificationHandler = null;
            Dispose();
            return State;
        }

        public SbaCcfConversationState Converse()
        {
            // Throws unless Conversing, so Converse cannot restart reading on an ended or
            // terminated conversation.
            chkState();
            if (State == SbaCcfConversationState.Conversing && receive() == 0)
                State = SbaCcfConversationState.Conversing;
            return State;
        }

        /// <summary>
        /// Throws with the current state in the message when it differs from the expected one.
        /// </summary>
        private void chkState(SbaCcfConversationState state)
        {
            if (_state != state)
            {
                SbaCcfException.Throw(String.Format("Conversation State is : {0}", _state));
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Only resets the state; the link is closed by End, not here.
        /// </summary>
        public void Dispose()
        {
            _state = SbaCcfConversationState.Conversation_Inactive;
        }

        #endregion

        private void chkState()
        {
            if (State == SbaCcfConversationState.Conversing)
            {
                return;
            }
            chkState(SbaCcfConversationState.Conversing);
        }

        private SbaCcfConversationState Converse(SbaCcfNotificationDelegate ConversationChange)
        {
            return State;
        }

        /// <summary>
        /// Nonzero from the transport means the read never started. The client then hears
        /// Conversation_Closed_Remote and the state becomes Conversation_Inactive. A zero result
        /// leaves the state alone.
        /// </summary>
        private int receive()
        {
            int res = 0;
            int isErr = SbaCcf.tli.tliReadBegin(this.tliData, _receiveBuffer, received);
            if (isErr != 0)
            {
                sendNotification(SbaCcfConversationNotification.Conversation_Closed_Remote);
                State = SbaCcfConversationState.Conversation_Inactive;
                res = 1;
            }
            return res;
        }

        /// <summary>
        /// Completion callback for tliReadBegin: a positive count is a message, while zero or less
        /// ends the loop.
        /// </summary>
        private void received(System.IAsyncResult res)
        {
            int bytesRead = SbaCcf.tli.tliReadReceived(tliData, res);
            if (bytesRead > 0)
            {
                // The bytes are copied first because the next receive reuses _receiveBuffer.
                // Example: 5 bytes read give a 5-byte array, decoded into one string.
                byte[] theBytes = Utils.copyBytes(_receiveBuffer, bytesRead);
                string msg = Utils.bytes2string(theBytes);
                lock (SyncObject)
                {
                    _messages.Add(msg);
                }
                // The message is queued before the notification, so a handler can fetch it with
                // GetNextMessage at once.
                sendNotification(SbaCcfConversationNotification.Message_Received);
                receive();
            }
            else
            {
                sendNotification(SbaCcfConversationNotification.Conversation_Closed_Remote);
                // Terminated rather than Inactive, so GetNextMessage can still drain the queue.
                State = SbaCcfConversationState.Conversation_Terminated;
            }
        }
        


        private List<string> _messages = null;

        #region Conversations

   	public bool HaveReceivedMessages
   	{
   		get {
   			return NumReceivedMessages > 0;
   		}
   	}

   	public int NumReceivedMessages
   	{
   		get {
   			if (_messages == null)
   			{
   				return 0;
   			}
   			return _messages.Count; 
   		}
   	}
   	
   	/// <summary>
   	/// Messages received before the remote side closed can still be read.
   	/// </summary>
   	public string GetNextMessage()
   	{
   		// Any state other than Conversing or Terminated, such as Inactive after End, throws here.
   		if (State != SbaCcfConversationState.Conversation_Terminated)
   		{
   			chkState();
   		}
   		// Stays null when nothing is queued.
   		string msg = null;
   		lock (SyncObject)
   		{
   			if (HaveReceivedMessages)
   			{
   				// Oldest message first.
   				msg = _messages[0];
   				_messages.RemoveAt(0);
   			}
   		}
   		return msg;
   	}

        #endregion

   	/// <summary>
   	/// error handler for sendMessage/channelsendmessage
   	/// </summary>
   	/// <returns></returns>
   	private int errHandler(Object obj, int val1, int val2)
   	{
   		return 0;
   	}

   	/// <summary>
   	/// Returns what the transport returns: 0 once the message is sent.
   	/// </summary>
   	public int SendMessage(string msg)
   	{
   		chkState();
   		// With the TLI transport, the message is encoded as UTF-8, and a send failure calls
   		// errHandler and returns 1.
   		return SbaCcf.tli.SendMessage(this.tliData, msg, errHandler);
   	}
        
        /// <summary>
        /// 16 KiB read size. As a static readonly field it is initialized before any instance, so
        /// the buffer field above can use it.
        /// </summary>
        private static readonly int MAX_MSG_SIZE = 16 * 1024;
    }
}
