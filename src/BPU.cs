/*
 * Wraps one shared serial port behind static members: InitSP builds it from MainWindow.SPN and
 * MainWindow.SPB, OpenSP and CloseSP toggle it, and byteBufSend or StrWrite transmit after setting
 * f_waitSt. Replies arrive through the port's DataReceived event, which runs off the UI thread.
 * The handler reads every waiting byte into InpBuf, BufByte, InpStr and InpStrHex, then clears
 * f_waitSt. The windows poll that flag to learn a reply has come, so it must be set before each
 * write. While f_rfidMode is set, replies go through RfidRecive, which filters bytes before
 * decoding them as text.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace ZenmeVex
{
    class Bpu
    {
        /// <summary>
        /// Replaced on every InitSP call, and every window reaches the port through this field, so
        /// InitSP must have run before any use.
        /// </summary>
        static public SerialPort Sp;
        /// <summary>
        /// Raw bytes of the latest reply as ints from ReadByte, reallocated for each reply with
        /// exactly one entry per byte read; callers index into it, so short replies limit which
        /// positions exist.
        /// </summary>
        static public int[] InpBuf;
        /// <summary>
        /// Two hex digits and a space per byte, with a newline before byte 16, 32 and so on; e.g. a
        /// 20-byte reply gives 16 bytes on one line and 4 on the next.
        /// </summary>
        static public string InpStrHex;
        static public string InpStr;
        /// <summary>
        /// Set on the UI thread before a send and cleared on the serial event thread once a reply
        /// is handled; WaitAnswer in the windows polls it.
        /// </summary>
        static public bool f_waitSt;
        /// <summary>
        /// Set after each normal reply; no shown code clears it.
        /// </summary>
        static public bool f_rec;
        static public byte[] BufByte;
        /// <summary>
        /// When true, Sp_DataReceived hands the whole reply to RfidRecive.
        /// </summary>
        static public bool f_rfidMode;

        /// <summary>
        /// Keeps the last open or close failure text so a window can show it after OpenSP returns
        /// false.
        /// </summary>
        static public string MessBpu = "";
        /// <summary>
        /// Milliseconds Sp_DataReceived sleeps before sampling BytesToRead, giving the rest of a
        /// reply time to reach the input buffer.
        /// </summary>
        static public int waitRx = 200;/*Максимально время ожидания приема полного буфера*/

        /// <summary>
        /// Each call creates a new port: 8 data bits, no parity, one stop bit, RTS/CTS handshake,
        /// name from SPN and baud from SPB parsed with Convert.ToInt32. Both must be set first, and
        /// the port is not opened here.
        /// </summary>
        static public void InitSP()
        {
            Sp = new SerialPort();
            Sp.BaudRate = Convert.ToInt32(MainWindow.SPB);
            Sp.DataBits = 8;
            Sp.Handshake = Handshake.RequestToSend;
            Sp.Parity = Parity.None;
            Sp.StopBits = StopBits.One;
            Sp.PortName = MainWindow.SPN;
            Sp.WriteTimeout = 500;
            Sp.ReadTimeout = 500;
            Sp.DataReceived += new SerialDataReceivedEventHandler(Sp_DataReceived);
            Sp.WriteBufferSize = 200000;   
        }

        /// <summary>
        /// Returns true and logs the port as opened even when it was already open; a failure stores
        /// the exception text in MessBpu, logs it and returns false.
        /// </summary>
        static public Boolean OpenSP()
        {
            if (!Sp.IsOpen)
            {
                try { Sp.Open(); }
                catch (Exception e)
                {
                    MessBpu = e.Message;
                    Log.DPC(MessBpu);
                    return false;
                }
            }
            Log.DPC("PORT " + MainWindow.SPN + " Opened");
            return true;
        }
        
        /// <summary>
        /// Mirrors OpenSP: a port that is already closed still counts as success.
        /// </summary>
        static public Boolean CloseSP()
        {
            
            if (Sp.IsOpen)
            {
                try { Sp.Close(); }
                catch (Exception e)
                {
                    MessBpu = e.Message;
                    Log.DPC(MessBpu);
                    return false;
                }
            }

            Log.DPC("PORT " + MainWindow.SPN + " Closed");
            return true;
        }

        /// <summary>
        /// Sets f_waitSt before the write so the reply handler can clear it afterwards. A write
        /// error is only logged, which leaves the flag set, so the caller's wait runs out.
        /// </summary>
        static public void byteBufSend(Byte[] BufToSend)
        {
            f_waitSt = true;
            int i;
            int nm = BufToSend.Length;
            String s = "SEND to BPU: ";
            for (i = 0; i < nm; i++) s = s + " 0x" + BufToSend[i].ToString("X2"); 

             Log.DPC(s);

             try
             {
                 Sp.Write(BufToSend, 0, nm);
             }
             catch (Exception e)
             {
                 Log.DPC(e.Message);
             }
        }

        static public void StrWrite(String str)
        {
            f_waitSt = true;
            Log.DPC("SEND to BPU: " + str);

            try { Sp.Write(str); }
            catch (Exception e) { Log.DPC(e.Message); }
           
        }

        static private void Sp_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            String HexStr = "";

            if (f_rfidMode)
            {
                RfidRecive();
                return;
            }

            if (!Sp.IsOpen) return;
            // Lets the rest of the reply arrive before the bytes are counted; the second IsOpen
            // check covers a port closed during the sleep.
            System.Threading.Thread.Sleep(waitRx);
            if (!Sp.IsOpen) return;

            // With zero bytes waiting, InpStr and InpStrHex become empty strings and f_waitSt is
            // still cleared.
            int nm = Sp.BytesToRead;

            InpBuf = new int[nm];
            BufByte = new byte[nm];
            for (int i = 0; i < nm; i++)
             {
                InpBuf[i] = Sp.ReadByte();
                BufByte[i] = (byte)InpBuf[i];
             }


            for (uint i = 0; i <= nm - 1; i++)
            {
                if ((i % 16 == 0) && (i != 0)) HexStr += "\n";
                HexStr += InpBuf[i].ToString("X2") + " ";
            }


            // The char buffer has nm slots. Multibyte UTF-8 sequences fill fewer of them and leave
            // '\0' in the rest, so char positions match byte positions only for single-byte text.
            char[] charArr = new char[nm];
            System.Text.Decoder utf8Decoder = System.Text.Encoding.UTF8.GetDecoder();
            utf8Decoder.GetChars(BufByte, 0, nm, charArr, 0);
            string str = new string(charArr);

            InpStr = str;
            InpStrHex = HexStr;

            Log.DPC("Receive From BPU: " + InpStr + "   " + InpStrHex);
            // Cleared after the reply fields are filled, since pollers read them as soon as the
            // flag drops.
            f_waitSt = false;
            f_rec = true;


        }

        /// <summary>
        /// Sleeps a fixed 500 ms, then reads every waiting byte. The hex dump covers all of them,
        /// but the text keeps only bytes above 0x1F plus 0x03; e.g. 02 41 42 03 yields 'A', 'B' and
        /// the 0x03 char. f_rec is not touched.
        /// </summary>
        static void RfidRecive()
        {
            String HexStr = "";
            System.Threading.Thread.Sleep(500);

            if (!Sp.IsOpen) return;
            int nm = Sp.BytesToRead;

            InpBuf = new int[nm];
            BufByte = new byte[nm];
            byte[] ResapBuf = new byte[nm];
            int k = 0;
            for (int i = 0; i < nm; i++)
            {
                InpBuf[i] = Sp.ReadByte();
                BufByte[i] = (byte)InpBuf[i];
                if ((InpBuf[i] > 0x1F) || (InpBuf[i] == 0x03))
                {
                    ResapBuf[k] = (byte)InpBuf[i];
                    k++;
                }
            }
            // Trims the filtered buffer to the k bytes kept, so the decoder sees no trailing
            // zeros.
            Array.Resize(ref ResapBuf, k);

            for (uint i = 0; i <= nm - 1; i++)
            {
                if ((i % 16 == 0) && (i != 0)) HexStr += "\n";
                HexStr += InpBuf[i].ToString("X2") + " ";
            }


            char[] charArr = new char[k];
            System.Text.Decoder utf8Decoder = System.Text.Encoding.UTF8.GetDecoder();
            utf8Decoder.GetChars(ResapBuf, 0, k, charArr, 0);
            string str = new string(charArr);

            InpStr = str;
            InpStrHex = HexStr;

            Log.DPC("Receive From BPU: " + InpStrHex);
            // A reply of two bytes or fewer leaves f_waitSt set, so the waiting caller keeps
            // polling.
            if (InpBuf.Length>2)
                f_waitSt = false;

        }


    }
}
