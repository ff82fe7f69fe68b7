namespace TorroTo.Emulation.Scripting
{
    /// <summary>
    /// What the emulator's start script holds: where it is written and the host session it opens.
    /// </summary>
    internal class ScriptInfo
    {
        internal ScriptInfo(string _filepath, string _hostname, char _id, int _port, string _termtype, string _luname)
        {
            Filepath = _filepath;
            Hostname = _hostname;
            Id = _id;
            Port = _port;
            Termtype = _termtype;
            Luname = _luname;
        }

        internal string Filepath { get; private set; }
        internal string Hostname { get; private set; }
        internal char Id { get; private set; }
        internal int Port { get; private set; }
        internal string Termtype { get; private set; }
        internal string Luname { get; private set; }
    }
}
