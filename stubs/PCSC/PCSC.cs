// Stand-in for the PCSC and PCSC.Iso7816 libraries, which no registry serves: only the members
// that Form1 calls, handed on to pcsc-lite (libpcsclite.so.1). On 64-bit Linux pcsc-lite's DWORD
// and LONG are 8 bytes, so they are passed as IntPtr.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public enum SCardScope { User = 0, Terminal = 1, System = 2 }

    public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

    [Flags]
    public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2 }

    public enum SCardReaderDisposition { Leave = 0, Reset = 1, Unpower = 2, Eject = 3 }

    public class PCSCException : Exception
    {
        public PCSCException(string function, long error)
            : base(function + " failed: 0x" + error.ToString("X8")) { }
    }

    internal static class PcscLite
    {
        private const string Lib = "libpcsclite.so.1";
        internal const long SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

        [DllImport(Lib)]
        internal static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport(Lib)]
        internal static extern IntPtr SCardListReaders(IntPtr context, byte[] groups, byte[] readers, ref IntPtr length);
        [DllImport(Lib)]
        internal static extern IntPtr SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr protocols, out IntPtr card, out IntPtr activeProtocol);
        [DllImport(Lib)]
        internal static extern IntPtr SCardDisconnect(IntPtr card, IntPtr disposition);
        [DllImport(Lib)]
        internal static extern IntPtr SCardTransmit(IntPtr card, IntPtr sendPci, byte[] send, IntPtr sendLength, IntPtr recvPci, byte[] recv, ref IntPtr recvLength);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        private static readonly IntPtr library = dlopen(Lib, 1);

        // The library's own g_rgSCardT0Pci or g_rgSCardT1Pci.
        internal static IntPtr SendPci(SCardProtocol protocol)
        {
            return dlsym(library, protocol == SCardProtocol.T1 ? "g_rgSCardT1Pci" : "g_rgSCardT0Pci");
        }

        internal static void Check(string function, IntPtr result)
        {
            if (result != IntPtr.Zero)
                throw new PCSCException(function, (long)result);
        }
    }

    /// <summary>
    /// This SCardContext has no Release or Dispose, unlike the library's.
    /// </summary>
    public class SCardContext
    {
        internal IntPtr Handle;

        public void Establish(SCardScope scope)
        {
            PcscLite.Check("SCardEstablishContext", PcscLite.SCardEstablishContext((IntPtr)(int)scope, IntPtr.Zero, IntPtr.Zero, out Handle));
        }

        public string[] GetReaders()
        {
            IntPtr length = IntPtr.Zero;
            IntPtr result = PcscLite.SCardListReaders(Handle, null, null, ref length);
            if ((long)result == PcscLite.SCARD_E_NO_READERS_AVAILABLE)
                return new string[0];
            PcscLite.Check("SCardListReaders", result);
            byte[] readers = new byte[(long)length];
            PcscLite.Check("SCardListReaders", PcscLite.SCardListReaders(Handle, null, readers, ref length));
            return Encoding.UTF8.GetString(readers, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

namespace PCSC.Iso7816
{
    public enum IsoCase { Case2Short = 2, Case3Short = 3 }

    public class CommandApdu
    {
        private readonly IsoCase isoCase;

        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            this.isoCase = isoCase;
        }

        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        /// <summary>Le of a short APDU: 0 asks for 256 bytes.</summary>
        public int Le { get; set; }
        public byte[] Data { get; set; }

        // Case2Short: CLA INS P1 P2 Le. Case3Short: CLA INS P1 P2 Lc Data.
        public byte[] ToArray()
        {
            if (isoCase == IsoCase.Case2Short)
                return new[] { CLA, INS, P1, P2, (byte)Le };
            byte[] apdu = new byte[5 + Data.Length];
            apdu[0] = CLA;
            apdu[1] = INS;
            apdu[2] = P1;
            apdu[3] = P2;
            apdu[4] = (byte)Data.Length;
            Data.CopyTo(apdu, 5);
            return apdu;
        }
    }

    public class Response
    {
        private readonly byte[] apdu;

        public Response(byte[] apdu)
        {
            this.apdu = apdu;
        }

        public byte SW1 { get { return apdu[apdu.Length - 2]; } }
        public byte SW2 { get { return apdu[apdu.Length - 1]; } }

        // The bytes before the status word.
        public byte[] GetData()
        {
            byte[] data = new byte[apdu.Length - 2];
            Array.Copy(apdu, data, data.Length);
            return data;
        }
    }

    public class IsoReader
    {
        private readonly IntPtr card;

        /// <summary>
        /// releaseContextOnDispose is ignored and this IsoReader is not IDisposable. The library's
        /// IsoReader can release the context when it is disposed.
        /// </summary>
        public IsoReader(SCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
        {
            IntPtr active;
            PcscLite.Check("SCardConnect", PcscLite.SCardConnect(context.Handle, readerName, (IntPtr)(int)mode, (IntPtr)(int)protocol, out card, out active));
            ActiveProtocol = (SCardProtocol)(long)active;
        }

        public SCardProtocol ActiveProtocol { get; }

        // Every answer is passed back as the card sent it, 61xx and 6Cxx included.
        public Response Transmit(CommandApdu apdu)
        {
            // The library's IsoReader answers 61xx with GET RESPONSE and 6Cxx by resending with Le
            // set to xx before it returns. Here the caller gets those status words itself and has
            // to handle them.
            byte[] send = apdu.ToArray();
            byte[] receive = new byte[258];
            IntPtr length = (IntPtr)receive.Length;
            PcscLite.Check("SCardTransmit", PcscLite.SCardTransmit(card, PcscLite.SendPci(ActiveProtocol), send, (IntPtr)send.Length, IntPtr.Zero, receive, ref length));
            Array.Resize(ref receive, (int)length);
            return new Response(receive);
        }

        public void Disconnect(SCardReaderDisposition disposition)
        {
            PcscLite.Check("SCardDisconnect", PcscLite.SCardDisconnect(card, (IntPtr)(int)disposition));
        }
    }
}
