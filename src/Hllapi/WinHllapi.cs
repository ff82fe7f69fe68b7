using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TorroTo.Emulation.Hllapi
{
    /// <summary>
    /// The HLLAPI calls, each through the emulator's one entry point WinHLLAPI.
    /// </summary>
    internal class WinHllapi
    {
        /// <summary>
        /// HLLAPI keeps one connection a process, so the connected short name is kept for all
        /// instances.
        /// </summary>
        private static byte session;

        /// <summary>
        /// Defaults of the options that SetSessionParmsInternal set, for RestoreOptions.
        /// </summary>
        private static List<string> defaults = new List<string>();

        [DllImport("whllapi.dll")]
        private static extern void WinHLLAPI(ref ushort function, byte[] data, ref ushort length, ref ushort returnCode);

        /// <summary>
        /// Connected session short name, 0 when none.
        /// </summary>
        internal byte Session
        {
            get { return session; }
        }

        /// <summary>
        /// Makes one HLLAPI call. The PS position goes in the return-code word.
        /// </summary>
        /// <param name="_function">Function number.</param>
        /// <param name="_data">Data string.</param>
        /// <param name="_length">Length sent; receives the length HLLAPI hands back.</param>
        /// <param name="_position">PS position, where the call takes one.</param>
        /// <returns>The return code.</returns>
        private static StatusCode Call(ushort _function, byte[] _data, ref ushort _length, ushort _position)
        {
            ushort returnCode = _position;
            WinHLLAPI(ref _function, _data, ref _length, ref returnCode);
            return (StatusCode)returnCode;
        }

        private static StatusCode Call(ushort _function, byte[] _data, ushort _length, ushort _position)
        {
            return Call(_function, _data, ref _length, _position);
        }

        internal StatusCode Connect(byte _id)
        {
            StatusCode sc = Call(1, new byte[] { _id }, 1, 0);
            if (sc == StatusCode.Ok)
            {
                session = _id;
            }

            return sc;
        }

        internal StatusCode Disconnect()
        {
            StatusCode sc = Call(2, null, 0, 0);
            if (sc == StatusCode.Ok)
            {
                session = 0;
            }

            return sc;
        }

        internal StatusCode SendKey(byte[] _keys, ushort _length)
        {
            return Call(3, _keys, _length, 0);
        }

        internal StatusCode Wait()
        {
            return Call(4, null, 0, 0);
        }

        internal StatusCode CopyPS(ref byte[] _screen)
        {
            return Call(5, _screen, (ushort)_screen.Length, 0);
        }

        /// <summary>
        /// Search Presentation Space; _length receives the position found.
        /// </summary>
        internal StatusCode SearchPS(byte[] _text, ref ushort _length, ushort _position)
        {
            return Call(6, _text, ref _length, _position);
        }

        internal StatusCode QueryCursorLoc(out ushort _position)
        {
            _position = 0;
            return Call(7, null, ref _position, 0);
        }

        internal StatusCode CopyPSToString(ref byte[] _screen, ushort _length, ushort _position)
        {
            return Call(8, _screen, _length, _position);
        }

        /// <summary>
        /// Set Session Parameters; _length receives how many options were valid.
        /// </summary>
        internal StatusCode SetSessionParms(byte[] _options, ref ushort _length)
        {
            return Call(9, _options, ref _length, 0);
        }

        /// <summary>
        /// Set Session Parameters that remembers the options, so RestoreOptions can set their
        /// defaults back.
        /// </summary>
        internal StatusCode SetSessionParmsInternal(byte[] _options, ref ushort _length)
        {
            string options = Utility.ByteArrayToString(_options, _length);
            StatusCode sc = SetSessionParms(_options, ref _length);
            if (sc == StatusCode.Ok)
            {
                foreach (string option in options.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    switch (option)
                    {
                        case "NWAIT": defaults.Add("TWAIT"); break;
                        case "IPAUSE": defaults.Add("FPAUSE"); break;
                        case "EAB": defaults.Add("NOEAB"); break;
                    }
                }
            }

            return sc;
        }

        /// <summary>
        /// Sets the defaults of the options that SetSessionParmsInternal set back, in one call.
        /// </summary>
        internal StatusCode RestoreOptions()
        {
            if (defaults.Count == 0)
            {
                return StatusCode.Ok;
            }

            byte[] options = Utility.StringToByteArray(string.Join(",", defaults));
            defaults.Clear();
            ushort length = (ushort)options.Length;
            return SetSessionParms(options, ref length);
        }

        /// <summary>
        /// Query Sessions; _length is the buffer size and receives the number of sessions.
        /// </summary>
        internal StatusCode QuerySessions(ref byte[] _sessions, ref ushort _length)
        {
            return Call(10, _sessions, ref _length, 0);
        }

        internal StatusCode QueryFieldAttribute(out ushort _attribute, ushort _position)
        {
            _attribute = 0;
            return Call(14, null, ref _attribute, _position);
        }

        internal StatusCode CopyStringToPS(byte[] _text, ushort _length, ushort _position)
        {
            return Call(15, _text, _length, _position);
        }

        /// <summary>
        /// Pause for _halfSeconds half seconds.
        /// </summary>
        internal StatusCode Pause(ushort _halfSeconds)
        {
            return Call(18, null, _halfSeconds, 0);
        }

        internal StatusCode QuerySessionStatus(ref byte[] _status)
        {
            return Call(22, _status, (ushort)_status.Length, 0);
        }

        internal StatusCode StartHostNotification(ref byte[] _options, ushort _length)
        {
            return Call(23, _options, _length, 0);
        }

        internal StatusCode StopHostNotification(byte _id)
        {
            return Call(25, new byte[] { _id }, 1, 0);
        }

        /// <summary>
        /// Search Field; _length receives the position found.
        /// </summary>
        internal StatusCode SearchField(byte[] _text, ref ushort _length, ushort _position)
        {
            return Call(30, _text, ref _length, _position);
        }

        internal StatusCode FindFieldPos(byte[] _code, out ushort _fieldPosition, ushort _position)
        {
            _fieldPosition = (ushort)_code.Length;
            return Call(31, _code, ref _fieldPosition, _position);
        }

        internal StatusCode FindFieldLength(byte[] _code, out ushort _fieldLength, ushort _position)
        {
            _fieldLength = (ushort)_code.Length;
            return Call(32, _code, ref _fieldLength, _position);
        }

        internal StatusCode CopyStringToField(byte[] _text, ushort _length, ushort _position)
        {
            return Call(33, _text, _length, _position);
        }

        internal StatusCode CopyFieldToString(ref byte[] _text, ushort _length, ushort _position)
        {
            return Call(34, _text, _length, _position);
        }

        internal StatusCode SetCursorPos(ushort _position)
        {
            return Call(40, null, 0, _position);
        }

        internal StatusCode SendFile(byte[] _command, ushort _length)
        {
            return Call(90, _command, _length, 0);
        }

        internal StatusCode ReceiveFile(byte[] _command, ushort _length)
        {
            return Call(91, _command, _length, 0);
        }

        internal StatusCode ConnectWindowServices(byte _id)
        {
            return Call(101, new byte[] { _id }, 1, 0);
        }

        internal StatusCode DisconnectWindowServices(byte _id)
        {
            return Call(102, new byte[] { _id }, 1, 0);
        }

        internal StatusCode QueryWindowCoordinates(ref byte[] _coordinates)
        {
            return Call(103, _coordinates, (ushort)_coordinates.Length, 0);
        }

        internal StatusCode WinStatus(ref byte[] _status)
        {
            return Call(104, _status, (ushort)_status.Length, 0);
        }

        internal StatusCode ChangePSName(byte[] _name, ushort _length)
        {
            return Call(106, _name, _length, 0);
        }
    }
}
