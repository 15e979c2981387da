/*
 * Exercises the SbaCcf singleton end to end over the stub transport, with alice as the local user.
 * The constructor clears the logger and every handler on the shared Instance, resets the
 * invitation timeout, points SPEEDY_TLI_DIR at a fresh folder and calls Init, so earlier tests
 * leave nothing behind. Other users are separate Tli peers made by Peer. Bob adds a fixed
 * invitation answer, and Talk starts a conversation from alice and returns bob's end of the link.
 * WaitFor and Read each give up after about 5 s, so a broken test fails an assertion instead of
 * hanging. Notifications arrive on transport threads and are recorded under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SpeedyTli;
using Xunit;

namespace Intel.SBA.SbaCcf.Tests
{
    /// <summary>
    /// SbaCcf.Instance over SbaTliSpeedy as user alice; the other side is a second stand-in peer
    /// in the same temporary SPEEDY_TLI_DIR.
    /// </summary>
    public class SbaCcfTests : IDisposable
    {
        private const string App = "SbaCcfTests";
        private readonly SbaCcf _ccf = SbaCcf.Instance;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SbaCcfTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Ids passed to the conversation's notification callback; locked because transport threads
        /// add to it while Notified reads it.
        /// </summary>
        private readonly List<int> _notifications = new List<int>();

        public SbaCcfTests()
        {
            TestEnvironment.Use();
            Environment.SetEnvironmentVariable("SPEEDY_TLI_DIR", _dir);
            Environment.SetEnvironmentVariable("SPEEDY_TLI_USER", "alice");
            // Instance outlives each test, so handlers and the logger set by an earlier test are
            // cleared here.
            _ccf.SetLogger(null);
            _ccf.SetTheConversationRequestHandler(null);
            _ccf.SetTheNewConversationHandler(null);
            _ccf.SetTheAssociatesChangeHandler(null);
            // 5000 ms by default; DeclinedOrUnansweredInvitationLeavesNoConversation lowers it to
            // 200, and the next constructor puts it back.
            _ccf.InvitationRequestTimeout = 5000;
            _ccf.Init(App);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static Tli Peer(string user, string app)
        {
            // Tli reads SPEEDY_TLI_USER during Init, so the name is set just for that call and
            // reset to alice, keeping later Init calls on _ccf as alice.
            Environment.SetEnvironmentVariable("SPEEDY_TLI_USER", user);
            var peer = new Tli();
            peer.Init(app);
            Environment.SetEnvironmentVariable("SPEEDY_TLI_USER", "alice");
            return peer;
        }

        /// <summary>
        /// A peer that answers every invitation with answer and hands each accepted link on.
        /// </summary>
        private static Tli Bob(int answer, List<TliLink> links)
        {
            Tli bob = Peer("bob", App);
            // The answer is fixed when bob is made: 0 accepts, and 1 declines, per Tli's
            // documented rule.
            bob.InvitationHandler = p => answer;
            // Locked because the handler runs on bob's listener tasks while the test thread reads
            // the list.
            bob.NewConversationHandler = (p, link) => { lock (links) links.Add(link); };
            return bob;
        }

        private SbaCcfAssociate Associate(string name)
        {
            var associates = new List<SbaCcfAssociate>();
            // False lists peers of every app, not only this one; Single throws unless exactly one
            // peer has the name.
            _ccf.FindAssociates(associates, false);
            return associates.Single(a => a.Name == name);
        }

        private SbaCcfConversation Talk(out TliLink bobLink)
        {
            var links = new List<TliLink>();
            Bob(0, links);
            // The link reaches bob's handler on a separate task, so Talk waits for it before
            // reading links[0].
            SbaCcfConversation c = _ccf.InitiateConversation(Associate("bob"), (id, data) => { lock (_notifications) _notifications.Add(id); });
            WaitFor(() => links.Count == 1);
            bobLink = links[0];
            return c;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Tries up to 100 times, 50 ms apart (about 5 s); the final assertion re-checks, so a
            // condition that turns true late still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        private static string Read(TliLink link)
        {
            var buffer = new byte[1024];
            // The callback does nothing; completion is awaited through AsyncWaitHandle. Messages
            // longer than the 1024-byte buffer are cut, and a closed link reads as 0 bytes, giving
            // "".
            IAsyncResult read = link.BeginRead(buffer, r => { });
            Assert.True(read.AsyncWaitHandle.WaitOne(5000));
            return Utils.bytes2string(Utils.copyBytes(buffer, link.EndRead(read)));
        }

        private bool Notified(SbaCcfConversationNotification notification)
        {
            lock (_notifications) return _notifications.Contains((int)notification);
        }

        [Fact]
        public void InitMakesTheLibraryAvailable()
        {
            // A second Init on an already initialized instance must still report OK.
            Assert.Equal(SbaCcf.SbaCcfStatus.SBACCF_OK, _ccf.Init(App));
            Assert.Equal(SbaCcf.SbaCcfStatus.SBACCF_OK, _ccf.Status);
            Assert.True(_ccf.IsAvailable);
        }

        [Fact]
        public void FailedInitShowsInStatusAndLaterCallsThrow()
        {
            // A file at the path given as the folder makes creating the directory fail, so Init
            // reports not available.
            string notAFolder = Path.Combine(_dir, "file");
            File.WriteAllText(notAFolder, "");
            Environment.SetEnvironmentVariable("SPEEDY_TLI_DIR", notAFolder);

            Assert.Equal(SbaCcf.SbaCcfStatus.SBACCF_NOT_AVAILABLE, _ccf.Init(App));
            Assert.False(_ccf.IsAvailable);
            var e = Assert.Throws<SbaCcfException>(() => _ccf.FindAssociates(new List<SbaCcfAssociate>()));
            Assert.StartsWith("SbaCcf Status is : SBACCF_NOT_AVAILABLE (", e._details);
        }

        [Fact]
        public void RestartListensAgain()
        {
            Tli bob = Peer("bob", App);
            _ccf.SetTheNewConversationHandler(c => 0);
            // After Restart, bob looks alice up again, so the invitation goes to whatever port
            // alice's listing now holds.
            Assert.True(_ccf.Restart());

            TliLink link;
            Assert.True(bob.Invite(bob.FindPeers().Single(p => p.Name == "alice"), 5000, out link));
        }

        [Fact]
        public void GetVersionsNamesLibraryAndTransport()
        {
            string sbaCcf, tli;
            _ccf.GetVersions(out sbaCcf, out tli);
            Assert.Equal("SbaCcf: 0.6.5", sbaCcf);
            Assert.Equal("Speedy: " + Tli.Version, tli);
        }

        [Fact]
        public void MeIsTheTransportsUser()
        {
            SbaCcfColleague me = _ccf.Me();
            SbaCcfAssociate meAssociate = _ccf.MeAssociate();
            Assert.Equal("alice", me.Name);
            Assert.Equal("alice", meAssociate.Name);
            Assert.Equal(me.ID, meAssociate.ID);
            Assert.Equal(me.ID, meAssociate.Colleague.ID);
        }

        [Fact]
        public void FindAssociatesKeepsThisAppsPeersUnlessAskedForAll()
        {
            // Carol uses another app, so only the call with false includes her.
            Peer("bob", App);
            Peer("carol", "OtherApp");
            var associates = new List<SbaCcfAssociate>();

            // The same list is passed twice and the second result must be exactly bob and carol,
            // so FindAssociates replaces the list's contents instead of appending to them.
            _ccf.FindAssociates(associates);
            Assert.Equal(new[] { "bob" }, associates.Select(a => a.Name));
            Assert.Equal("bob", associates[0].Colleague.Name);

            _ccf.FindAssociates(associates, false);
            Assert.Equal(new[] { "bob", "carol" }, associates.Select(a => a.Name).OrderBy(n => n));
        }

        [Fact]
        public void AssociatesChangeIsNotified()
        {
            int changes = 0;
            // Interlocked because the change handler runs on another thread than the test.
            _ccf.SetTheAssociatesChangeHandler(n => Interlocked.Increment(ref changes));
            Peer("dave", App);
            WaitFor(() => changes > 0);
        }

        [Fact]
        public void AppDataGivesTheAppTypeIdOfTheCurrentApp()
        {
            Assert.Equal(App, _ccf.AppCurrent());
            string id = _ccf.AppData("APP_TYPE_ID");
            // Guid.Parse throws when the value is not a GUID, which fails the test.
            Guid.Parse(id);
            Assert.Null(_ccf.AppData("NO_SUCH_KEY"));

            _ccf.Init("OtherApp");
            Assert.Equal("OtherApp", _ccf.AppCurrent());
            // The id depends on the app name: another name gives another id, and initializing
            // again with App gives back the first one.
            Assert.NotEqual(id, _ccf.AppData("APP_TYPE_ID"));
            _ccf.Init(App);
            Assert.Equal(id, _ccf.AppData("APP_TYPE_ID"));
        }

        [Fact]
        public void LoggerReceivesTheTransportsLines()
        {
            var lines = new List<string>();
            _ccf.SetLogger(lines.Add);
            _ccf.Init(App);
            Assert.Contains("= SbaCcf TLI = Init " + App, lines);
        }

        [Fact]
        public void InitiateConversationReachesConversing()
        {
            TliLink bobLink;
            SbaCcfConversation c = Talk(out bobLink);
            Assert.Equal(SbaCcfConversationState.Conversing, c.State);
            Assert.Equal(SbaCcfConversationType.Conversation_Initiator, c.Type);
            Assert.Equal("bob", c.ColleagueName);
            Assert.True(Notified(SbaCcfConversationNotification.Invitation_Accepted));
        }

        [Fact]
        public void IncomingConversationGoesThroughBothHandlers()
        {
            string requester = null;
            SbaCcfConversation incoming = null;
            // The request handler sees the inviting associate before the conversation exists;
            // returning 0 lets it continue.
            _ccf.SetTheConversationRequestHandler(a => { requester = a.Name; return 0; });
            _ccf.SetTheNewConversationHandler(c => { incoming = c; return 0; });
            Tli bob = Peer("bob", App);

            TliLink link;
            Assert.True(bob.Invite(bob.FindPeers().Single(p => p.Name == "alice"), 5000, out link));
            WaitFor(() => incoming != null);
            Assert.Equal("bob", requester);
            Assert.Equal(SbaCcfConversationType.Conversation_Responder, incoming.Type);
            Assert.Equal(SbaCcfConversationState.Conversing, incoming.State);

            link.Send(Utils.string2bytes("hi"));
            // A single framed send from bob's raw link counts as one received message.
            WaitFor(() => incoming.NumReceivedMessages == 1);
        }

        [Fact]
        public void MessagesGoBothWaysInOrder()
        {
            TliLink bobLink;
            SbaCcfConversation c = Talk(out bobLink);

            // The non-ASCII text must survive the round trip; SendMessage returns 0 on success and
            // nonzero for null.
            Assert.Equal(0, c.SendMessage("héllo"));
            Assert.Equal("héllo", Read(bobLink));
            Assert.NotEqual(0, c.SendMessage(null));

            bobLink.Send(Utils.string2bytes("one"));
            bobLink.Send(Utils.string2bytes("twö"));
            // Both messages are queued, and GetNextMessage returns them first in, first out, then
            // null once the queue is empty.
            WaitFor(() => c.NumReceivedMessages == 2);
            Assert.True(Notified(SbaCcfConversationNotification.Message_Received));
            Assert.Equal("one", c.GetNextMessage());
            Assert.Equal("twö", c.GetNextMessage());
            Assert.Null(c.GetNextMessage());
        }

        [Fact]
        public void EndClosesTheLinkAndForgetsTheConversation()
        {
            TliLink bobLink;
            SbaCcfConversation c = Talk(out bobLink);
            c.End();
            // After End, bob's read sees the connection close, and Read turns that 0-byte result
            // into "".
            Assert.Equal("", Read(bobLink));
            // Once ended, the conversation no longer blocks a new invitation to the same
            // associate, whereas ConversationNeedsANewAndRealAssociate shows that a live one does.
            Assert.NotNull(_ccf.InitiateConversation(c.Associate, null));
        }

        [Fact]
        public void RemoteCloseTerminatesTheConversation()
        {
            TliLink bobLink;
            SbaCcfConversation c = Talk(out bobLink);
            // The message sent just before the close must still be readable after the conversation
            // terminates.
            bobLink.Send(Utils.string2bytes("bye"));
            bobLink.Close();
            WaitFor(() => c.State == SbaCcfConversationState.Conversation_Terminated);
            Assert.True(Notified(SbaCcfConversationNotification.Conversation_Closed_Remote));
            Assert.Equal("bye", c.GetNextMessage());
        }

        [Fact]
        public void DeclinedOrUnansweredInvitationLeavesNoConversation()
        {
            Tli bob = Bob(1, new List<TliLink>());
            SbaCcfAssociate associate = Associate("bob");
            Assert.Null(_ccf.InitiateConversation(associate, null));

            var answer = new ManualResetEvent(false);
            // Bob's handler blocks, so with the 200 ms timeout the invitation goes unanswered;
            // answer.Set then releases the blocked handler.
            bob.InvitationHandler = p => { answer.WaitOne(); return 0; };
            _ccf.InvitationRequestTimeout = 200;
            Assert.Null(_ccf.InitiateConversation(associate, null));
            answer.Set();

            bob.InvitationHandler = p => 0;
            // The third argument gives this call its own timeout in place of
            // InvitationRequestTimeout.
            Assert.NotNull(_ccf.InitiateConversation(associate, null, 5000));
        }

        [Fact]
        public void ConversationNeedsANewAndRealAssociate()
        {
            TliLink bobLink;
            SbaCcfConversation c = Talk(out bobLink);
            // Inviting an associate who already has a live conversation throws, and so does a null
            // associate.
            Assert.Throws<SbaCcfException>(() => _ccf.InitiateConversation(c.Associate, null));
            Assert.Throws<SbaCcfException>(() => _ccf.InitiateConversation(null, null));
        }
    }
}
