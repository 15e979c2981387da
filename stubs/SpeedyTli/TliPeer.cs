// Stand-in for the TLI library (see README): one peer as it lists itself in SPEEDY_TLI_DIR.
using System;
using System.Diagnostics;
using System.IO;

namespace SpeedyTli
{
    public class TliPeer
    {
        public string ID;
        public string Name;
        internal string App;
        internal int Port;
        internal int Process;

        internal void Write(string dir)
        {
            File.WriteAllLines(Path.Combine(dir, ID + ".peer"),
                new[] { ID, Name, App, Port.ToString(), Process.ToString() });
        }

        /// <summary>
        /// Null for a listing that cannot be read or whose process no longer runs.
        /// </summary>
        internal static TliPeer Read(string file)
        {
            try
            {
                string[] lines = File.ReadAllLines(file);
                var peer = new TliPeer { ID = lines[0], Name = lines[1], App = lines[2],
                    Port = int.Parse(lines[3]), Process = int.Parse(lines[4]) };
                return System.Diagnostics.Process.GetProcessById(peer.Process).HasExited ? null : peer;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
