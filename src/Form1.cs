/*
 * Drives a PC/SC smart-card reader to download a tachograph driver card into a .DDD file. The user
 * lists readers, picks one (kept in readerName) and connects, with T=0 forced. The download button
 * then calls Scarica_EF for each file ID in ID_EF, first under DFTACHO1 and, if the card answers,
 * again under DFTACHO2, appending header-plus-data records to TMP.DDD. Each Smart_* helper sends
 * one APDU through cardReader and leaves the reply in the shared response field, with returned
 * bytes in the shared apduData buffer, which callers must read right after. Preleva_Dati_Carta
 * gathers the identity bytes that Genera_Nome_Smart turns into the final name, and
 * Aggiorna_CardDownload writes the current time back to the card once the file has been moved.
 */
using ComponentFactory.Krypton.Toolkit;
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using PCSC;
using PCSC.Iso7816;
namespace ObdeZo
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Filled by btnGetReaders_Click from the PC/SC context; NoReaderFound treats both null and
        /// an empty array as no reader.
        /// </summary>
        private String[] readerNames = null;
        /// <summary>
        /// Set by ConnCard. Every Smart_* helper transmits through it, so none of them may run
        /// before a successful connect.
        /// </summary>
        private IsoReader cardReader = null;
        /// <summary>
        /// Reader chosen in the list box. The empty string means nothing is selected, and both
        /// ConnCard and btnReadCard_Click refuse to go on in that case.
        /// </summary>
        private String readerName = "";
        /// <summary>
        /// Starting size of the APDU buffers. Dati_temporanei keeps this size, while apduData is
        /// replaced by each reply and takes that reply's length.
        /// </summary>
        private const ushort SC_APDU_BUFF_SIZE = 256;
        /// <summary>
        /// Size of stringa3 including its terminating zero byte, so at most 19 text bytes are kept.
        /// </summary>
        private const ushort STRINGA3_LEN = 20;
        /// <summary>
        /// Le for the read loop in Scarica_EF, which resets it to 0 for each EF. Smart_UpdateBinary
        /// also sets it to 0xFF on success. Being a byte, decrementing it from 0 wraps to 255.
        /// </summary>
        private byte len;
        /// <summary>
        /// File IDs downloaded by btnReadCard_Click, in the order they are written. The same index
        /// is used into FIRMA_EF, so both arrays must keep the same length and order.
        /// Preleva_Dati_Carta reads indices 7 and 8, and Aggiorna_CardDownload writes index 8.
        /// </summary>
        private readonly UInt16[] ID_EF = {
   // EF Smart tachograph IDs
    0x0002,
    0x0005,
    0x0501,
    0xC100,
    0xC101,
    0xC108,
    0xC109,
    0x0520,
    0x050E,
    0x0521,
    0x0502,
    0x0503,
    0x0504,
    0x0505,
    0x0506,
    0x0507,
    0x0508,
    0x0522,
    0x0523,
    0x0524
};
        /// <summary>
        /// Parallel to ID_EF by index. True makes Scarica_EF request a hash before the read and a
        /// signature record after it. The generation-1 loop skips indices 4 and 6; the generation-2
        /// loop skips only index 3.
        /// </summary>
        private readonly bool[] FIRMA_EF = {
//List of EF for which digital signatures are required.
    false,   //   EF_ICC_FID
    false,   //   EF_IC_FID
    true,    //    EF_APPLICATION_IDENTIFICATION_FID
    false,  //   EF_CARD_CERTIFICATE_FID
    false,
    false,  //   EF_CA_CERTIFICATE_FID
    false,
    true,    //    EF_IDENTIFICATION_FID
    true,    //    EF_CARD_DOWNLOAD_DC_FID
    true,    //    EF_DRIVING_LICENCE_INFO_FID
    true,    //    EF_EVENT_DATA_FID
    true,    //    EF_FAULT_DATA_FID
    true,    //    EF_DRIVER_ACTIVITY_DATA_FID
    true,    //    EF_VEHICLES_USED_FID
    true,    //    EF_PLACES_FID
    true,    //    EF_CURRENT_USAGE_FID
    true,    //    EF_CONTROL_ACTIVITY_DATA_FID
    true,    //    EF_SPECIFIC_CONDITIONS_FID
    true,
    true
};
        // Collegamenti tra UI/Applicazione e Smartcard
        string TMP_NAME = "TMP.DDD";
        /// <summary>
        /// Built by Genera_Nome_Smart. btnReadCard_Click turns it into a string and prefixes the
        /// chosen folder to get the final path.
        /// </summary>
        char[] NomeFile_DDD = null;
        /// <summary>
        /// Last reply from any Smart_* call. Scarica_EF reads its status words after
        /// Smart_ReadBinary returns false, so no other transmit may come in between.
        /// </summary>
        Response response = null;
        /// <summary>
        /// PC/SC context, established in Form1_Load and again in ConnCard when the reader is
        /// reopened for T=0.
        /// </summary>
        readonly SCardContext context = new SCardContext();
        /// <summary>
        /// Holds the data of the last successful read or signature reply. Smart_ReadBinary and
        /// Smart_ComputeDigitalSignature replace the array, so its Length equals the number of
        /// bytes the card returned.
        /// </summary>
        byte[] apduData = new byte[SC_APDU_BUFF_SIZE];
        /// <summary>
        /// Layout set by Preleva_Dati_Carta: bytes 0..16 come from the identification file, byte 17
        /// is the length of the name text, and that text starts at byte 18.
        /// </summary>
        byte[] Dati_temporanei = new byte[SC_APDU_BUFF_SIZE];
        /// <summary>
        /// Zero-terminated copy of the name text from Dati_temporanei, cut to fit STRINGA3_LEN.
        /// </summary>
        byte[] stringa3 = new byte[STRINGA3_LEN];
        /// <summary>
        /// Four-byte big-endian value read from the card-download file. Aggiorna_CardDownload
        /// overwrites it with the current Unix time before writing it back.
        /// </summary>
        long epoch = 0;
        /// <summary>
        /// Target folder for the finished file. It is loaded from the PathLog setting at startup
        /// and replaced by the dialog choice or by the PathExe setting on download.
        /// </summary>
        String folderPath = "";
        /// <summary>
        /// Switches Scarica_EF to generation-2 header types (0x02 for data, 0x03 for signature) and
        /// to a search over signature lengths. It also makes Aggiorna_CardDownload select DFTACHO2.
        /// </summary>
        bool secondaGenerazione = false;
        /// <summary>
        /// Broken-down time with one byte per field, except the year, which is wider than a byte.
        /// </summary>
        public struct TimeStruct
        {
            public byte ss;
            public byte mn;
            public byte hh;
            public byte md;
            public byte wd;
            public byte mo;
            public uint yy;
        }
        // LISTA DELLE NAZIONI
        readonly string[] Nazioni = {
            "___",
            "A__",
            "AL_",
            "AND",
            "ARM",
            "AZ_",
            "B__",
            "BG_",
            "BIH",
            "BY_",
            "CH_",
            "CY_",
            "CZ_",
            "D__",
            "DK_",
            "E__",
            "EST",
            "F__",
            "FIN",
            "FL_",
            "FR_",
            "UK_",
            "GE_",
            "GR_",
            "H__",
            "HR_",
            "I__",
            "IRL",
            "IS_",
            "KZ_",
            "L__",
            "LT_",
            "LV_",
            "M__",
            "MC_",
            "MD_",
            "MK_",
            "N__",
            "NL_",
            "P__",
            "PL_",
            "RO_",
            "RSM",
            "RUS",
            "S__",
            "SK_",
            "SLO",
            "TM_",
            "TR_",
            "UA_",
            "V__",
            "YU_",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "UNK",
            "EC_",
            "EUR",
            "WLD",
        };

        /// <summary>
        /// Only builds the controls; the PC/SC context is set up later in Form1_Load.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }
        private bool NoReaderFound(String[] readerNames)
        {
            return ( ( readerNames == null ) || ( readerNames.Length < 1 ) );
        }

        private void lstvCardReaders_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is one of the name strings added in btnGetReaders_Click, and ToString
            // returns it unchanged.
            readerName = lstvCardReaders.SelectedItem.ToString();
        }
        // Scarica EF attualmente selezionata
        bool Scarica_EF(int Id, bool Firma, BinaryWriter file)
        {
            // Appends one record for EF Id to file: a 5-byte header (two ID bytes, a type byte,
            // two length bytes) followed by the data. When Firma is set, a second record holds the
            // signature. The type byte is 0x00 for data and 0x01 for signature in generation 1,
            // and 0x02 and 0x03 in generation 2. Returns false as soon as the select, hash, read
            // or signature step fails.
            Byte s;
            int K;
            long basepos;
            int cnt = 0;
            // tag splits the ID into two bytes only so that GetFileId can give a label for the log
            // lines.
            byte[] tag = new byte[2];
            tag[0] = Hi(Id);
            tag[1] = Lo(Id);
            // The EF must be selected first, because the hash, read and signature commands that
            // follow act on the current file.
            if (!Smart_SelectID(Id))
                return false;
            if (Firma)
            {
                ScritturaLog.descrizione = "Richiesta Firma ID: (" + String.Format("{0:X4}", Id) + ") " + GetFileId(tag) + Environment.NewLine;
                ScritturaLog.ScriviLog();
                // The hash is requested on the freshly selected file, before any of its data is
                // read, and the signature is fetched only after the read.
                if (!Smart_PerformHash())
                {
                    return false;
                }
            }
            // Position of this record's header. It is used later to patch the length bytes at
            // basepos + 3, or to move back on failure.
            basepos = file.BaseStream.Position;
            if (!secondaGenerazione)
            {
                // The new array is zero-filled, so header bytes 3 and 4 hold a zero length until
                // they are patched after the read.
                apduData = new byte[5];
                apduData[0] = Hi(Id);
                apduData[1] = Lo(Id);
                apduData[2] = 0x00;
            }
            else
            {
                apduData = new byte[5];
                apduData[0] = Hi(Id);
                apduData[1] = Lo(Id);
                apduData[2] = 0x02;
            }
            // The header is written before the data so the data follows it directly. The length is
            // patched in place once the total is known.
            file.BaseStream.Write(apduData, 0, 5);
            ScritturaLog.descrizione = "Read Binary ID: (" + String.Format("{0:X4}", Id) + ") " + GetFileId(tag) + Environment.NewLine;
            ScritturaLog.ScriviLog();
            ScritturaLog.descrizione = "";
            // Esegui lettura binary
            /* richiedi lunghezza massima dati */
            len = 0;
            /* leggi fino ad 'EOF' */
            while (true)
            {
                // Each pass reads at offset cnt with Le len, starting from 0. A reply of 255 or
                // more bytes keeps the loop going at the new offset, and a shorter one ends it.
                // Example: a 256-byte reply followed by a 100-byte reply leaves cnt at 356.
                if (Smart_ReadBinary( cnt, len ))
                {
                    file.BaseStream.Write(apduData, 0, apduData.Length);
                    // A reply shorter than 0xFF bytes is taken as the end of the file, and its
                    // length is still added to cnt before leaving.
                    if (apduData.Length < 0xff)
                    {
                        cnt += apduData.Length;
                        break;
                    }
                    cnt += apduData.Length;
                }
                else if (response.SW1 == 0x67 && response.SW2 == 0x00)
                {
                    // Wrong length (6700): len steps down, wrapping from 0 to 255 on the first
                    // miss, then 254 and so on, until the card answers with another status.
                    len--;
                }
                else if ((response.SW1 == 0x6c || response.SW1 == 0x61)
                         && response.SW2 == 0xfe)
                {
                    // With SW1 6C or 61 and SW2 FE the read is repeated for the FE bytes the card
                    // has.
                    len = response.SW2;
                }
                else
                {
                    /* ignora .. errore o EOF?? */
                    break;
                }
            }
            // With 6Cxx or 61xx, SW2 holds the byte count the card can return (ISO 7816-4). That
            // many bytes are read at cnt, where the bytes left start, and the header length is
            // patched.
            if (response.SW1 == 0x6c || response.SW1 == 0x61)
            {
                /* ok, continuo fino a che serve */
                s = response.SW2;
                // Only SW2 values other than FE reach this point, since 6CFE and 61FE are retried
                // inside the loop.
                if (!Smart_ReadBinary(cnt, s))
                {
                    return false;
                }
                file.BaseStream.Write(apduData, 0, s);
                // Example: cnt 256 and SW2 0x64 give K = 356, which is written into the header as
                // 0x01 0x64.
                K = s + cnt;
                file.BaseStream.Seek(basepos + 0x03, SeekOrigin.Begin);
                apduData[0] = Hi(K);
                apduData[1] = Lo(K);
                file.BaseStream.Write(apduData, 0, 2);
                // Seeking back to the end keeps the next record, or the signature record, appended
                // after this data.
                file.BaseStream.Seek(0, SeekOrigin.End);
            }
            else if (response.SW1 == 0x6B || response.SW1 == 0x67)
            {
                // Fine lettura binary
                K = cnt;
                // A 6Bxx, or a 67 with non-zero SW2 (6700 is retried in the loop), closes the
                // record at the cnt bytes already written.
                file.BaseStream.Seek(basepos + 0x03, SeekOrigin.Begin);
                byte[] tmp = new byte[2];
                tmp[0] = Hi(K);
                tmp[1] = Lo(K);
                file.BaseStream.Write(tmp, 0, 2);
                file.BaseStream.Seek(0x00, SeekOrigin.End);
            }
            else if (response.SW1 == 0x90 && response.SW2 == 0x00)
            {
                // Fine lettura binary
                K = cnt;
                // Reached after a short successful read broke the loop; cnt already includes that
                // last read.
                file.BaseStream.Seek(basepos + 0x03, SeekOrigin.Begin);
                byte[] tmp = new byte[2];
                tmp[0] = Hi(K);
                tmp[1] = Lo(K);
                file.BaseStream.Write(tmp, 0, 2);
                file.BaseStream.Seek(0x00, SeekOrigin.End);
            }
            else
            {
                // Any other status leaves the header and any partial data in the stream but moves
                // the write position back to basepos, so a later write would start over this
                // record.
                file.BaseStream.Seek(basepos, SeekOrigin.Begin);
                return false;
            }
            if (Firma)
            {

                byte[] fApduData = new byte[5];
                if (!secondaGenerazione)
                {
                    // Generation 1 asks for a fixed 128-byte signature and writes it as a type
                    // 0x01 record whose length bytes are 0x00 0x80.
                    if (!Smart_ComputeDigitalSignature(128))
                    {
                        return false;
                    }
                    fApduData[0] = Hi(Id);
                    fApduData[1] = Lo(Id);
                    fApduData[2] = 0x01;
                    fApduData[3] = 0x00;
                    fApduData[4] = 128;
                    file.BaseStream.Write(fApduData, 0, 5);
                    file.BaseStream.Write(apduData, 0, 128);
                    return true;
                }
                else
                {
                    // Generation 2 tries Le from 64 up to 255 and keeps the first length the card
                    // accepts, writing it as a type 0x03 record with that length. Every failed try
                    // logs an error. If all lengths fail, the method returns false.
                    for (int lenFirma = 64; lenFirma < 256; lenFirma++)
                    {
                        if (Smart_ComputeDigitalSignature((byte)lenFirma))
                        {
                            fApduData[0] = Hi(Id);
                            fApduData[1] = Lo(Id);
                            fApduData[2] = 0x03;
                            fApduData[3] = 0x00;
                            fApduData[4] = (byte)lenFirma;
                            file.BaseStream.Write(fApduData, 0, 5);
                            file.BaseStream.Write(apduData, 0, lenFirma);
                            return true;
                        }
                    }
                    return false;
                }
            }
            else
                return true;
        }
        // SMARTCARD: Seleziona un file per Id
        // Selezione EF scelto 
        bool Smart_SelectID(int ID)
        {
            // Set command APDU
            CommandApdu apdu = new CommandApdu(IsoCase.Case3Short, cardReader.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0xA4,
                P1  = 0x02,
                P2  = 0x0C,
                Data = new byte[] { Hi(ID), Lo(ID) }
            };

            // Exchange APDU
            response = cardReader.Transmit(apdu);

            // The command above is SELECT (INS A4) with P1 0x02, which selects an EF under the
            // current DF, and P2 0x0C, which asks for no response data; the two ID bytes go in the
            // data field. Only 9000 counts as success, and both outcomes are logged with the ID,
            // its GetFileId label and the status words.
            byte[] tag = new byte[2];
            tag[0] = Hi(ID);
            tag[1] = Lo(ID);
            if (response.SW1 == 0x90 && response.SW2 == 0x00)
            {
                ScritturaLog.descrizione = Environment.NewLine + @"Select ID: (" + String.Format("{0:X4}", ID) + ") " + GetFileId(tag) + Environment.NewLine;
                ScritturaLog.descrizione = ScritturaLog.descrizione + @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
                ScritturaLog.ScriviLog();
                return true;
            }
            else
            {
                ScritturaLog.descrizione = Environment.NewLine + @"Errore Select ID: (" + String.Format("{0:X4}", ID) + ") " + GetFileId(tag) + Environment.NewLine;
                ScritturaLog.descrizione = ScritturaLog.descrizione + @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
                ScritturaLog.ScriviLog();
                return false;
            }
        }
        // SMARTCARD: Legge il binary file selezionato tramite Id
        // Lettura Binary del DDD scelto
        bool Smart_ReadBinary(int Scostamento, byte length)
        {
            // Set command APDU
            CommandApdu apdu = new CommandApdu(IsoCase.Case2Short, cardReader.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0xB0,
                P1  = (Byte)(0x7F & Hi(Scostamento)),
                P2  = Lo(Scostamento),
                Le  = length
            };
            // Exchange APDU
            response = cardReader.Transmit(apdu);
            // The command above is READ BINARY (INS B0), with the offset split into P1 and P2.
            // Masking P1 with 0x7F clears the top bit, so the card reads the pair as a 15-bit
            // offset and not as a short EF identifier. Example: offset 356 gives P1 0x01 and P2
            // 0x64. The status of every read is logged, whether it succeeds or not.
            ScritturaLog.descrizione = @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
            ScritturaLog.ScriviLog();
                // On 9000 the reply data replaces apduData. Any other status returns false and
                // leaves the status in response for Scarica_EF to inspect.
                if (response.SW1 == 0x90 && response.SW2 == 0x00)
                {
                    apduData = response.GetData();
                    return true;
                }
                else if (response.SW1 == 0x67 && response.SW2 == 0x00)
                {
                    return false;
                }
                else
                {
                    return false;
                }
        }
        // SMARTCARD: Esegui Hash codice
        bool Smart_PerformHash()
        {
            // Sends the command logged as Esegui Hash: class 0x80, INS 2A, P1 0x90, P2 0x00 and Le
            // 0. It acts on the EF selected just before, and only 9000 counts as success.
            CommandApdu apdu = new CommandApdu(IsoCase.Case2Short, cardReader.ActiveProtocol)
            {
                CLA = 0x80,
                INS = 0x2A,
                P1  = 0x90,
                P2  = 0x00,
                Le  = 0x00
            };


            response = cardReader.Transmit(apdu);

            if (response.SW1 == 0x90 && response.SW2 == 0x00)
            {
                ScritturaLog.descrizione = @"Esegui Hash" + Environment.NewLine;
                ScritturaLog.descrizione = ScritturaLog.descrizione + @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
                ScritturaLog.ScriviLog();
                return true;
            }
            else
            {
                ScritturaLog.descrizione = @"Errore esegui Hash" + Environment.NewLine;
                ScritturaLog.descrizione = ScritturaLog.descrizione + @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
                ScritturaLog.ScriviLog();
                return false;
            }
        }
        // SMARTCARD: Compute digital signature
        bool Smart_ComputeDigitalSignature(Byte len)
        {
            // PERFORM SECURITY OPERATION (INS 2A) with P1 0x9E and P2 0x9A asks for a digital
            // signature of Le len bytes. On 9000 the signature replaces apduData, so callers must
            // write apduData before sending any other command. Any other status is logged and
            // returns false.
            CommandApdu apdu = new CommandApdu(IsoCase.Case2Short, cardReader.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0x2A,
                P1  = 0x9E,
                P2  = 0x9A,
                Le  = len
            };


            response = cardReader.Transmit(apdu);

            if (response.SW1 == 0x90 && response.SW2 == 0x00)
            {
                apduData = response.GetData();
                ScritturaLog.descrizione = "Lettura firma digitale" + Environment.NewLine;
                ScritturaLog.descrizione = ScritturaLog.descrizione + @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
                ScritturaLog.ScriviLog();
                return true;
            }
            else
            {
                ScritturaLog.descrizione = "Errore lettura firma digitale" + Environment.NewLine;
                ScritturaLog.descrizione = ScritturaLog.descrizione + @"STATUS: (" + String.Format("{0:X2}", response.SW1) + @" " + String.Format("{0:X2}", response.SW2) + @") " + Environment.NewLine;
                ScritturaLog.ScriviLog();
                return false;
            }
        }
        /// <summary>
        /// Keeps bits 8..15 only, so anything above 0xFFFF is dropped. Example: 0x0520 gives 0x05.
        /// </summary>
        byte Hi(int tmp)
        {
            return (byte)((tmp & 0xff00) >> 8);
        }
        /// <summary>
        /// Keeps the low eight bits. Example: 0x0520 gives 0x20.
        /// </summary>
        byte Lo(int tmp)
        {
            return (byte)(tmp & 0xff);
        }

        //Seleziona DFTACHO1
        bool Smart_DFTACHO1_Select()
        {
            // Selects the generation-1 application DF through Smart_Select_AID, using a fixed
            // 6-byte AID.
            byte[] AID = new byte[6];
            AID[0] = 0xff;
            AID[1] = 0x54;
            AID[2] = 0x41;
            AID[3] = 0x43;
            AID[4] = 0x48;
            AID[5] = 0x4F;
            return Smart_Select_AID(AID, 6);
        }

        //Seleziona DFTACHO2
        bool Smart_DFTACHO2_Select()
        {
            // Same as Smart_DFTACHO1_Select but with the generation-2 AID. btnReadCard_Click uses
            // its result to decide whether a generation-2 download follows.
            byte[] AID = new byte[6];
            AID[0] = 0xff;
            AID[1] = 0x53;
            AID[2] = 0x4D;
            AID[3] = 0x52;
            AID[4] = 0x44;
            AID[5] = 0x54;
            return Smart_Select_AID(AID, 6);
        }

        //Seleziona Cartella (DF) tramite AID
        bool Smart_Select_AID(byte[] AID, byte AID_Lenght)
        {
            // SELECT by name (P1 0x04) with P2 0x0C, sending the AID array as the data field.
            // Unlike Smart_SelectID, it logs nothing, and only 9000 counts as success.
            CommandApdu apdu = new CommandApdu(IsoCase.Case3Short, cardReader.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0xA4,
                P1  = 0x04,
                P2  = 0x0C,
                Data = AID
            };

            response = cardReader.Transmit(apdu);

            if (response.SW1 == 0x90 && response.SW2 == 0x00)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        // Carica dati essenziali per generazione nome file Smart_DD3 
        // Daltro ID, Nome, Cognome, BaseOra
        //
        bool Preleva_Dati_Carta()
        {
            // Reads from ID_EF[7], which GetFileId labels EF_IDENTIFICATION_FID, and from
            // ID_EF[8], labelled EF_CARD_DOWNLOAD_DC_FID. L counts the copied name bytes.
            byte L = 0;
            if (!Smart_SelectID(ID_EF[7]))
            {
                return false;
            }

            // 17 bytes from offset 1 become Dati_temporanei[0..16]. Byte 0 later indexes Nazioni,
            // and bytes 0..15 go into the file name.
            if (!Smart_ReadBinary(1, 17))
            {
                return false;
            }
            apduData.CopyTo(Dati_temporanei, 0);
            // The second read, 72 bytes at offset 66, replaces apduData, so the first read must
            // already have been copied out.
            if (!Smart_ReadBinary(66, 72))
            {
                return false;
            }

            // The name text at byte 18 is built as apduData[36], then a space, then the bytes from
            // apduData[0] up to the first space.
            Dati_temporanei[18] = apduData[36];
            Dati_temporanei[19] = Convert.ToByte(' ');
            // Stops at the first space, or once 36 bytes have been copied. Example: apduData
            // beginning with "ABC " and apduData[36] = 'X' gives the text "X ABC".
            while (apduData[L] != 0x20)
            {
                Dati_temporanei[L + 20] = apduData[L];
                ++L;
                if (L > 35) break;
            }
            // The length counts the leading byte and the space plus the L copied bytes; in the
            // example above, 3 + 2 = 5.
            Dati_temporanei[17] = (byte)(L + 2);
            // A text shorter than 19 bytes is copied whole with a zero after it. A longer one is
            // cut so that byte 19 is the zero. Example: length 5 fills stringa3[0..4] and puts the
            // zero at [5].
            if (Dati_temporanei[17] < (STRINGA3_LEN - 1))
            {
                for (int cnt = 0; cnt < Dati_temporanei[17]; cnt++)
                    stringa3[cnt] = Dati_temporanei[18 + cnt];
                stringa3[Dati_temporanei[17]] = Convert.ToByte('\0');
            }
            else
            {
                for (int cnt = 0; cnt < STRINGA3_LEN; cnt++)
                    stringa3[cnt] = Dati_temporanei[18 + cnt];
                stringa3[STRINGA3_LEN - 1] = Convert.ToByte('\0');
            }
            if (!Smart_SelectID(ID_EF[8]))
            {
                return false;
            }

            if (!Smart_ReadBinary(0x00, 4))
            {
                return false;
            }
            // The four bytes are big-endian. Example: 00 00 01 2C gives epoch = 300.
            epoch = ((long)apduData[0]) << 24;
            epoch += ((long)apduData[1]) << 16;
            epoch += ((long)apduData[2]) << 8;
            epoch += (long)apduData[3];
            return true;
        }


        // Aggiorna Card Download
        bool Aggiorna_CardDownload()
        {
            // Reselects the DF of the generation just downloaded before selecting ID_EF[8]. A
            // failed DF select shows up only through the EF select that follows.
            byte[] tmp = new byte[4];
            if (!secondaGenerazione)
                Smart_DFTACHO1_Select();
            else
                Smart_DFTACHO2_Select();
            if (!Smart_SelectID(ID_EF[8]))
            {
                return false;
            }

            // The current Unix time is written as four big-endian bytes, and the masks keep the
            // low 32 bits. Example: 0x12345678 is sent as 12 34 56 78.
            CurrentTimeToEpoch(ref epoch);
            tmp[3] = (byte)((epoch & 0x000000FF));
            tmp[2] = (byte)((epoch & 0x0000FF00) >> 8);
            tmp[1] = (byte)((epoch & 0x00FF0000) >> 16);
            tmp[0] = (byte)((epoch & 0xFF000000) >> 24);
            if (!Smart_UpdateBinary(0x00, 4, tmp))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// UPDATE BINARY (INS D6) writes DataS at the offset, with P1 masked to a 15-bit offset as
        /// in Smart_ReadBinary. On success it also sets len to 0xFF. Any other status returns false
        /// and leaves the status in response.
        /// </summary>
        bool Smart_UpdateBinary(int Scostamento, byte length, byte[] DataS)
        {

            CommandApdu apdu = new CommandApdu(IsoCase.Case3Short, cardReader.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0xD6,
                P1  = (byte)(0x7F & Hi(Scostamento)),
                P2  = Lo(Scostamento),
                Data = DataS
            };

            response = cardReader.Transmit(apdu);

            if (response.SW1 == 0x90 && response.SW2 == 0x00)
            {
                len = 0xff;
                return true;
            }
            else
            {
                return false;
            }
        }

        #region Time
        /// <summary>
        /// Stores the current time as Unix seconds in the caller's variable; here that variable is
        /// the epoch field.
        /// </summary>
        void CurrentTimeToEpoch(ref long epoch)
        {
            epoch = ToUnixTime(DateTime.Now);
        }
        /// <summary>
        /// Converts .NET DateTime to unix timestamp format (Seconds since Unix Epoch - Coordinated Universal Time (UTC), January 1, 1970)
        /// </summary>
        /// <param name="date">Input date to convert to timestamp</param>
        /// <returns>Converted DateTime to unix</returns>
        public static Int64 ToUnixTime(DateTime date)
        {
            // Subtracting in UTC keeps the count independent of the local time zone.
            // Convert.ToInt64 rounds fractional seconds to the nearest whole second, with ties
            // going to the even value.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalSeconds);
        }
        #endregion
        /// <summary>
        /// Builds NomeFile_DDD from the last Preleva_Dati_Carta result as C_, then the local time
        /// as yyyyMMdd_HHmm_, the name text, an underscore, 16 card bytes and .DDD. Its length is
        /// Dati_temporanei[17] + 37, that is 2 + 14 + name + 1 + 16 + 4. Example: a 5-byte name
        /// gives 42 characters.
        /// </summary>
        void Genera_Nome_Smart()
        {
            char[] Nazione = new char[3];
            NomeFile_DDD = new char[Dati_temporanei[17] + 37];
            // ASCII decoding turns bytes above 0x7F into '?', which CarattereNomeFile then
            // replaces like any other invalid file-name character.
            char[] StringaC = Encoding.ASCII.GetChars(Dati_temporanei);
            Nazione[0] = Nazioni[Dati_temporanei[0]][0];
            Nazione[2] = Nazioni[Dati_temporanei[0]][2];
            NomeFile_DDD[0] = 'C';
            NomeFile_DDD[1] = '_';
            int cnt;
            DateTime currentDateTime = DateTime.Now.ToLocalTime();
            string dateTimeString = currentDateTime.ToString("yyyyMMdd_HHmm_");
            // Copies exactly 14 characters: 8 for the date, an underscore, 4 for hour and minute,
            // and a final underscore.
            dateTimeString.CopyTo(0, NomeFile_DDD, 2, 14);
            cnt = 16;
            // Spaces in the name text become underscores, and every other character goes through
            // CarattereNomeFile.
            for (int i = 0; i < Dati_temporanei[17]; ++i)
            {
                if (StringaC[18 + i] == ' ')
                    NomeFile_DDD[cnt + i] = '_';
                else
                    NomeFile_DDD[cnt + i] = CarattereNomeFile(StringaC[18 + i]);
            }
            cnt += Dati_temporanei[17];
            NomeFile_DDD[cnt++] = '_';

            // Uses Dati_temporanei[0..15], the bytes read from offset 1 of the identification
            // file. Zero bytes and other invalid characters become underscores.
            for (int i = 0; i < 16; i++) NomeFile_DDD[cnt + i] = CarattereNomeFile(StringaC[i]);
            cnt += 16;
            NomeFile_DDD[cnt++] = '.';
            NomeFile_DDD[cnt++] = 'D';
            NomeFile_DDD[cnt++] = 'D';
            NomeFile_DDD[cnt++] = 'D';
        }
        /// <summary>
        /// Dots are replaced as well, so the only dot left in the name is the one before DDD. Every
        /// character that is invalid in a file name on this platform also becomes an underscore.
        /// </summary>
        private static char CarattereNomeFile(char c)
        {
            if (c == '.' || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                return '_';
            return c;
        }
        #region Controlli UI

        /// <summary>
        /// Asks the context for reader names and adds each one to the list box. Connect is enabled
        /// only when at least one reader was found.
        /// </summary>
        private void btnGetReaders_Click(object sender, EventArgs e)
        {
            readerNames = context.GetReaders();
            if (NoReaderFound(readerNames))
            {
                MessageBox.Show("Nessun reader trovato!", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                btnConnect.Enabled = true;
                for (int i = 0; i < readerNames.Length; i++)
                {
                    lstvCardReaders.Items.Add(readerNames[i]);
                }

            }

        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            ConnCard();
        }
        /// <summary>
        /// Connects to readerName in shared mode, allowing T=0 or T=1. If the connection fails, for
        /// example because no card is inserted, it shows a message and returns false. If the card
        /// settles on any protocol but T=0, the context is re-established and the reader opened
        /// again with T=0 only, so all later APDUs use T=0. On success the buttons switch to the
        /// connected state.
        /// </summary>
        private bool ConnCard()
        {

            if (!readerName.Equals(""))
            {
                tbxLog.Text = "";
                tbxLog.Text += "Connesso a: " + readerName + Environment.NewLine;
                try
                {
                    cardReader = new IsoReader(context, readerName, SCardShareMode.Shared
                     , SCardProtocol.T0 | SCardProtocol.T1, true);
                }
                catch (Exception)
                {
                    MessageBox.Show("Controlla inserimento carta!", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }
                 // Protocollo gestito T=0
                if (cardReader.ActiveProtocol == SCardProtocol.T0)
                {
                    // Do nothing 
                }
                else // Protocollo diverso da T=0
                {
                    // Resetto e riconnetto
                    context.Establish(SCardScope.System);
                    cardReader = new IsoReader(context, readerName, SCardShareMode.Shared,SCardProtocol.T0, true);

                }
                btnDisconnect.Enabled = true;
                btnConnect.Enabled = false;
                btnReadCard.Enabled = true;
                btnGetReaders.Enabled = false;
                return true;
            }
            else
            {
                MessageBox.Show("Seleziona un reader!", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            DiscCard();
        }
        /// <summary>
        /// Unpowers the card and restores the button state for a new connect. btnReadCard_Click
        /// also calls it, together with ConnCard, to reset the card between the two generations.
        /// </summary>
        private void DiscCard()
        {
            cardReader.Disconnect(SCardReaderDisposition.Unpower);
            btnDisconnect.Enabled = false;
            btnConnect.Enabled = true;
            btnReadCard.Enabled = false;
            tbxLog.Text += "Disconnesso da: " + readerName + Environment.NewLine;

        }

        /// <summary>
        /// Downloads into TMP.DDD in the working directory and then renames it. The order is: EF 0
        /// and 1 at card level, then DFTACHO1, the identity data and the generation-1 EFs. If
        /// DFTACHO2 answers, the identity data is read again, the card is reset, EF 0 and 1 are
        /// read again and the generation-2 EFs follow. Any failure shows a message, closes the
        /// writer and leaves TMP.DDD as written so far.
        /// </summary>
        private void btnReadCard_Click(object sender, EventArgs e)
        {
            if (!readerName.Equals(""))
            {
                FileStream file = new FileStream(TMP_NAME, FileMode.Create);
                BinaryWriter sw = new BinaryWriter(file);
                // Cleared first so that EF 0 and 1 get generation-1 header types.
                secondaGenerazione = false;

                // Inizializzazione barra di stato
                toolStripProgressBar1.Value = 0;
                ScritturaLog.descrizione = Environment.NewLine + Convert.ToString(DateTime.Now) + Environment.NewLine;
                ScritturaLog.ScriviLog();
                //
                // Scarica ICC_FID DF_CONTESTO XXXX
                if (!Scarica_EF(ID_EF[0], false, sw))
                {
                    // Every failure branch sets the same button state, in which only Disconnect
                    // stays usable.
                    MessageBox.Show("Errore scarico EF " + 0, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    btnDisconnect.Enabled = true;
                    btnConnect.Enabled = false;
                    btnReadCard.Enabled = false;
                    sw.Close();
                    return;
                }
                else
                {
                    // The progress steps add up to 100 in generation 1: 10 + 10 + 10 + 14 × 5.
                    toolStripProgressBar1.Value += 10;
                    Thread.Sleep(20);
                }
                // Scarica IC_FID DF_CONTESTO XXXX
                if (!Scarica_EF(ID_EF[1], false, sw))
                {
                    MessageBox.Show("Errore scarico EF " + 1, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    btnDisconnect.Enabled = true;
                    btnConnect.Enabled = false;
                    btnReadCard.Enabled = false;
                    sw.Close();
                    return;
                }
                else
                {
                    toolStripProgressBar1.Value += 10;
                    Thread.Sleep(20);
                }

                // Seleziona la prima ADF
                // Select ADF1 (=DF_Tacho) ( FME 82- ECR 88 .01 oppure nuova 05.01)
                if (Smart_DFTACHO1_Select())
                {
                    // DFTACHO1 answered, so the identity data and the generation-1 EFs are read
                    // from inside it.
                    ScritturaLog.descrizione = @"Seleziona DFTACHO1" + Environment.NewLine;
                    ScritturaLog.ScriviLog();
                    Thread.Sleep(20);
                    // Preleva Dati di carta: ID, Nome, Cognome e Base ora da scrivere nel file *.DDD
                    if (!Preleva_Dati_Carta())
                    {
                        // error reading card id data
                        MessageBox.Show("Errore preleva dati carta", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        btnDisconnect.Enabled = true;
                        btnConnect.Enabled = false;
                        btnReadCard.Enabled = false;
                        sw.Close();
                        return;
                    }
                    toolStripProgressBar1.Value += 10;
                    //
                    // Scarica ApplicationIdentification (Obbligatorio)
                    for (int Loop1 = 2; Loop1 < 18; Loop1++)
                    {
                        // Indices 2 to 17, skipping 4 and 6, make 14 EFs, so 0xC101 and 0xC109 are
                        // not downloaded in generation 1. Each EF with FIRMA_EF set gets a
                        // signature record.
                        if ((Loop1 != 4) && (Loop1 != 6))
                        {
                            if (FIRMA_EF[Loop1])
                            {
                                if (!Scarica_EF(ID_EF[Loop1], true, sw))
                                {
                                    MessageBox.Show("Errore scarico EF " + Loop1, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    btnDisconnect.Enabled = true;
                                    btnConnect.Enabled = false;
                                    btnReadCard.Enabled = false;
                                    sw.Close();
                                    return;
                                }
                            }
                            else
                            {
                                if (!Scarica_EF(ID_EF[Loop1], false, sw))
                                {
                                    MessageBox.Show("Errore scarico EF " + Loop1, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    btnDisconnect.Enabled = true;
                                    btnConnect.Enabled = false;
                                    btnReadCard.Enabled = false;
                                    sw.Close();
                                    return;
                                }
                            }
                            toolStripProgressBar1.Value += 5;
                            Thread.Sleep(20);
                        }
                    }
                }
                else
                {
                    // Without DFTACHO1 only EF 0 and 1 are in the file, and the download stops
                    // here.
                    MessageBox.Show("Errore DF1 select", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    btnDisconnect.Enabled = true;
                    btnConnect.Enabled = false;
                    btnReadCard.Enabled = false;
                    sw.Close();
                    return;
                }

                // When DFTACHO2 does not answer, the file ends with the generation-1 records and
                // the code goes straight to naming it.
                if (Smart_DFTACHO2_Select())
                {
                    // From here on, Scarica_EF writes type 0x02 and 0x03 headers and searches for
                    // the signature length.
                    secondaGenerazione = true;
                    // Inizializzazione barra di stato
                    toolStripProgressBar1.Value = 0;
                    ScritturaLog.descrizione = @"Seleziona DFTACHO2" + Environment.NewLine;
                    ScritturaLog.ScriviLog();
                    // Overwrites the generation-1 identity bytes and epoch, so the file name is
                    // built from the generation-2 values.
                    if (!Preleva_Dati_Carta())
                    {
                        // error reading card id data
                        MessageBox.Show("Errore preleva dati carta", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        btnDisconnect.Enabled = true;
                        btnConnect.Enabled = false;
                        btnReadCard.Enabled = false;
                        sw.Close();
                        return;
                    }
                    
                    // Disconnecting with unpower, waiting and reconnecting resets the card before
                    // generation-2 EF 0 and 1 are read again. If the reconnect fails, the writer
                    // is closed and the method returns.
                    DiscCard();
                    Thread.Sleep(1000);
                    if (!ConnCard())
                    {
                        sw.Close();
                        return;
                    }
                    Thread.Sleep(1000);
                    // Scarica ICC_FID DF_CONTESTO XXXX
                    if (!Scarica_EF(ID_EF[0], false, sw))
                    {
                        MessageBox.Show("Errore scarico EF " + 0, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        btnDisconnect.Enabled = true;
                        btnConnect.Enabled = false;
                        btnReadCard.Enabled = false;
                        sw.Close();
                        return;
                    }
                    else
                    {
                        // The progress steps add up to 100 in generation 2: 10 + 5 + 17 × 5.
                        toolStripProgressBar1.Value += 10;
                        Thread.Sleep(20);
                    }
                    // Scarica IC_FID DF_CONTESTO XXXX
                    if (!Scarica_EF(ID_EF[1], false, sw))
                    {
                        MessageBox.Show("Errore scarico EF " + 1, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        btnDisconnect.Enabled = true;
                        btnConnect.Enabled = false;
                        btnReadCard.Enabled = false;
                        sw.Close();
                        return;
                    }
                    else
                    {
                        toolStripProgressBar1.Value += 5;
                        Thread.Sleep(20);
                    }
                    
                    // Rifacciamo la selezione da capo!
                    Smart_DFTACHO2_Select();
                    // DFTACHO2 has just been selected again, after the card-level reads, before
                    // the EF loop.
                    Thread.Sleep(20);

                    // Segnature Curve
                    for (int Loop1 = 2; Loop1 < 20; Loop1++)
                    {
                        // Indices 2 to 19, skipping only 3, so 0xC101, 0xC109 and the last two IDs
                        // are read here, and 0xC100 is not.
                        if (Loop1 != 3)
                        {
                            if (FIRMA_EF[Loop1])
                            {
                                if (!Scarica_EF(ID_EF[Loop1], true, sw))
                                {
                                    MessageBox.Show("Errore scarico EF " + Loop1, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    btnDisconnect.Enabled = true;
                                    btnConnect.Enabled = false;
                                    btnReadCard.Enabled = false;
                                    sw.Close();
                                    return;
                                }
                            }
                            else
                            {
                                if (!Scarica_EF(ID_EF[Loop1], false, sw))
                                {
                                    MessageBox.Show("Errore scarico EF " + Loop1, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    btnDisconnect.Enabled = true;
                                    btnConnect.Enabled = false;
                                    btnReadCard.Enabled = false;
                                    sw.Close();
                                    return;
                                }
                            }
                            Thread.Sleep(20);
                            toolStripProgressBar1.Value += 5;
                        }
                    }
                }
                // The writer must be closed before the file can be moved.
                sw.Close();
                Genera_Nome_Smart();
                String tmp = new String(NomeFile_DDD);
                // Invio alla carta il Download Registration Date
                if (Program.Profilo == 3)
                {
                    // Profile 3 asks for a folder each time and stores the choice in the PathLog
                    // setting. Cancelling leaves TMP.DDD in place and the card unchanged.
                    if (folderBrowserDialog1.ShowDialog() == DialogResult.OK)
                    {
                        folderPath = folderBrowserDialog1.SelectedPath;
                        Properties.Settings.Default.PathLog = folderPath;
                        Properties.Settings.Default.Save();
                        Properties.Settings.Default.Reload();
                        tmp = folderPath + "\\" + tmp;
                        folderBrowserDialog1.SelectedPath = folderPath;
                        FileInfo file_tmp = new FileInfo(TMP_NAME);
                        FileInfo file_esistente = new FileInfo(tmp);
                        // Any existing file with the target name is deleted first, since
                        // FileInfo.MoveTo throws when the destination exists.
                        if (file_tmp.Exists)
                        {
                            if (file_esistente.Exists)
                                file_esistente.Delete();
                            file_tmp.MoveTo(tmp);
                            MessageBox.Show("Creato File:" + tmp, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        // The card's download time is written after the move. If that write fails,
                        // only a message is shown.
                        if (!Aggiorna_CardDownload())
                        {
                            MessageBox.Show("Errore aggiornamento carta", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        ScritturaLog.descrizione = @"Creato File: " + tmp + Environment.NewLine;
                        ScritturaLog.ScriviLog();
                    }
                }
                else if (Program.Profilo == 1)
                {
                    // Profile 1 uses the PathExe setting with no dialog. Any other profile value
                    // leaves TMP.DDD with its temporary name and the card not updated.
                    folderPath = Properties.Settings.Default.PathExe;
                    tmp = folderPath + "\\" + tmp;
                    FileInfo file_tmp = new FileInfo(TMP_NAME);
                    FileInfo file_esistente = new FileInfo(tmp);
                    // Sposto il file TMP sul file da creare
                    if (file_tmp.Exists)
                    {
                        if (file_esistente.Exists)
                            file_esistente.Delete();
                        file_tmp.MoveTo(tmp);
                        MessageBox.Show("Creato File:" + tmp, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    if (!Aggiorna_CardDownload())
                    {
                        MessageBox.Show("Errore aggiornamento carta", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    ScritturaLog.descrizione = @"Creato File: " + tmp + Environment.NewLine;
                    ScritturaLog.ScriviLog();
                }
                btnDisconnect.Enabled = true;
                btnConnect.Enabled = false;
                btnReadCard.Enabled = false;
            }
            else
            {
                MessageBox.Show("Seleziona un Reader", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
        #endregion
        /// <summary>
        /// Maps a two-byte file ID to a label used only in log lines. IDs with no match, such as
        /// 0xC101, 0xC109, 0x0523 and 0x0524, are logged as EF_UNDEFINED_FID.
        /// </summary>
        private string GetFileId(byte[] tagData)
        {
            string result = "EF_UNDEFINED_FID";
            if ((tagData[0] == 0x00) && (tagData[1] == 0x02)) result = "EF_ICC_FID";
            else if ((tagData[0] == 0x00) && (tagData[1] == 0x05)) result = "EF_IC_FID";
            else if ((tagData[0] == 0xC1) && (tagData[1] == 0x00)) result = "EF_CARD_CERTIFICATE_FID";
            else if ((tagData[0] == 0xC1) && (tagData[1] == 0x08)) result = "EF_CA_CERTIFICATE_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x01)) result = "EF_APPLICATION_IDENTIFICATION_FID"; //ID_EF[2]
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x20)) result = "EF_IDENTIFICATION_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x0E)) result = "EF_CARD_DOWNLOAD_DC_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x21)) result = "EF_DRIVING_LECENCE_INFO_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x02)) result = "EF_EVENTS_DATA_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x03)) result = "EF_FAULTS_DATA_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x04)) result = "EF_DRIVER_ACTIVITY_DATA_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x05)) result = "EF_VEHICLES_USED_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x06)) result = "EF_PLACES_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x07)) result = "EF_CURRENT_USAGE_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x08)) result = "EF_CONTROL_ACTIVITY_DATA_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x22)) result = "EF_SPECIFIC_CONDITIONS_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x09)) result = "EF_CARD_DOWNLOAD_WC_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x0A)) result = "EF_CALIBRATION_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x0B)) result = "EF_SENSOR_INSTALLATION_DATA_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x0C)) result = "EF_CONTROLLER_ACTIVITY_DATA_FID";
            else if ((tagData[0] == 0x05) && (tagData[1] == 0x0D)) result = "EF_COMPANY_ACTIVITY_DATA_FID";
            return result;
        }
        /// <summary>
        /// Compares each running process's name exactly and case-sensitively. ProcessName carries
        /// no .exe extension, so name must not carry one either.
        /// </summary>
        public bool IsProcessOpen(string name)
        {

            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.Equals(name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Establishes the PC/SC context before any reader list is requested, and disables every
        /// button except Lista Lettori. It also creates folderBrowserDialog1 here, preset to the
        /// saved PathLog folder when one is stored, so btnReadCard_Click relies on this having run.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            context.Establish(SCardScope.System);
            btnConnect.Enabled = false;
            btnDisconnect.Enabled = false;
            btnReadCard.Enabled = false;
            folderPath = Properties.Settings.Default.PathLog;
            folderBrowserDialog1 = new FolderBrowserDialog();
            if (!folderPath.Equals(""))
                folderBrowserDialog1.SelectedPath = folderPath;
        }
    }
}
