/*
 * Runs a console chat over the SbaCcf singleton. It first initializes the library with a logger
 * and prints the versions, the status, the local user and the associates it finds. Without an
 * argument it waits for the first incoming conversation; with one it invites the associate of that
 * name. It then sends each nonempty console line until input ends, "quit" is typed or the
 * conversation leaves Conversing, and ends the conversation. Main and the callback Notified share
 * _conversation, which both paths set before the chat loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Intel.SBA.SbaCcf;

namespace SbaCcfChat
{
    /// <summary>
    /// Chat between two users of this app: without an argument it answers the first incoming
    /// conversation, with an associate's name it starts one.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Set by the new-conversation handler when answering, or from InitiateConversation when
        /// inviting; read by the chat loop and by Notified.
        /// </summary>
        private static SbaCcfConversation _conversation;
        /// <summary>
        /// Starts unset, and only the new-conversation handler sets it, so the wait in the
        /// answering path returns once a conversation exists.
        /// </summary>
        private static readonly ManualResetEvent _started = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            SbaCcf ccf = SbaCcf.Instance;
            // Log lines go to standard error so they stay apart from the chat printed on standard
            // output.
            ccf.SetLogger(msg => Console.Error.WriteLine(msg));
            SbaCcf.SbaCcfStatus status = ccf.Init("SbaCcfChat");

            string sbaCcfVersion, tliVersion;
            ccf.GetVersions(out sbaCcfVersion, out tliVersion);
            Console.WriteLine("{0}, {1}", sbaCcfVersion, tliVersion);
            Console.WriteLine("Status: {0}", status);
            // The versions and status are printed before this check so a failed Init still shows
            // them; any status other than OK exits with 1.
            if (status != SbaCcf.SbaCcfStatus.SBACCF_OK)
            {
                return 1;
            }
            Console.WriteLine("Me: {0}", ccf.Me().Name);

            var associates = new List<SbaCcfAssociate>();
            ccf.FindAssociates(associates);
            foreach (SbaCcfAssociate a in associates)
            {
                Console.WriteLine("Associate: {0}", a.Name);
            }

            if (args.Length == 0)
            {
                // Answers 0 only while no conversation is held, so the first request can go
                // through and every later one gets 1.
                ccf.SetTheConversationRequestHandler(a => _conversation == null ? 0 : 1);
                // Stores the conversation and attaches Notified before releasing the waiting Main
                // thread.
                ccf.SetTheNewConversationHandler(c =>
                {
                    _conversation = c;
                    c.NotificationHandler = Notified;
                    _started.Set();
                    return 0;
                });
                Console.WriteLine("Waiting for a conversation...");
                // No timeout: without an incoming conversation the program waits here
                // indefinitely.
                _started.WaitOne();
            }
            else
            {
                // The match is exact and case-sensitive, and with duplicate names the first
                // associate found wins.
                SbaCcfAssociate associate = associates.Find(a => a.Name == args[0]);
                if (associate == null)
                {
                    Console.WriteLine("No associate is named {0}", args[0]);
                    return 1;
                }
                // Null here means no conversation came about; the tests show this for a declined
                // invitation and for one left unanswered past the timeout.
                _conversation = ccf.InitiateConversation(associate, Notified);
                if (_conversation == null)
                {
                    Console.WriteLine("{0} did not accept", args[0]);
                    return 1;
                }
            }

            Console.WriteLine("Talking with {0}; \"quit\" ends", _conversation.ColleagueName);
            string line;
            // The state is only checked after a line has been read, so a remote close ends the
            // loop on the next line entered.
            while ((line = Console.ReadLine()) != null && line != "quit"
                && _conversation.State == SbaCcfConversationState.Conversing)
            {
                if (line.Length > 0)
                {
                    _conversation.SendMessage(line);
                }
            }
            // Runs however the loop ended, including after the other side has already closed.
            _conversation.End();
            return 0;
        }

        /// <summary>
        /// Each Message_Received drains every queued message, so messages that arrive close
        /// together print in order. Ids other than the two handled here are ignored.
        /// </summary>
        private static void Notified(int id, object data)
        {
            if (id == (int)SbaCcfConversationNotification.Message_Received)
            {
                string msg;
                while ((msg = _conversation.GetNextMessage()) != null)
                {
                    Console.WriteLine("{0}: {1}", _conversation.ColleagueName, msg);
                }
            }
            else if (id == (int)SbaCcfConversationNotification.Conversation_Closed_Remote)
            {
                Console.WriteLine("{0} closed the conversation", _conversation.ColleagueName);
            }
        }
    }
}
