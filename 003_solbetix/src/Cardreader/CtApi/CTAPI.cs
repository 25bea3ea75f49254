/*
 * Reads an insured person's chip card through a CT-API driver DLL that is loaded at runtime, and
 * fills a VersichertenKarte with the card's data. KarteEinlesen loads the DLL and binds its three
 * entry points. It then finds a working port, trying a value saved in the registry before
 * scanning, and calls LiesKarte. LiesKarte resets the terminal, waits for a card, and uses the
 * status word to branch to LiesKVK or LiesEGK. Every command goes through SendCommand into the
 * shared recvBuffer, and the parsers read that buffer directly, so each parse has to finish before
 * the next command overwrites it. Dispose frees the DLL.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Linq;
using System.IO.Compression;

namespace solbetix.Cardreader.CtApi
{
    public class CTAPI : ICardReader, IDisposable
    {
        /// <summary>
        /// Registry subkey under HKEY_CURRENT_USER where the detected port is cached. The value
        /// name is the driver ID, so each driver keeps its own port.
        /// </summary>
        public const string PortCacheRegPath = @"Software\SOLBETIX\CTAPI";

        /// <summary>
        /// Return codes of the CT_init, CT_data and CT_close functions; CTCheck turns every code
        /// except ERR_OK into a CtApiException.
        /// </summary>
        const int ERR_OK = 0;
        const int ERR_INVALID = 0xff;
        const int ERR_CT = 0xf8;
        const int ERR_TRANS = 0xf6;
        const int ERR_MEMORY = 0xf5;
        const int ERR_HOST = 0x81;
        const int ERR_HTSI = 0x80;
        /// <summary>
        /// Status word that SendCommand returns for a successful command: SW1 0x90 and SW2 0x00
        /// combined as 0x9000.
        /// </summary>
        const int ResultOk = 0x9000;

        #region Callbacks
        /// <summary>
        /// Signatures the unmanaged entry points are marshalled to. ctn is the terminal number, and
        /// pn is the port number that KarteEinlesen probes.
        /// </summary>
        internal delegate byte CT_Init_Proc(ushort ctn, ushort pn);

        /// <summary>
        /// The command goes in cmd with its length in lenc; lenr carries the buffer size in and the
        /// number of bytes actually written out. SendCommand depends on that second meaning.
        /// </summary>
        internal delegate byte CT_Data_Proc(ushort ctn,  // Terminal-Nr.
            ref byte dad, // Zieladresse
            ref byte sad, // Quelladresse
            ushort lenc, // Laenge des CMD-Bereichs
            byte[] cmd, // Kommandobereich
            ref ushort lenr, // Laenge des Antwortbuffer
            byte[] response // Antwortbuffer
            );

        internal delegate byte CT_Close_Proc(ushort ctn);
        #endregion

        #region WinAPI
        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        #endregion

        #region Variables
        /// <summary>
        /// Source of the DLL file name, the driver ID used as the registry value name, and the
        /// display name.
        /// </summary>
        private readonly CTAPIDriver driver;
        /// <summary>
        /// Module handle from LoadLibrary. Zero means no DLL is loaded, which UnloadDll and
        /// IsDriverLoaded both check.
        /// </summary>
        IntPtr hDLL = IntPtr.Zero;

        /// <summary>
        /// Delegates bound by LoadDll. They are only valid while hDLL is still loaded.
        /// </summary>
        internal CT_Init_Proc ct_init;
        internal CT_Data_Proc ct_data;
        internal CT_Close_Proc ct_close;

        /// <summary>
        /// Single response buffer shared by all commands. SendCommand zeroes it on each call, and
        /// the parsing methods read raw bytes from it. The 4096-byte size is also the maximum
        /// response length accepted.
        /// </summary>
        byte[] recvBuffer = new byte[4096];
        #endregion

        /// <summary>
        /// Defaults to terminal 1 and card slot 1. Port stays 0, which makes KarteEinlesen
        /// auto-detect the port.
        /// </summary>
        public CTAPI(CTAPIDriver driver)
        {
            this.driver = driver;
            Terminal = 1;
            Icc = 1;
        }

        /// <summary>
        /// Safe to call repeatedly: the handle is reset to zero, so a second call does nothing.
        /// </summary>
        private void UnloadDll()
        {
            if (hDLL == IntPtr.Zero) return;

            FreeLibrary(hDLL);
            hDLL = IntPtr.Zero;
        }

        /// <summary>
        /// Runs on every card read, so any earlier handle is freed first and the library reference
        /// count does not grow. If a lookup fails it throws a CtApiException, and the delegates
        /// from that point on are not reassigned.
        /// </summary>
        private void LoadDll()
        {            
            UnloadDll(); // the reference of an earlier read is released before loading again
            hDLL = LoadLibrary(driver.DLL);
            // The fallback only applies to bare file names. A name containing a backslash is a
            // full path, and there is no second directory to try.
            if (hDLL == IntPtr.Zero) // try old driver drectories
            {
                string dllName = driver.DLL;
                if (!dllName.Contains('\\')) // only filename, no path?
                {
                    dllName = Path.Combine(CtApiLegacyDrivers.DllPath, dllName);
                    hDLL = LoadLibrary(dllName);
                }
            }
            if (hDLL == IntPtr.Zero) throw new CtApiException($"Error loading {driver.DLL}");

            IntPtr pAddressOfFunctionToCall;
            // GetProcAddress uses the exact export names CT_init, CT_data and CT_close. Each
            // missing export throws with its own message.
            pAddressOfFunctionToCall = GetProcAddress(hDLL, "CT_init");
            if (pAddressOfFunctionToCall == IntPtr.Zero) throw new CtApiException($"CT_Init function not found in {driver.DLL}");
            ct_init = (CT_Init_Proc)Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                        typeof(CT_Init_Proc));

            pAddressOfFunctionToCall = GetProcAddress(hDLL, "CT_data");
            if (pAddressOfFunctionToCall == IntPtr.Zero) throw new CtApiException($"CT_Data function not found in {driver.DLL}");
            ct_data = (CT_Data_Proc)Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                      typeof(CT_Data_Proc));

            pAddressOfFunctionToCall = GetProcAddress(hDLL, "CT_close");
            if (pAddressOfFunctionToCall == IntPtr.Zero) throw new CtApiException($"CT_Close function not found in {driver.DLL}");
            ct_close = (CT_Close_Proc)Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall,
                                                       typeof(CT_Close_Proc));
        }

        /// <summary>
        /// Checks only the name exactly as configured, without the legacy-directory fallback that
        /// LoadDll uses. The handle is freed right away, so this leaves no DLL loaded.
        /// </summary>
        public bool IsDllAvailable()
        {
            IntPtr hTestDLL = LoadLibrary(driver.DLL);
            if (hTestDLL == IntPtr.Zero) return false;
            FreeLibrary(hTestDLL);
            return true;
        }

        /// <summary>
        /// Converts a CT-API return code into a CtApiException with a German message. Known codes
        /// get a fixed text, and any other nonzero code is reported in hex, for example 0xF0
        /// becomes "Unbekannter CT-API Fehler F0".
        /// </summary>
        private void CTCheck(int error)
        {
            if (error == ERR_OK) return;

            string s;
            switch (error)
            {
                case ERR_INVALID:
                    s = "ungültiger Parameter oder Wert";
                    break;
                case ERR_CT:
                    s = "CT Fehler";
                    break;
                case ERR_TRANS:
                    s = "nicht behebbarer Übertragungsfehler";
                    break;
                case ERR_MEMORY:
                    s = "Speicherzuordnungsfehler im HTSI";
                    break;
                case ERR_HOST:
                    s = "Funktionsabbruch durch Host / Betriebssystem";
                    break;
                case ERR_HTSI:
                    s = "HTSI-Fehler";
                    break;
                default:
                    s = $"Unbekannter CT-API Fehler {error:X}";
                    break;
            }

            throw new CtApiException(s);
        }

        /// <summary>
        /// Sends one command to the terminal or card and returns the two trailing status bytes as a
        /// number. For example, lenr = 10 gives responseSize 8, sw1 = recvBuffer[8] and sw2 =
        /// recvBuffer[9], and the bytes 0x90 0x00 return 0x9000. The data bytes stay in
        /// recvBuffer[0..responseSize-1] until the next call.
        /// </summary>
        public uint SendCommand(ushort term, byte icc, byte[] bytes, out uint responseSize)
        {
            string sending = BitConverter.ToString(bytes);
            LogMessage($"SendCommand: term={term} icc={icc} cmd={sending}");

            // Zeroing the buffer means that bytes past the new response are never left over from
            // an earlier command.
            for (int i= 0;i< recvBuffer.Length; i++) recvBuffer[i] = 0; // clear response buffer
            ushort lenc = Convert.ToUInt16(bytes.Length);
            ushort lenr = (ushort)recvBuffer.Length;
            byte dad = 2;
            byte sad;
            // Maps the slot number to an address: icc 0 gives 1, icc 1 gives 0, and any other
            // value n gives n+1, so icc 2 gives 3. The mapped value is passed as the first address
            // argument of ct_data and the constant 2 as the second.
            switch(icc)
            {
                case 0:
                    sad = 1;
                    break;
                case 1:
                    sad = 0;
                    break;
                default:
                    sad = (byte)(icc + 1);
                    break;
            }

            CTCheck(ct_data(term, ref sad, ref dad, lenc, bytes, ref lenr, recvBuffer));
            // A response needs at least the two status bytes. The upper bound keeps the
            // status-byte indexing inside recvBuffer.
            if (lenr < 2 || lenr > recvBuffer.Length) throw new CtApiException($"Ungültige Antwortlänge {lenr}");
            responseSize = Convert.ToUInt32(lenr - 2);
            byte sw1 = recvBuffer[responseSize];
            byte sw2 = recvBuffer[responseSize + 1];
            return (uint)((sw1 << 8) + sw2);
        }

        /// <summary>
        /// Entry point for one complete read. It loads the DLL, opens the terminal on a fixed or
        /// detected port, reads the card, and closes the terminal in the finally block. ct_close is
        /// reached only after ct_init has succeeded; when no port works, the method throws before
        /// that point.
        /// </summary>
        public VersichertenKarte KarteEinlesen()
        {
            LoadDll();            
            // Cleared at the start so that an abort requested during an earlier read does not
            // cancel this one at once.
            AbortCurrentOperation = false;

            ushort port = Convert.ToUInt16(Port);
            ushort term = Convert.ToUInt16(Terminal);
            byte icc = Convert.ToByte(Icc);
            // Detection order: the cached port first, then port 48 for one specific driver DLL
            // name, then a scan of ports 1 to 127. The scan pauses 5 ms after each failed probe,
            // which adds up to about 0.6 s when nothing answers.
            if (port == 0)
            { // Port nicht angegeben, auto detektieren
                port = GetSavedPortNumber();
                // A cached port that no longer initialises is treated like no cache at all, so
                // detection continues as if the port were unknown.
                if (port > 0 && ct_init(term, port) != ERR_OK) port = 0; // gespeicherter Port funktioniert nicht mehr
                if (port == 0 &&
                    driver.DLL.Equals("cthyc32.dll", StringComparison.CurrentCultureIgnoreCase) &&
                    ct_init(term, 48) == ERR_OK) // fix für Hypercom
                {
                    port = 48;
                }

                if (port == 0) for (ushort p = 1; p <= 127; p++)
                { 
                    if (ct_init(term, p) == ERR_OK)
                    {
                        port = p;
                        break;                        
                    }
                    Thread.Sleep(5);
                }
                if (port == 0) throw new CtApiException("Es konnte kein angeschlossener Kartenleser gefunden werden.");

                // Only an auto-detected port is cached. A port the caller sets explicitly is never
                // written to the registry.
                SavePortNumber(port); // Slot in Registry speichern, damit nicht immer komplett autodetektiert werden muss
            }
            else
            {
                if (ct_init(term, port) != ERR_OK) throw new CtApiException("Es konnte kein Kartenleser an diesem Port gefunden werden.");                
            }

            try
            {
                LogMessage($"\r\n\r\nLiesKarte()");
                VersichertenKarte karte = LiesKarte(term, icc);
                LogMessage($"Karte wurde ausgelesen");
                return karte;
            }
            catch (Exception e)
            {
                LogMessage("******* Exception *********");
                // Only the stack trace is logged here. The exception message itself is rethrown
                // unchanged to the caller.
                if (e.StackTrace != null)  LogMessage(e.StackTrace);
                throw;
            }
            finally
            {
                ct_close(term);
            }
        }

        /// <summary>
        /// Does nothing unless LogFile is set. Once the file passes 16384 bytes it is deleted and
        /// restarted with a notice line, so the log stays at roughly 16 KB.
        /// </summary>
        private void LogMessage(string msg)
        {
            if (string.IsNullOrEmpty(LogFile)) return;
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > (16384))
            { // File is larger then 16K
                File.Delete(LogFile);
                File.AppendAllText(LogFile, $"Logfile wurde automatisch gelöscht da > 16 KB{Environment.NewLine}");
            }
            File.AppendAllText(LogFile, msg + Environment.NewLine);
        }

        /// <summary>
        /// Runs the terminal dialog: reset, raise InsertCard, poll until a card is reported, read
        /// by card type, then raise RemoveCard and send the closing command. The 0x9500/0x9501
        /// answers to the reset set mobil, and that flag selects the command variants used in every
        /// later step.
        /// </summary>
        private VersichertenKarte LiesKarte(ushort term, byte icc)
        {
            VersichertenKarte karte = new VersichertenKarte();

            LogMessage("RESET");
            // Terminal commands go to icc 0, and card commands use the caller's icc.
            uint sw = SendCommand(term, 0, new byte[] { 0x20, 0x11, 0x00, 0x00, 0 }, out _);
            switch (sw)
            {
                case ResultOk:
                    break;
                case 0x9500: // MFP, keine Karten eingesteckt, aber bereit
                    break;
                case 0x9501: // MFP, ist (noch ) nicht angekommen
                    break;                
                default:
                    throw new CtApiException($"Gerät nicht bereit", sw);
            }
            bool mobil = (sw == 0x9500 || sw == 0x9501);

            LogMessage("mobil=" + (mobil ? "true" : "false"));
            OnInsertCard();

            // Mobile terminals get a longer request with two extra trailing bytes.
            byte[] Cmd = (mobil ? new byte[] { 0x20, 0x12, icc, 0x00, 0x01, 0x01 } : new byte[] { 0x20, 0x12, icc, 0x0 });
            // Polls every 250 ms. It stops on a success code; 0x6401 throws a CtApiException;
            // setting AbortCurrentOperation from another thread ends the loop with an
            // OperationCanceledException.
            do
            {
                sw = SendCommand(term, 0, Cmd, out _);
                if (sw == 0x6401)
                    throw new CtApiException("Der Vorgang wurde abgebrochen");
                if (sw == 0x9000 || sw == 0x9001 || sw == 0x9500 || sw == 0x9501) break;
                Thread.Sleep(250);
            } while (!AbortCurrentOperation);

            if (sw != 0x9000 && sw != 0x9001 && sw != 0x9500 && sw != 0x9501)
                throw new OperationCanceledException("Der Vorgang wurde abgebrochen.");

            LogMessage("requestIcc OK");
            // Only 0x9000 and 0x9001 select a reader. 0x9500 and 0x9501 can leave the loop but
            // fall into the unknown-card error here.
            switch (sw)
            {
                case 0x9000: // KVK
                    karte.KartenTyp = VersichertenKartenTyp.KVK;
                    LogMessage("LiesKVK ...");
                    LiesKVK(term, icc, karte, mobil);
                    break;
                case 0x9001: // EGK
                    karte.KartenTyp = VersichertenKartenTyp.EGK;
                    LogMessage("LiesEGK ...");
                    LiesEGK(term, icc, karte, mobil);
                    break;
                default: // Memory-, OP-Card oder falsch 
                    throw new CtApiException("Unbekannter Kartentyp");
            }

            // Extra command sent to the card only on mobile terminals before RemoveCard is raised.
            if (mobil) SendCommand(term, icc, new byte[] { 0x00, 0x0E, 0x00, 0x00 }, out _ );

            // muss gemacht werden, d.h. Signal am MFP löschen.
            OnRemoveCard();


            // Command sent to the terminal after RemoveCard, followed by a pause before the card
            // is reported back.
            SendCommand(term, 0, new byte[] { 0x20, 0x15, 0x01, 0x00, 0x01, 0x01 }, out _);

            Thread.Sleep(250); // give system time to detect that card is out

            return karte;
        }

        /// <summary>
        /// Reads a 16-bit big-endian value, for example bytes 0x01 0x2C give 300. At end of stream
        /// ReadByte returns -1, so the result is not meaningful past the data.
        /// </summary>
        private uint StreamReadWord(Stream stream)
        {
            return (uint)((stream.ReadByte() << 8) + stream.ReadByte());
        }

        /// <summary>
        /// GesundheitsKarte einlesen
        /// </summary>
        private void LiesEGK(ushort term, byte icc, VersichertenKarte karte, bool mobil)
        {
            uint sw, len;
            uint remaining, offset;
            // Largest chunk per read command. For example, 1300 remaining bytes are read as 512 +
            // 512 + 276.
            const ushort maxSize = 256 * 2;

            if (!mobil)
            {   // Basis-Anwendung im EF.Root wählen
                LogMessage("SELECT ROOT");
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xA4, 0x04, 0x0c, 0x07, 0xD2, 0x76, 0x00, 0x01, 0x44, 0x80, 0x00 }, out len);
                if (sw != 0x9000) throw new CtApiException("Fehler bei SELECT ROOT", sw);

                // EF.GDO auslesen
                LogMessage("EF.GDO READ");
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x82, 0, 0 }, out len);
                if (sw == 0x9000)
                {
                    // Each byte becomes two digits. Substring(4) drops the first four digits,
                    // which come from the first two bytes of the response.
                    string iccnr = DecodeBcd(ref recvBuffer, len).Substring(4);
                    karte.Fields["egk.iccsn"] = iccnr;
                }
                // EF.Version#1 auslesen - NFC-Daten[ISO 14443 - 4A]
                LogMessage("EF.VERSION #1 READ");
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB2, 0x01, 0x84, 0x00 }, out len);
                if (sw == 0x9000 && len == 5)
                {
                    string bcd = DecodeBcd(ref recvBuffer, 5);
                    // Ten BCD digits are split 3/3/4 and parsed as integers, so leading zeros drop
                    // out: the digits 0040010002 give "4.1.2".
                    karte.Fields["egk.version.1"] = $"{Convert.ToInt32(bcd.Substring(0, 3))}.{Convert.ToInt32(bcd.Substring(3, 3))}.{Convert.ToInt32(bcd.Substring(6, 4))}";
                }
                // EF.Version#2 auslesen - Kartenbetriebssystem
                LogMessage("EF.VERSION #2 READ");
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB2, 0x02, 0x04, 0x00 }, out len);
                if (sw == 0x9000 && len == 5)
                {
                    string bcd = DecodeBcd(ref recvBuffer, 5);
                    karte.Fields["egk.version.2"] = $"{Convert.ToInt32(bcd.Substring(0, 3))}.{Convert.ToInt32(bcd.Substring(3, 3))}.{Convert.ToInt32(bcd.Substring(6, 4))}";
                }
                // EF.Version#3 auslesen - COS Konfiguration- Datenstruktur
                LogMessage("EF.VERSION #3 READ");
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB2, 0x03, 0x04, 0x00 }, out len);
                if (sw == 0x9000 && len == 5)
                {
                    string bcd = DecodeBcd(ref recvBuffer, 5);
                    karte.Fields["egk.version.3"] = $"{Convert.ToInt32(bcd.Substring(0, 3))}.{Convert.ToInt32(bcd.Substring(3, 3))}.{Convert.ToInt32(bcd.Substring(6, 4))}";
                }
            }

            LogMessage("SELECT HCA");
            sw = SendCommand(term, icc, new byte[] { 0x00, 0xA4, 0x04, 0x0c, 0x06, 0xD2, 0x76, 0x00, 0x00, 0x01, 0x02 }, out len);
            if (sw != 0x9000) throw new CtApiException("Fehler bei SELECT HCA", sw);

            // Liest EF.StatusVD
            LogMessage("EF.STATUSVD READ");
            sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x8C, 0, 0, 0, 0 }, out len);
            if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.StatusVD", sw);
            LogMessage("EGK_StatusVD_Auswerten");
            // Has to be called right after the status read, because it parses recvBuffer directly.
            // A status of '1' throws here, before any personal data is read.
            EGK_StatusVD_Auswerten(mobil, out string einleseDatum, out string zulassungsNr);
            if (!string.IsNullOrEmpty(einleseDatum))
                karte.Fields["egk.einlesedatum"] = einleseDatum;

            // Liest den Stammdatensatz
            LogMessage("EF.PDF READ");
            if (mobil)
            {
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x81, 0, 0, 0, 0 }, out len);
                if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.PD", sw);
                // This MemoryStream wraps recvBuffer in place. The first word is the compressed
                // length, and the data starts at byte 2.
                using (MemoryStream stream = new MemoryStream(recvBuffer, 0, (int)len))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    uint zlen = StreamReadWord(stream);
                    karte.EGK_PD = DecodeGzipStream(stream, 2, zlen);
                }
            }
            else
            {
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x81, 0, 2 }, out len);
                if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.PD", sw);

                // The first two bytes of the file give the data length in big-endian order, and
                // the chunk reads start at offset 2. For example, 0x01 0x2C means 300 bytes, read
                // in one 300-byte chunk at offset 2.
                remaining = (uint)recvBuffer[0] * 256 + recvBuffer[1];
                offset = 2;
                using (MemoryStream stream = new MemoryStream()) // collect chunks of data
                {
                    while (remaining > 0)
                    {
                        // Offset and length go into the command as high/low bytes. Offset 514 with
                        // length 512 gives 0x02 0x02 and 0x02 0x00.
                        ushort length = ((remaining < maxSize) ? (ushort)remaining : maxSize);
                        byte offsetHi = (byte)(offset >> 8);
                        byte offsetLo = (byte)(offset & 0xff);
                        byte lenHi = (byte)(length >> 8);
                        byte lenLo = (byte)(length & 0xff);
                        sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, offsetHi, offsetLo, 0x00, lenHi, lenLo }, out len);
                        if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.PD", sw);
                        // An empty or oversized chunk would stall the loop or push remaining below
                        // zero. Since it is unsigned, remaining would then wrap around, so both
                        // cases stop the read.
                        if (len == 0 || len > remaining) throw new CtApiException("Ungültige Datenlänge beim Lesen von EF.PD");

                        offset += len;
                        remaining -= len;
                        stream.Write(recvBuffer, 0, (int)len);
                    }
                    karte.EGK_PD = DecodeGzipStream(stream, 0, (uint)stream.Length);
                }
            }

            // ====================================================================================================================
            if (mobil)
            {
                // VD/GVD lesen - dazu Binär-Offset mit auffüllen
                LogMessage("EF.VD+GVD READ");
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x82, 0x00, 0x00, 0x00, 0x00 }, out len);
                if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.VD/GVD", sw);

                uint vdo, vde, vdl;
                // 0xffff as the GVD start offset means the card has no GVD, and EGK_GVD is then
                // set to null.
                uint gvo = 0xffff, gve, gvl = 0;
                using (MemoryStream stream = new MemoryStream(recvBuffer, 0, (int)len))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    vdo = StreamReadWord(stream);
                    vde = StreamReadWord(stream);
                    // Offsets are inclusive, so the length is end − start + 1. For example, start
                    // 0x0008 and end 0x0100 give 249 bytes.
                    vdl = vde - vdo + 1;
                    gvo = StreamReadWord(stream);
                    gve = StreamReadWord(stream);
                    gvl = gve - gvo + 1;
                    karte.EGK_VD = DecodeGzipStream(stream, vdo, vdl);
                    // In the mobile case all parts sit in the one response, so the offsets index
                    // straight into recvBuffer through the wrapping stream.
                    karte.EGK_GVD = gvo == 0xffff ? null : DecodeGzipStream(stream, gvo, gvl);
                }
            }
            else
            {
                // VD lesen und VD sowie GVD-Offset/Größe im Binär-Bereich holen
                LogMessage("EF.VD READ");
                // The first 8 bytes hold four big-endian words: VD start, VD end, GVD start, GVD
                // end.
                sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x82, 0, 0x08 }, out len);
                if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.VD", sw);
                uint vdo, vde, vdl;
                uint gvo = 0xffff, gve, gvl = 0;

                using (MemoryStream stream = new MemoryStream(recvBuffer, 0, (int)len))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    vdo = StreamReadWord(stream);
                    vde = StreamReadWord(stream);
                    if (vde < vdo) throw new CtApiException("Ungültige Offsets für EF.VD");
                    vdl = vde - vdo + 1;

                    //Read the offsets for the GVD
                    gvo = StreamReadWord(stream);
                    gve = StreamReadWord(stream);
                    // The check is skipped when GVD is absent (0xffff), because its end word is
                    // meaningless then.
                    if (gvo != 0xffff && gve < gvo) throw new CtApiException("Ungültige Offsets für EF.GVD");
                    gvl = gve - gvo + 1;
                }

                // VD wirklich lesen
                remaining = vdl;
                offset = vdo;
                using (MemoryStream stream = new MemoryStream())
                {
                    while (remaining > 0)
                    {
                        ushort length = ((remaining < maxSize) ? (ushort)remaining : maxSize);
                        byte offsetHi = (byte)(offset >> 8);
                        byte offsetLo = (byte)(offset & 0xff);
                        byte lenHi = (byte)(length >> 8);
                        byte lenLo = (byte)(length & 0xff);
                        sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, offsetHi, offsetLo, 0x00, lenHi, lenLo }, out len);
                        if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.VD", sw);
                        if (len == 0 || len > remaining) throw new CtApiException("Ungültige Datenlänge beim Lesen von EF.VD");

                        offset += len;
                        remaining -= len;
                        stream.Write(recvBuffer, 0, (int)len);
                    }
                    // The chunks were appended from position 0, so decoding starts at 0 with the
                    // full VD length.
                    karte.EGK_VD = DecodeGzipStream(stream, 0, vdl);
                }

                // GVD lesen und ggf. stückweise übertragen
                if (gvo == 0xffff)
                {
                    karte.EGK_GVD = null;
                }
                else
                {
                    remaining = gvl;
                    offset = gvo;
                    using (MemoryStream stream = new MemoryStream())
                    {
                        while (remaining > 0)
                        {
                            ushort length = ((remaining < maxSize) ? (ushort)remaining : maxSize);
                            byte offsetHi = (byte)(offset >> 8);
                            byte offsetLo = (byte)(offset & 0xff);
                            byte lenHi = (byte)(length >> 8);
                            byte lenLo = (byte)(length & 0xff);
                            LogMessage("EF.GVD READ");
                            sw = SendCommand(term, icc, new byte[] { 0x00, 0xB0, offsetHi, offsetLo, 0x00, lenHi, lenLo }, out len);
                            if (sw != 0x9000) throw new CtApiException("Fehler beim Lesen von EF.GVD", sw);
                            if (len == 0 || len > remaining) throw new CtApiException("Ungültige Datenlänge beim Lesen von EF.GVD");
                            offset += len;
                            remaining -= len;
                            stream.Write(recvBuffer, 0, (int)len);
                        }
                        karte.EGK_GVD = DecodeGzipStream(stream, 0, gvl);
                    }
                }
            }

            LogMessage("EGKKonvertieren...");
            // Converts the XML that was just decompressed into the Fields entries; EGK_PD and
            // EGK_VD must already be set.
            EGKKonvertieren(karte);
            LogMessage("EGKKonvertieren OK");
        }

        /// <summary>
        /// Reads the status file from recvBuffer, so it relies on the preceding SendCommand.
        /// Stationary cards use the first byte as the status character. Mobile responses are parsed
        /// as four consecutive TLV objects, with tags 0x91, 0x92 and 0xa0 supplying the date, the
        /// number and the status. A status of '1' throws; any other status returns normally.
        /// </summary>
        private void EGK_StatusVD_Auswerten(bool mobil, out string einleseDatum, out string zulassungsNr)
        {
            einleseDatum = string.Empty;
            zulassungsNr = string.Empty;
            char status = '0';

            if (!mobil)
            {
                status = Convert.ToChar(recvBuffer[0]);
            }
            else // mobile card
            {
                TlvObject[] objs = new TlvObject[4];
                objs[0] = TlvObject.Create(recvBuffer, 0);
                // Each object starts where the previous one ends, so the start offsets are running
                // sums of TotalLength.
                objs[1] = TlvObject.Create(recvBuffer, objs[0].TotalLength);
                objs[2] = TlvObject.Create(recvBuffer, objs[0].TotalLength + objs[1].TotalLength);
                objs[3] = TlvObject.Create(recvBuffer, objs[0].TotalLength + objs[1].TotalLength + objs[2].TotalLength);

                for (int i = 0; i < 4; i++)
                {
                    switch (objs[i].Tag)
                    {
                        case 0x91: // ELC
                            einleseDatum = System.Text.Encoding.ASCII.GetString(objs[i].Value, 0, 8);
                            break;
                        case 0x92: // CLAID
                            zulassungsNr = System.Text.Encoding.ASCII.GetString(objs[i].Value, 0, (int)objs[i].Length);
                            break;
                        case 0xa0: // TQA
                            status = Convert.ToChar(objs[i].Value[0]);
                            break;
                    }
                }
            }

            if (status == '1') throw new CtApiException("Der Transaktionsstatus dieser Karte ist als 'offen' gekennzeichnet, eine Verarbeitung ist im Moment nicht erlaubt!");
        }

        /// <summary>
        /// Turns packed BCD into digit characters, high nibble first: 0x12 0x80 gives "1280". It
        /// adds 0x30 to each nibble without checking, so a nibble above 9 yields a character after
        /// '9'.
        /// </summary>
        private string DecodeBcd(ref byte[] data, uint len)
        {
            char[] buf2 = new char[len * 2];
            for (int j = 0; j < len; ++j)
            {
                buf2[j * 2] = Convert.ToChar((data[j] >> 4) + 0x30);
                buf2[j * 2 + 1] = Convert.ToChar((data[j] & 0xf) + 0x30);
            }
            return new string(buf2);
        }

        /// <summary>
        /// Copies len bytes starting at offset out of the source stream and decompresses them with
        /// GZip into a new MemoryStream. That stream is rewound to 0 and owned by the caller. The
        /// bounds check keeps the copy inside the source; data that is not valid gzip fails inside
        /// GZipStream.
        /// </summary>
        private Stream DecodeGzipStream(MemoryStream stream, uint offset, uint len)
        {
            if (offset > stream.Length || len > stream.Length - offset) throw new CtApiException("Ungültige Datenlänge");
            byte[] gzip = new byte[len];
            stream.Seek(offset, SeekOrigin.Begin);
            stream.Read(gzip, 0, (int)len);

            MemoryStream stream2 = new MemoryStream();
            using (var inStream = new MemoryStream(gzip))
            {
                using (var bigStream = new GZipStream(inStream, CompressionMode.Decompress))
                {
                    bigStream.CopyTo(stream2);
                }
            }

            stream2.Seek(0, SeekOrigin.Begin);
            return stream2;
        }

        /// <summary>
        /// Parses an ATR answer from recvBuffer. The outer TLV must have tag 0xE0; its second inner
        /// TLV gives the block size. The next outer TLV holds historical bytes: the first byte is
        /// looked up as the chip maker, and the following five bytes as an ASCII code for the card
        /// maker.
        /// </summary>
        private void EGK_ATR_Auswerten(out uint blockSize, out string chipHersteller, out string kartenHersteller)
        {
            TlvObject answer, atr1data, p1, hist, historyTlv;
            answer = TlvObject.Create(recvBuffer, 0);
            if (answer.Tag != 0xE0) throw new CtApiException("Fehler beim Auslesen von EF.ATR");

            atr1data = TlvObject.Create(answer.Value, 0);
            p1 = TlvObject.Create(answer.Value, atr1data.TotalLength);
            blockSize = (uint)(p1.ValueAsNumber());

            hist = TlvObject.Create(recvBuffer, answer.TotalLength);
            historyTlv = TlvObject.Create(hist.Value, 0);

            string s;
            // Lookup table from the historical byte to a name. Unlisted values are reported with
            // their hex code.
            switch (historyTlv.Value[0])
            {
                case 0x01: s = "Motorola"; break;
                case 0x02: s = "STMicroelectronics"; break;
                case 0x03: s = "Hitachi"; break;
                case 0x04: s = "NXP Semiconductors"; break;
                case 0x05: s = "Infineon Technologies"; break;
                case 0x06: s = "Cylink"; break;
                case 0x07: s = "Texas Instrument"; break;
                case 0x08: s = "Fujitsu Limited"; break;
                case 0x09: s = "Matsushita"; break;
                case 0x0A: s = "NEC"; break;
                case 0x0B: s = "Oki"; break;
                case 0x0C: s = "Toshiba"; break;
                case 0x0D: s = "Mitsubishi"; break;
                case 0x0E: s = "Samsung"; break;
                case 0x0F: s = "Hynix"; break;
                case 0x10: s = "LG-Semiconductors"; break;
                case 0x11: s = "Emosyn-EM Microelectronics"; break;
                case 0x12: s = "INSIDE Technology"; break;
                case 0x13: s = "ORGA Kartensysteme"; break;
                case 0x14: s = "SHARP Corporation"; break;
                case 0x15: s = "ATMEL"; break;
                case 0x16: s = "EM Microelectronic-Marin"; break;
                case 0x17: s = "KSW Microtec"; break;
                case 0x18: s = "ZMD AG"; break;
                case 0x19: s = "XICOR"; break;
                case 0x1A: s = "Sony Corporation"; break;
                case 0x1B: s = "Malaysia Microelectronic Solutions"; break;
                case 0x1C: s = "Emosyn"; break;
                case 0x1D: s = "Shanghai Fudan Microelectronics"; break;
                case 0x1E: s = "Magellan Technology"; break;
                case 0x1F: s = "Melexis"; break;
                case 0x20: s = "Renesas Technology Corp."; break;
                case 0x21: s = "TAGSYS"; break;
                case 0x22: s = "Transcore"; break;
                case 0x23: s = "Shanghai belling corp."; break;
                case 0x24: s = "Masktech Germany"; break;
                case 0x25: s = "Innovision Research and Technology"; break;
                case 0x26: s = "Hitachi ULSI Systems"; break;
                case 0x27: s = "Cypak"; break;
                case 0x28: s = "Ricoh"; break;
                case 0x29: s = "ASK"; break;
                case 0x2A: s = "Unicore Microsystems"; break;
                case 0x2B: s = "Dallas Semiconductor/Maxim"; break;
                case 0x2C: s = "Impinj"; break;
                case 0x2D: s = "RightPlug Alliance"; break;
                case 0x2E: s = "Broadcom Corporation"; break;
                case 0x2F: s = "MStar Semiconductor"; break;
                case 0x30: s = "BeeDar Technology"; break;
                case 0x31: s = "RFIDsec"; break;
                case 0x32: s = "Schweizer Electronic"; break;
                case 0x33: s = "AMIC Technology"; break;
                case 0x34: s = "Mikron JSC"; break;
                case 0x35: s = "Fraunhofer Institute for Photonic Microsystems"; break;
                case 0x36: s = "IDS Microchip"; break;
                case 0x37: s = "Kovio"; break;
                case 0x38: s = "HMT Microelectronic"; break;
                case 0x39: s = "Silicon Craft Technology"; break;
                case 0x3A: s = "Advanced Film Device"; break;
                case 0x3B: s = "Nitecrest"; break;
                case 0x3C: s = "Verayo Inc."; break;
                case 0x3D: s = "HID Global"; break;
                case 0x3E: s = "Productivity Engineering"; break;
                case 0x3F: s = "Austriamicrosystems AG"; break;
                case 0x40: s = "Gemalto"; break;
                default: s = $"Unbekannter Hersteller ({historyTlv.Value[0]:X})"; break;
            }
            chipHersteller = s;

            byte[] data = new byte[5];
            // Takes bytes 1 to 5 as a five-character ASCII code. Unlisted codes are returned
            // verbatim inside the "unknown" text.
            Array.Copy(historyTlv.Value, 1, data, 0, 5);
            string cardData = System.Text.Encoding.ASCII.GetString(data);

            switch (cardData)
            {
                case "DECAD": s = "Cardag Deutschland GmbH"; break;
                case "DECCD": s = "Challenge Card Design"; break;
                case "DECOM": s = "ComCard GmbH"; break;
                case "DEC&D": s = "Cards & Devices"; break;
                case "DEG+D": s = "Giesecke & Devrient"; break;
                case "DEGCI": s = "Gemplus Card International"; break;
                case "DEGTO": s = "Gemalto"; break;
                case "DEIQL": s = "Comparex"; break;
                case "DEORG": s = "SAGEM ORGA"; break;
                case "DEPAV": s = "PAV Card"; break;
                case "DEPPC": s = "PPC Card Systems"; break;
                case "DESFM": s = "Systemform MediaCard GmbH"; break;
                case "DETSC": s = "T-Systems Enterprise Services GmbH"; break;
                case "DEWIN": s = "Winter AG"; break;
                case "DEZCC": s = "ZeitControl cardsystems GmbH"; break;
                default: s = $"Unbekannter Hersteller ({cardData})"; break;
            }
            kartenHersteller = s;
        }

        /// <summary>
        /// Moves every element and attribute into the empty namespace and drops namespace
        /// declarations, changing the document in place. After this, ReadXmlNode can match plain
        /// local names.
        /// </summary>
        static XDocument RemoveNamespace(XDocument xdoc)
        {
            foreach (XElement e in xdoc.Root.DescendantsAndSelf())
            {
                if (e.Name.Namespace != XNamespace.None)
                {
                    e.Name = XNamespace.None.GetName(e.Name.LocalName);
                }
                if (e.Attributes().Any(a => a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None))
                {
                    e.ReplaceAttributes(e.Attributes().Select(a => a.IsNamespaceDeclaration ? null : a.Name.Namespace != XNamespace.None ? new XAttribute(XNamespace.None.GetName(a.Name.LocalName), a.Value) : a));
                }
            }
            return xdoc;
        }

        /// <summary>
        /// Follows a backslash-separated path of child elements from root and returns the trimmed
        /// text. Any missing step returns an empty string instead of throwing, so callers test for
        /// empty values. The names are looked up in root's default namespace, which is the empty
        /// one after RemoveNamespace.
        /// </summary>
        private static string ReadXmlNode(XElement root, string path)
        {
            string[] pathElements = path.Split('\\');
            XElement node = root;

            foreach (string pe in pathElements)
            {
                XElement? e = node.Element(XName.Get(pe, root.GetDefaultNamespace().NamespaceName));
                if (e == null) return string.Empty;
                node = e;
            }
            return node.Value.Trim();
        }

        /// <summary>
        /// Konvertiert Daten auf der EGK nach gdtv2 inkl. erweiterter Felder
        /// </summary>
        internal static void EGKKonvertieren(VersichertenKarte karte)
        {
            // Fills Fields under fixed keys from three XML documents: personal data from PD, payer
            // and coverage from VD, and, when present, group codes from GVD. The streams must be
            // positioned at the start, as DecodeGzipStream leaves them.
            karte.Fields["FK3004"] = "1"; // Chip-Datum

            XElement root = RemoveNamespace(XDocument.Load(karte.EGK_PD)).Root;
            if (root == null) throw new InvalidDataException("Fehler beim Konvertieren der EGK-Daten");

            // 80 und 81 - Kostenträger
            karte.Fields["82"] = ReadXmlNode(root, @"Versicherter\Versicherten_ID");
            karte.Fields["86"] = $"{ReadXmlNode(root, @"Versicherter\Person\Namenszusatz")} {ReadXmlNode(root, @"Versicherter\Person\Vorsatzwort")}".Trim();
            karte.Fields["84"] = ReadXmlNode(root, @"Versicherter\Person\Titel");
            karte.Fields["85"] = ReadXmlNode(root, @"Versicherter\Person\Vorname");
            karte.Fields["87"] = ReadXmlNode(root, @"Versicherter\Person\Nachname");
            string s = ReadXmlNode(root, @"Versicherter\Person\Geburtsdatum");
            // The birth date must be an eight-digit yyyyMMdd number. An empty or non-numeric value
            // throws here, and the integer is later compared against date ranges.
            int geburtsdatum = Convert.ToInt32(s);
            // Reorders yyyyMMdd into ddMMyyyy.
            karte.Fields["88"] = $"{s.Substring(6, 2)}{s.Substring(4, 2)}{s.Substring(0, 4)}";
            string geschlecht = ReadXmlNode(root, @"Versicherter\Person\Geschlecht").ToLower();
            switch (geschlecht)
            {
                case "m": karte.Fields["FK3110"] = "1"; break;
                case "w": karte.Fields["FK3110"] = "2"; break;
            }
            s = ReadXmlNode(root, @"Versicherter\Person\StrassenAdresse\Postleitzahl");
            // A street address takes priority. Without a postcode there, all address fields come
            // from the post-box address, and the post box number fills both A1 and 89.
            if (!string.IsNullOrEmpty(s))
            {
                karte.Fields["8B"] = s;
                karte.Fields["8A"] = ReadXmlNode(root, @"Versicherter\Person\StrassenAdresse\Land\Wohnsitzlaendercode");
                karte.Fields["8C"] = ReadXmlNode(root, @"Versicherter\Person\StrassenAdresse\Ort");
                karte.Fields["A1"] = ReadXmlNode(root, @"Versicherter\Person\StrassenAdresse\Strasse").Trim();
                karte.Fields["A2"] = ReadXmlNode(root, @"Versicherter\Person\StrassenAdresse\Hausnummer").Trim();
                karte.Fields["89"] = $"{karte.Fields["A1"]} {karte.Fields["A2"]}".Trim();
            }
            else
            {
                karte.Fields["8A"] = ReadXmlNode(root, @"Versicherter\Person\PostfachAdresse\Land\Wohnsitzlaendercode");
                karte.Fields["8B"] = ReadXmlNode(root, @"Versicherter\Person\PostfachAdresse\Postleitzahl");
                karte.Fields["8C"] = ReadXmlNode(root, @"Versicherter\Person\PostfachAdresse\Ort");
                s = ReadXmlNode(root, @"Versicherter\Person\PostfachAdresse\Postfach");
                karte.Fields["A1"] = s;
                karte.Fields["89"] = s;
            }

            root = RemoveNamespace(XDocument.Load(karte.EGK_VD)).Root;
            s = ReadXmlNode(root, @"Versicherter\Versicherungsschutz\Kostentraeger\AbrechnenderKostentraeger\Kostentraegerkennung");
            // The settling payer is preferred when it has an identifier; otherwise the general
            // payer's name and identifier are used.
            if (!string.IsNullOrEmpty(s))
            {
                karte.Fields["81"] = s;
                karte.Fields["80"] = ReadXmlNode(root, @"Versicherter\Versicherungsschutz\Kostentraeger\AbrechnenderKostentraeger\Name");
            }
            else
            {
                karte.Fields["80"] = ReadXmlNode(root, @"Versicherter\Versicherungsschutz\Kostentraeger\Name");
                karte.Fields["81"] = ReadXmlNode(root, @"Versicherter\Versicherungsschutz\Kostentraeger\Kostentraegerkennung");
            }
            s = ReadXmlNode(root, @"Versicherter\Versicherungsschutz\Ende");
            // With no end date, the default is the month that comes 6 months after the start of
            // the current quarter. Month 5 gives (4/3)*3+6 = 9; month 11 gives 15, which wraps to
            // 3 of the next year. The result is MMYY.
            if (string.IsNullOrEmpty(s))
            {
                DateTime n = DateTime.Now;
                int year = n.Year;
                int end = ((n.Month - 1) / 3) * 3 + 6;
                if (end > 12)
                {
                    end -= 12;
                    year++;
                }
                karte.Fields["8D"] = $"{end:D2}{year % 100:D2}";
            }
            else
            {
                // Reorders yyyyMMdd into MMYY.
                karte.Fields["8D"] = $"{s.Substring(4, 2)}{s.Substring(2, 2)}";
            }
            s = ReadXmlNode(root, @"Versicherter\Zusatzinfos\ZusatzinfosGKV\Zusatzinfos_Abrechnung_GKV\WOP");
            karte.Fields["8F"] = s;
            s = ReadXmlNode(root, @"Versicherter\Zusatzinfos\ZusatzinfosGKV\Versichertenart");
            // The status code is the Versichertenart followed by a suffix built from the RSA
            // status. '0' appends "000". '1' appends a digit chosen by sex and birth-date range,
            // then the two year digits from positions 2–3 of the birth date. '2' appends a sex
            // digit and the same year digits. Any other status appends nothing.
            if (!string.IsNullOrEmpty(s))
            {
                string vstatus = string.IsNullOrEmpty(s) ? "?" : s;
                s = ReadXmlNode(root, @"Versicherter\Zusatzinfos\ZusatzinfosGKV\Versichertenstatus_RSA");
                if (string.IsNullOrEmpty(s)) s = "?";
                switch (s[0])
                {
                    case '0':
                        vstatus += "000";
                        break;
                    case '1':
                        switch (geschlecht)
                        {
                            case "m": // männlich
                                // The date ranges pick the digit: before 19000101 gives 6 for m,
                                // between the bounds 2, after 19991231 8; w uses 5, 1 and 7 in the
                                // same order.
                                if (geburtsdatum < (19000101)) // O-Jahre
                                    vstatus += "6";
                                else if (geburtsdatum > (19991231))
                                    vstatus += "8";
                                else
                                    vstatus += "2";
                                break;
                            case "w": // weiblich
                                if (geburtsdatum < (19000101)) // O-Jahre
                                    vstatus += "5";
                                else if (geburtsdatum > (19991231))
                                    vstatus += "7";
                                else
                                    vstatus += "1";
                                break;
                            default: // Geschlecht unbekannt
                                vstatus += "?";
                                break;
                        }
                        vstatus += geburtsdatum.ToString().Substring(2, 2);
                        break;
                    case '2':
                        switch (geschlecht)
                        {
                            case "m":
                                vstatus += "3";
                                break;
                            case "w":
                                vstatus += "4";
                                break;
                            default:
                                vstatus += "?";
                                break;
                        }
                        vstatus += geburtsdatum.ToString().Substring(2, 2);
                        break;
                }
                karte.Fields["83"] = vstatus;
            }
            string rk = ReadXmlNode(root, @"Versicherter\Zusatzinfos\ZusatzinfosGKV\Rechtskreis");
            // By default field 90 is the Rechtskreis value. The GVD can replace it with the
            // special-group value or with a letter derived from the DMP mark.
            string wops = rk;
            if (karte.EGK_GVD != null && karte.EGK_GVD.Length > 0)
            {
                root = RemoveNamespace(XDocument.Load(karte.EGK_GVD)).Root;
                s = ReadXmlNode(root, "Besondere_Personengruppe");
                if (!string.IsNullOrEmpty(s))
                {
                    wops = s;
                }
                else
                {
                    s = ReadXmlNode(root, "DMP_Kennzeichnung");
                    if (string.IsNullOrEmpty(s)) s = "?";
                    // The DMP digit and the Rechtskreis together pick a letter: '1' with rk "1"
                    // gives "M", '1' with rk "9" gives "X". Any other combination keeps the
                    // Rechtskreis value.
                    switch (s[0])
                    {
                        case '1':
                            if (rk == "1") wops = "M";
                            else if (rk == "9") wops = "X";
                            break;
                        case '2':
                            if (rk == "1") wops = "A";
                            else if (rk == "9") wops = "C";
                            break;
                        case '3':
                            if (rk == "1") wops = "K";
                            else if (rk == "9") wops = "L";
                            break;
                        case '4':
                            if (rk == "1") wops = "E";
                            else if (rk == "9") wops = "N";
                            break;
                        case '5':
                            if (rk == "1") wops = "D";
                            else if (rk == "9") wops = "F";
                            break;
                        case '6':
                            if (rk == "1") wops = "S";
                            else if (rk == "9") wops = "P";
                            break;
                    }
                }
            }

            karte.Fields["90"] = wops;
        }

        /// <summary>
        /// Selects the application, trying a second identifier when the first fails, then reads the
        /// whole file and decodes it with ASN1Decoder. The decoded result replaces karte.Fields
        /// entirely. Mobile terminals return the file in one read; stationary ones read repeatedly,
        /// moving the offset forward by each response length.
        /// </summary>
        private void LiesKVK(ushort term, byte icc, VersichertenKarte karte, bool mobil)
        {
            // Anwendung auswählen
            uint result = SendCommand(term, icc, new byte[] { 0x00, 0xA4, 0x04, 0, 0x06, 0xD2, 0x76, 0, 0, 0x01, 0x01 }, out _);
            if (result != 0x9000)
            {
                // alternative Kennung versuchen
                result = SendCommand(term, icc, new byte[] { 0x00, 0xA4, 0x04, 0, 0x06, 0xD2, 0x80, 0, 0, 0x01, 0x01 }, out _);
                if (result != 0x9000) throw new CtApiException("Keine gültige Versichertenkarte!");
            }

            using (MemoryStream stream = new MemoryStream())
            {
                if (mobil)
                {
                    // ganze Datei auslesen (off = 0000)
                    result = SendCommand(term, icc, new byte[] { 0x00, 0xB0, 0x00, 0x00, 0x00 }, out uint len);
                    // 0x6282 is accepted as well, because the code treats it as reaching the end
                    // of the file.
                    if (result != 0x9000 && result != 0x6282) throw new CtApiException("Versichertendaten können nicht ausgelesen werden", result);
                    stream.Write(recvBuffer, 0, (int)len);
                }
                else
                {
                    int offset = 0;
                    do
                    {
                        // Each read asks from the current offset with no explicit length. It stops
                        // on 0x6282 after keeping that response's data, or when an empty response
                        // comes back; the other listed status words throw.
                        result = SendCommand(term, icc, new byte[] { 0x00, 0xB0, (byte)(offset >> 8), (byte)(offset & 0xff), 0x00 }, out uint len);
                        if (len > 0) stream.Write(recvBuffer, 0, (int)len);
                        if (result == 0x6282) break; // EOF
                        if (result == 0x6281) throw new Exception("Die Daten auf der Chipkarte sind fehlerhaft!");
                        if (result == 0x6986) throw new Exception("Operation nicht erlaubt");
                        if (result == 0x6900) throw new Exception("Operation nicht erlaubt, evtl. PIN Eingabe erforderlich?");
                        if (result != 0x9000) throw new Exception("Fehler beim Lesen der Chipkarte (" + result.ToString() + ")");

                        offset += (int)len;
                        if (len == 0) break; // wenn 0 byte übertragen werden, dann kann man sich den nächsten read-Vorgang auch sparen
                    }
                    while (true);
                }
                    
                karte.Fields = ASN1Decoder.Decode(stream);                
            }
        }
        #region Helper functions (driver, reader, port path)
        /// <summary>
        /// Stores the port as a DWORD under the driver ID, creating the key when needed.
        /// </summary>
        private void SavePortNumber(ushort port)
        {
            if (string.IsNullOrEmpty(PortCacheRegPath)) return;
            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(PortCacheRegPath))
            {
                if (key == null) return;
                key.SetValue(driver.DriverID, port, RegistryValueKind.DWord);
                key.Close();
            }
        }

        /// <summary>
        /// Returns 0, meaning "nothing cached", when the key or the value is missing. The result
        /// feeds the first detection attempt in KarteEinlesen.
        /// </summary>
        private ushort GetSavedPortNumber()
        {
            if (string.IsNullOrEmpty(PortCacheRegPath)) return 0;
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(PortCacheRegPath))
            {
                if (key == null) return 0;
                short s = Convert.ToInt16(key.GetValue(driver.DriverID, 0));
                key.Close();
                return (ushort)s;
            }
        }

        /// <summary>
        /// True only between a successful LoadDll and the next UnloadDll or Dispose.
        /// </summary>
        public bool IsDriverLoaded()
        {
            return hDLL != IntPtr.Zero;
        }

        /// <summary>
        /// Read by the polling loop in LiesKarte between attempts, so setting it ends the wait
        /// within about 250 ms.
        /// </summary>
        public bool AbortCurrentOperation { get; set; }

        /// <summary>
        /// Raised on the reading thread after the reset succeeds and before the wait for a card
        /// begins.
        /// </summary>
        public event EventHandler? InsertCard;
        protected void OnInsertCard()
        {
            InsertCard?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Raised on the reading thread after the card data has been read and before the terminal's
        /// closing command.
        /// </summary>
        public event EventHandler? RemoveCard;
        protected void OnRemoveCard()
        {
            RemoveCard?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Terminal and Icc are converted to ushort and byte in KarteEinlesen, so out-of-range
        /// values throw there. A Port of 0 selects auto-detection.
        /// </summary>
        public int Terminal { get; set; }
        public int Port { get; set; }
        public int Icc { get; set; }
        #endregion


        #region IDisposable Members

        /// <summary>
        /// Frees the driver DLL; the bound delegates must not be called afterwards.
        /// </summary>
        public void Dispose()
        {
            UnloadDll();
        }

        #endregion

        #region Drivers        
        /// <summary>
        /// Get the display name of the driver 
        /// used to display in dropdowns and messages
        /// </summary>
        /// <returns>The display name of the driver.</returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Gets the name of the driver.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get {
                // Falls back to an empty string when no driver is set.
                if (driver != null) return driver.DriverName;
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id
        {
            get
            {
                if (driver != null) return driver.DriverID;
                return string.Empty;
            }
        }

        /// <summary>
        /// When null or empty, logging is turned off entirely.
        /// </summary>
        public string? LogFile { get; set; }
        #endregion
    }
}
