using System;

namespace TorroTo.Emulation
{
    /// <summary>
    /// FileTransfer: sends files to and receives files from the host.
    /// </summary>
    internal class FileTransfer : IFileTransfer
    {
        private Hllapi.Hllapi hllapi = new Hllapi.Hllapi();

        public StatusCode Send(String cmdline)
        {
            return hllapi.Send(cmdline);
        }

        public StatusCode Receive(String cmdline)
        {
            return hllapi.Receive(cmdline);
        }
    }
}
