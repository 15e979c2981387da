// Stand-in for the TLI library (see README): peers of this machine list themselves in the folder
// SPEEDY_TLI_DIR names and talk over TCP on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SpeedyTli
{
    public enum TliState
    {
        TLI_OK = 0,
        TLI_NOT_INITED = 1,
        TLI_NOT_AVAILABLE = 3,
    }

    public class Tli
    {
        private static readonly byte[] Accepted = { 1 };
        private static readonly byte[] Declined = { 0 };

        private readonly TliPeer _me = new TliPeer { ID = Guid.NewGuid().ToString("N") };
        private string _dir;
        private TcpListener _listener;
        private Timer _watch;
        private string _peersSeen = "";

        public TliState Status = TliState.TLI_NOT_INITED;
        public string ErrDetails;

        /// <summary>
        /// 0 accepts an invitation; anything else, or a throw, declines it.
        /// </summary>
        public Func<TliPeer, int> InvitationHandler;
        public Action<TliPeer, TliLink> NewConversationHandler;
        /// <summary>
        /// Called with the number of peers found when peers come or go.
        /// </summary>
        public Action<int> AssociatesChangeHandler;

        public static string Version
        {
            get { return "3.0"; }
        }

        public TliPeer Me
        {
            get { return _me; }
        }

        public string AppName
        {
            get { return _me.App; }
        }

        public TliState Init(string appName)
        {
            _me.App = appName ?? "";
            return Open();
        }

        public bool Restart()
        {
            return Open() == TliState.TLI_OK;
        }

        private TliState Open()
        {
            try
            {
                if (_listener != null)
                {
                    _listener.Stop();
                }
                _me.Name = Environment.GetEnvironmentVariable("SPEEDY_TLI_USER") ?? Environment.UserName;
                _dir = Environment.GetEnvironmentVariable("SPEEDY_TLI_DIR") ?? Path.Combine(Path.GetTempPath(), "SpeedyTli");
                Directory.CreateDirectory(_dir);
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                _me.Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _me.Process = System.Diagnostics.Process.GetCurrentProcess().Id;
                _me.Write(_dir);
                Task.Run(() => Listen(_listener));
                _peersSeen = PeerIDs(FindPeers());
                if (_watch == null)
                {
                    _watch = new Timer(_ => Watch(), null, 200, 200);
                }
                Status = TliState.TLI_OK;
                ErrDetails = null;
            }
            catch (Exception e)
            {
                Status = TliState.TLI_NOT_AVAILABLE;
                ErrDetails = e.Message;
            }
            return Status;
        }

        /// <summary>
        /// APP_TYPE_ID is a GUID derived from the app name; other keys have no value.
        /// </summary>
        public string AppData(string key)
        {
            if (key != "APP_TYPE_ID")
            {
                return null;
            }
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(AppName))).ToString();
            }
        }

        /// <summary>
        /// Every other peer listed whose process still runs.
        /// </summary>
        public List<TliPeer> FindPeers()
        {
            return Directory.GetFiles(_dir, "*.peer").Select(TliPeer.Read)
                .Where(p => p != null && p.ID != _me.ID).ToList();
        }

        public bool HasThisApp(TliPeer peer)
        {
            return peer.App == AppName;
        }

        /// <summary>
        /// False on a decline, a refused connection, or no answer within timeout ms
        /// (Timeout.Infinite waits).
        /// </summary>
        public bool Invite(TliPeer peer, int timeout, out TliLink link)
        {
            link = null;
            try
            {
                var client = new TcpClient();
                client.Connect(IPAddress.Loopback, peer.Port);
                var candidate = new TliLink(client);
                candidate.Send(Encoding.UTF8.GetBytes(_me.ID));
                Task<byte[]> answer = candidate.ReadFrame();
                if (answer.Wait(timeout) && answer.Result != null && answer.Result[0] == Accepted[0])
                {
                    link = candidate;
                    return true;
                }
                candidate.Close();
            }
            catch (Exception)
            {
            }
            return false;
        }

        private async Task Listen(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Answer(new TliLink(client)));
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private async Task Answer(TliLink link)
        {
            try
            {
                byte[] id = await link.ReadFrame();
                TliPeer peer = FindPeers().FirstOrDefault(p => p.ID == Encoding.UTF8.GetString(id));
                int answer = 1;
                try
                {
                    if (peer != null && NewConversationHandler != null)
                    {
                        answer = InvitationHandler(peer);
                    }
                }
                catch (Exception)
                {
                }
                link.Send(answer == 0 ? Accepted : Declined);
                if (answer == 0)
                {
                    NewConversationHandler(peer, link);
                    return;
                }
            }
            catch (Exception)
            {
            }
            link.Close();
        }

        private void Watch()
        {
            try
            {
                List<TliPeer> peers = FindPeers();
                string seen = PeerIDs(peers);
                if (seen != _peersSeen)
                {
                    _peersSeen = seen;
                    if (AssociatesChangeHandler != null)
                    {
                        AssociatesChangeHandler(peers.Count);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string PeerIDs(List<TliPeer> peers)
        {
            return string.Join(",", peers.Select(p => p.ID).OrderBy(id => id));
        }
    }
}
