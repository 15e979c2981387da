// Stand-in for the TLI library (see README): one conversation's connection. Each Send arrives as
// one read on the other side, length-prefixed on the wire.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SpeedyTli
{
    public class TliLink
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;

        internal TliLink(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void Send(byte[] data)
        {
            byte[] frame = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            lock (_stream)
            {
                _stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Reads the next message into buffer, cut to its length; callback runs when it ends.
        /// </summary>
        public IAsyncResult BeginRead(byte[] buffer, AsyncCallback callback)
        {
            Task<int> read = ReadInto(buffer);
            read.ContinueWith(t => callback(t));
            return read;
        }

        /// <summary>
        /// The byte count of the message read; 0 once the other side has closed.
        /// </summary>
        public int EndRead(IAsyncResult result)
        {
            var read = (Task<int>)result;
            return read.Status == TaskStatus.RanToCompletion ? read.Result : 0;
        }

        public void Close()
        {
            _client.Close();
        }

        private async Task<int> ReadInto(byte[] buffer)
        {
            byte[] message = await ReadFrame();
            if (message == null)
            {
                return 0;
            }
            int count = Math.Min(message.Length, buffer.Length);
            Buffer.BlockCopy(message, 0, buffer, 0, count);
            return count;
        }

        /// <summary>
        /// Null when the connection ends first.
        /// </summary>
        internal async Task<byte[]> ReadFrame()
        {
            byte[] length = await ReadExactly(4);
            return length == null ? null : await ReadExactly(BitConverter.ToInt32(length, 0));
        }

        private async Task<byte[]> ReadExactly(int count)
        {
            byte[] data = new byte[count];
            for (int done = 0; done < count; )
            {
                int n = await _stream.ReadAsync(data, done, count - done);
                if (n == 0)
                {
                    return null;
                }
                done += n;
            }
            return data;
        }
    }
}
