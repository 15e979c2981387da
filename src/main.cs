/*
 * Declares integer-backed enumerations for conversation state, conversation type, errors and a
 * status code, plus delegate signatures for notification, conversation-event, error, invitation
 * and new-conversation callbacks; the file holds no logic, so callers share only these fixed
 * numeric values and signatures.
 */
using System.ServiceProcess;
using System.Management;

namespace Intel.SBA.SbaCcf {
    public enum SbaCcfConversationState : int {
        Conversation_Inactive = 0,
        Inviting = 1,
        Invitation_Rejected = 2,
        Invitation_Accepted = 3,
        Invitation_Failed = 4,
        Conversing = 5,
        Message_Sent = 6,
        Message_Received = 7,
        Conversation_Terminated = 8,
    }

    public enum SbaCcfConversationType : int {
        Conversation_None = 0,
        Conversation_Initiator = 1,
        Conversation_Responder = 2,
        Conversation_Chat = 3,
    }

    /// <summary>
    /// The values are explicit and sparse, so casting any other integer still gives an SbaCcfError,
    /// just one with no named member.
    /// </summary>
    public enum SbaCcfError : int {
        ERR_TLI_AUTHORIZATION = 20,
        ERR_GENERAL = 999,
    }

    /// <summary>
    /// TLI_OK is zero, so a default-initialized TliStatus reads as TLI_OK.
    /// </summary>
    public enum TliStatus : int {
        TLI_OK = 0,
        TLI_NOT_INITED = 1,
        TLI_NOT_INSTALLED = 2,
        TLI_NOT_AVAILABLE = 3,
        TLI_NOT_ACTIVE = 4,
        TLI_BAD_VERSION = 5,
        TLI_NO_USER = 6,
        TLI_ERR_AUTHORIZATION = 7,
    }

    // Delegates
    public delegate void SbaCcfNotificationDelegate(int ID, object data);

    public delegate int SbaCcfNotifierDelegate(int val);

    public delegate int TliConversationEventHandlerDelegate(object objConversation, int type, object objData);

    public delegate int TliErrorDelegate(object obj, int val1, int val2);

    public delegate int TliInvitationHandlerDelegate(object dataAssociate);

    public delegate int TliNewConversationHandlerDelegate(object dataAssociate, object dataConversation);
}
