/*
 * Main window for the serial device held in Bpu. On load it creates the working folder, reads the
 * port name from PortNum.txt, opens the port and starts a one-second timer. The timer colours
 * Prn_rdy and enables the device buttons according to port and CTS state. The serial-number and
 * version queries write bytes straight to Bpu.Sp, set Bpu.f_waitSt, block in WaitAnswer until the
 * receive handler clears it, and then parse Bpu.InpBuf and Bpu.InpStr. The other buttons hide this
 * window while a child window runs modally.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;


namespace ZenmeVex
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Paths are built by plain concatenation, so the trailing backslash is required.
        /// </summary>
        static public  string  workParth = "C:\\IXVEMEX_SM\\";
        private DispatcherTimer timer3 = new DispatcherTimer();
        /// <summary>
        /// Read by Bpu.InitSP; SPN can come from PortNum.txt, while SPB is only assigned in
        /// Window_Loaded.
        /// </summary>
        static public String SPN;
        static public String SPB;

        string InpStr;
        int[] InpBuf;
        string InpStrHex;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            
        }

 

        private void ComboBox_DropDownOpened_1(object sender, EventArgs e)
        {
            comboBoxPortName.Items.Clear();
            string[] namePort = SerialPort.GetPortNames();
            foreach (string s in namePort)
            {
                comboBoxPortName.Items.Add(s);
            }
        }

        private void comboBoxBaud_DropDownOpened(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs every second on the UI thread. A closed port shows gray, an open port without CTS
        /// shows red, and an open port with CTS shows green. gridButtons is enabled only in the
        /// green case and is not disabled in the others; butTerm stays enabled in every state.
        /// </summary>
        private void timer3_Tick(object sender, EventArgs e)
        {
            
            butTerm.IsEnabled = true;

            if (Bpu.Sp.IsOpen)
            {

                if (Bpu.Sp.CtsHolding)
                {

                     gridButtons.IsEnabled = true;
                     butImage.IsEnabled = true;
                     butMainWin.IsEnabled = true;
                    butRFID.IsEnabled = true;
                    butTerm.IsEnabled = true;
                    butWdSN.IsEnabled = true;
                    Prn_rdy.Fill = Brushes.Green;
                   }
                else 
                {
                    Prn_rdy.Fill = Brushes.Red;
                    butImage.IsEnabled = false;
                    butMainWin.IsEnabled = false;
                    butRFID.IsEnabled = false;
                    butWdSN.IsEnabled = false;
                
                }
            }
            else 
            {
                Prn_rdy.Fill = Brushes.Gray;
                butImage.IsEnabled = false;
                butMainWin.IsEnabled = false;
                butRFID.IsEnabled = false;
                butWdSN.IsEnabled = false;
            }
        }

        /// <summary>
        /// Writes the query directly rather than through Bpu.byteBufSend, so it sets f_waitSt
        /// itself before the write. Byte 2 of the reply is a status: on 0 the box shows InpStr
        /// minus its first three chars, and any other value shows dashes.
        /// </summary>
        private void GetSN()
        {
            byte[] buf = new byte[] { 0x1B, 0x06 };
            Bpu.f_waitSt = true;
            Bpu.Sp.Write(buf, 0, 2);
            String s = "Send To BPU: 1b 06";
            Log.DPC(s);
            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }
            InpStr = Bpu.InpStr; 
            int status = Bpu.InpBuf[2];
            if (status == 0)
            {
                textBoxSNum.Text = InpStr.Remove(0, 3); 
            }
            else textBoxSNum.Text = "--";

        }

        /// <summary>
        /// Reply as read here: byte 0 is compared with 0x10, byte 3 is a status, and the first 0x03
        /// byte ends the first section.
        /// </summary>
        private void GetVersion()
        {
            byte[] buf = new byte[] { 0x1B, 0x16, 0x7D, 0x30 };
            Bpu.f_waitSt = true;
            Log.DPC("SEND TO BPU: 1B 16 7D "); 
            try
            {
                Bpu.Sp.Write(buf, 0, 4);
            }
            catch (Exception e)
            {
                Log.DPC("\n" + e.Message);
                MessageBox.Show("\n" + e.Message);
                return;
            }
            if (!WaitAnswer(5)) return;

            InpStr = Bpu.InpStr;
            InpBuf = Bpu.InpBuf;

            InpStrHex = Bpu.InpStrHex;
            

            int status = InpBuf[3];

            if (InpBuf[0] == 0x10) /*ACK* удачно*/
            {

                // n is a byte index reused as a char index into InpStr, which holds while each
                // byte decodes to one char; n stays 0 if no 0x03 byte appears.
                int n=0;
                for (int i = 0; i < InpBuf.Length; i++)
                {
                    if (InpBuf[i] == 0x03) 
                    {
                        n = i;
                        break;
                    }

                }

                // E.g. with 'xxxxA;BPU=1.2' before the 0x03: dropping four chars leaves
                // 'A;BPU=1.2', cutting through ';' leaves 'BPU=1.2', and cutting through '='
                // leaves '1.2'. A missing ';' or '=' gives IndexOf -1, which removes nothing.
                String s = InpStr;
                s = s.Remove(n); /*удаляем  03 */
                s = s.Remove(0, 4);/*удаляем  лишнее */
                int z = s.IndexOf(";");
                s = s.Remove(0, z + 1); /*Удаляем до слова BPU*/
                z = s.IndexOf("=");
                s = s.Remove(0, z + 1); /*Удаляем до версии */

                textBoxVerBPU.Text = s;


                // A second section after the 0x03 byte is parsed only when the status is 0x02.
                if (status != 0x02)
                {
                    textBoxVerRfid.Text = "-----";
                    return;
                }

                // Starts at the 0x03 byte itself, so the first ';' and '=' searched belong to the
                // second section.
                String ss = InpStr.Remove(0, n);
                z = ss.IndexOf(";"); ss = ss.Remove(0, z + 1); /*Удаляем до слова BPU*/
                z = ss.IndexOf("="); ss = ss.Remove(0, z + 1); /*Удаляем до версии */
                ss = ss.Remove(ss.Length-1);  /*Удаляем v */
                textBoxVerRfid.Text = ss;

               
            }
            

        }

        /// <summary>
        /// Blocks the UI thread in one-second sleeps while Bpu.f_waitSt stays set, and returns true
        /// at once if it is already clear. With secunds 5 it sleeps at most five times, then
        /// reports whether the flag dropped during the last sleep. A value of 0 returns false
        /// without checking.
        /// </summary>
        private bool WaitAnswer(int secunds)
        {
            if (secunds == 0) return false;
            while (Bpu.f_waitSt)
            {
                System.Threading.Thread.Sleep(1000);
                secunds--;
                if (secunds == 0)
                {
                    return !Bpu.f_waitSt;
                }
            }
            return true;
        }


        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            // The folder must exist before Log or PortNum.txt write into it.
            if (!System.IO.Directory.Exists(workParth)) System.IO.Directory.CreateDirectory(workParth);

            timer3.Interval = new TimeSpan(0, 0, 1);
            timer3.Tick += new EventHandler(timer3_Tick);
            timer3.Start();
            // These defaults are written as two lines when PortNum.txt is missing; when the file
            // exists, only its first line is used, as SPN.
            SPB = "115200"; SPN = "COM3";
            String[] buf = { SPN, SPB };
            if (File.Exists(workParth + "PortNum.txt")) { buf = File.ReadAllLines(workParth + "PortNum.txt"); SPN = buf[0]; }
            else
            {
                File.WriteAllLines(workParth + "PortNum.txt", buf);
            }

            // Runs after SPN and SPB are set, as InitSP needs them. An open failure is only
            // logged, and the timer then shows gray.
            Bpu.InitSP();
            Bpu.OpenSP();
            comboBoxPortName.Items.Clear();
            comboBoxPortName.Items.Add(SPN); comboBoxPortName.SelectedIndex = 0;
        }

        /// <summary>
        /// Toggles the port. When it is closed, a new port is built from the combo box text and
        /// opened, with Bpu.MessBpu shown on failure; when it is open, it is closed.
        /// </summary>
        private void Ellipse_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            SPN = comboBoxPortName.Text; 

            if (SPN == "")
            {
                MessageBox.Show("Не выбраны номер или скорость порта");
                return;
            }

            if (!Bpu.Sp.IsOpen)
            {

                Bpu.InitSP();

                if (!Bpu.OpenSP())
                {
                    MessageBox.Show(Bpu.MessBpu);
                    return;
                }
            }
            else 
            { 
                Bpu.CloseSP();
            }

        }

        /// <summary>
        /// Replaces only the first line of PortNum.txt and keeps any later lines. It then rebuilds
        /// Bpu.Sp under the new name without opening it, so the indicator turns gray until the port
        /// is opened.
        /// </summary>
        private void refreshPortPar()
        {
           
            if (SPN == "") { Bpu.Sp.Close();  }

            String[] buf = File.ReadAllLines(workParth + "PortNum.txt");
            buf[0] = SPN; 

            File.WriteAllLines(workParth + "PortNum.txt", buf);

            Bpu.InitSP();

        }
        private void comboBoxPortName_DropDownClosed(object sender, EventArgs e)
        {
            // With nothing selected, the previous port name is put back and nothing is saved.
            if (comboBoxPortName.SelectedItem == null)
            {
                comboBoxPortName.SelectedItem = SPN;
                return;
            }
            SPN = comboBoxPortName.Text;
            if (SPN == "") return;
            refreshPortPar();
        }
        private void comboBoxBaud_DropDownClosed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Each child window runs modally while this one is hidden, and the main window reappears
        /// when it returns.
        /// </summary>
        private void butTerm_Click(object sender, RoutedEventArgs e)
        {
            WinTerminal ft = new WinTerminal();
            this.Hide();
            ft.ShowDialog();
            ft.Close();
            this.Show();
        }

        private void butImage_Click(object sender, RoutedEventArgs e)
        {
            WinImg_new wz = new WinImg_new();
            this.Hide();
            wz.ShowDialog();
            this.Show();
        }

        private void butRFID_Click(object sender, RoutedEventArgs e)
        {
            Window1 wr = new Window1();
            this.Hide();
            wr.ShowDialog();
            this.Show();
        }

        private void butMainWin_Click(object sender, RoutedEventArgs e)
        {
            WinSetup wc = new WinSetup();
            this.Hide();
            wc.ShowDialog();
            this.Show();
        }

        /// <summary>
        /// Clearing first means a query with no answer leaves the box empty rather than stale; the
        /// version query runs even when the serial query gets no reply.
        /// </summary>
        private void butWdSN_Click(object sender, RoutedEventArgs e)
        {
            textBoxSNum.Text = "";
            GetSN();
            GetVersion(); 
        }

        private void butWdSN_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        /// <summary>
        /// Needs at least 14 chars in the box. It sends the byte 0x1D and then 'SB' plus the number
        /// as two writes under one f_waitSt, and after the reply GetSN reloads the box.
        /// </summary>
        private void butWdSN_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((textBoxSNum.Text.Length == 0) || (textBoxSNum.Text.Length < 14)) return;
            String s = textBoxSNum.Text;
            s = "SB" + s;
            
            byte[] buf = new byte[] { 0x1D};
            Bpu.f_waitSt = true;
            Bpu.Sp.Write(buf, 0, 1);
            Bpu.Sp.Write(s);
            String str = "Send To BPU: 1D" + s;
            Log.DPC(str);
            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }
            textBoxSNum.Text = "";
            GetSN(); 
        }

     }
}
