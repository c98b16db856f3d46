/*
 * Backs a settings window for a serial-connected printer unit reached through the shared Bpu
 * object. It reads the device parameters into text boxes, lets the user step them within fixed
 * ranges, and writes them back one at a time on a BackgroundWorker. Other buttons send short
 * command byte sequences for position, calibration, scanning, status, clock and LED control. Every
 * exchange sets Bpu.f_waitSt, writes to Bpu.Sp, and polls with WaitAnswer until the flag clears.
 * The reply is then read from Bpu.InpStr or Bpu.InpBuf. A one-second DispatcherTimer colours a
 * readiness indicator from the port state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;
using System.Media;

namespace ZenmeVex
{
    /// <summary>
    /// Логика взаимодействия для WinSetup.xaml
    /// </summary>
    public partial class WinSetup
    {
        SoundPlayer sp = new SoundPlayer();

        /// <summary>
        /// Text forms of the six device parameters, in the order and format exchanged with the
        /// device; outPar sends these strings.
        /// </summary>
        string S_L, S_W, S_BCP, S_LB, S_UB, S_CL;
        /// <summary>
        /// Integer forms of the same parameters, parsed from the device reply or from the text
        /// boxes before being formatted back into S_*.
        /// </summary>
        int iS_L, iS_W, iS_BCP, iS_LB, iS_UB, iS_CL;

        /// <summary>
        /// Replaced in Window_Loaded by the BackgroundWorker from the window resources, so the
        /// instance created here is only used until the window has loaded.
        /// </summary>
        System.ComponentModel.BackgroundWorker bgw = new System.ComponentModel.BackgroundWorker();
        System.Windows.Media.Animation.DoubleAnimation pBarAnim = new System.Windows.Media.Animation.DoubleAnimation();
        DispatcherTimer timer3 = new DispatcherTimer();

        /// <summary>
        /// errStr receives a parameter name from outPar when a written value is not echoed back;
        /// logStr is the line sendCom logs, so callers set it before calling.
        /// </summary>
        string errStr, logStr;
        /// <summary>
        /// Snapshot of Bpu.InpBuf, copied by sendCom after each confirmed reply; callers read the
        /// status from index 2 and any data from index 3.
        /// </summary>
        int[] InpBuf;
        string InpStr;

        public WinSetup()
        {
            InitializeComponent();
        }

        private void butLU_Click(object sender, RoutedEventArgs e)
        {
            // The range check applies to the stepped value, so the text keeps its old value on
            // rejection. For example, 204 steps to 205, which is refused, and the box keeps 204.
            if (!getNum(textBoxL, out int b)) return;
            b++;
            if (b > 204 || b < 100)
            {
                MessageBox.Show("Некорректная длина");
                return;
            }

            textBoxL.Text = b.ToString();
        }

        private void butLD_Click(object sender, RoutedEventArgs e)
        {
            // A value already outside 100..204 cannot be stepped back in, because every step is
            // checked. For example, 300 steps to 299, which is still refused.
            if (!getNum(textBoxL, out int b)) return;
            b--;
            if (b > 204 || b < 100)
            {
                MessageBox.Show("Некорректная длина");
                return;
            }

            textBoxL.Text = b.ToString();
        }

        private void butWU_Click(object sender, RoutedEventArgs e)
        {
            if (!getNum(textBoxW, out int b)) return;
            b++;
            // Height is kept within 44..82 by the same step-then-check pattern as length.
            if (b > 82 || b < 44)
            {
                MessageBox.Show("Некорректная высота");
                return;
            }

            textBoxW.Text = b.ToString();
        }

        private void butWD_Click(object sender, RoutedEventArgs e)
        {
            if (!getNum(textBoxW, out int b)) return;
            b--;
            if (b > 82 || b < 44)
            {
                MessageBox.Show("Некорректная высота");
                return;
            }

            textBoxW.Text = b.ToString();
        }

        private void butBCPU_Click(object sender, RoutedEventArgs e)
        {
            // Stepped values are kept within 30..200, the same range the position buttons use.
            if (!getNum(textBoxBCP, out int b)) return;
            b++;
            if (b > 200 || b < 30)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxBCP.Text = b.ToString();
        }

        private void butBCPD_Click(object sender, RoutedEventArgs e)
        {
            if (!getNum(textBoxBCP, out int b)) return;
            b--;
            if (b > 200 || b < 30)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxBCP.Text = b.ToString();
        }

        private void butLBU_Click(object sender, RoutedEventArgs e)
        {
            // Kept within 0..200. A zero value can still be decremented to -1, which is then
            // refused.
            if (!getNum(textBoxLB, out int b)) return;
            b++;
            if (b > 200 || b < 0)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxLB.Text = b.ToString();
        }

        private void butLBD_Click(object sender, RoutedEventArgs e)
        {
            if (!getNum(textBoxLB, out int b)) return;
            b--;
            if (b > 200 || b < 0)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxLB.Text = b.ToString();
        }

        private void butUBU_Click(object sender, RoutedEventArgs e)
        {
            // Kept within 0..80.
            if (!getNum(textBoxUB, out int b)) return;
            b++;
            if (b > 80 || b < 0)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxUB.Text = b.ToString();
        }

        private void butUBD_Click(object sender, RoutedEventArgs e)
        {
            if (!getNum(textBoxUB, out int b)) return;
            b--;
            if (b > 80 || b < 0)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxUB.Text = b.ToString();
        }

        private void butLCLU_Click(object sender, RoutedEventArgs e)
        {
            // The only parameter allowed to go negative, within -40..40. D3 formatting later turns
            // -5 into "-005".
            if (!getNum(textBoxCL, out int b)) return;
            b++;
            if (b > 40 || b < -40)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxCL.Text = b.ToString();
        }

        private void butLCLD_Click(object sender, RoutedEventArgs e)
        {
            if (!getNum(textBoxCL, out int b)) return;
            b--;
            if (b > 40 || b < -40)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            textBoxCL.Text = b.ToString();
        }

        /// <summary>
        /// Parses the box text as an int and shows a format error when that fails, so callers can
        /// simply return on false. The out value is 0 on failure.
        /// </summary>
        bool getNum(TextBox tb, out int b)
        {
            if (int.TryParse(tb.Text, out b)) return true;
            MessageBox.Show("Имеется значение неверного формата");
            return false;
        }

        /// <summary>
        /// Blocks the calling thread while polling Bpu.f_waitSt once a second, and returns true
        /// once the flag is false. For secunds = 5 and a flag that never clears, it sleeps 5 times
        /// and then returns false. A flag that is already false returns true at once, and 0 seconds
        /// returns false without checking.
        /// </summary>
        bool WaitAnswer(int secunds)
        {
            if (secunds == 0) return false;

            while (Bpu.f_waitSt)
            {
                Thread.Sleep(1000);
                secunds--;
                if (secunds == 0) return !Bpu.f_waitSt;
            }

            return true;
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            getSetup();
        }

        private void getSetup()
        {

            // Requires an open port with CTS asserted, the same condition timer3_Tick shows in
            // green.
            if (!Bpu.Sp.IsOpen || !(Bpu.Sp.CtsHolding))
            {
                MessageBox.Show("Нет готовности БПУ");
                return;
            }

            Byte[] txBuf = new Byte[2] { 0x1D, 0x52 };

            // The flag is raised before the write, so WaitAnswer will not see a stale cleared
            // state from an earlier exchange.
            Bpu.f_waitSt = true;
            Bpu.Sp.Write(txBuf, 0, 2);
            logStr = "Send To BPU: 1D52";
            Log.DPC(logStr);

            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }
            string o1 = Bpu.InpStr;


            textBox1.Text = o1;

            char[] charSeparators = new char[] { ';' };
            // The reply is a ';'-separated list. Fields 0–4 and 8 are used, and field 0 has two
            // leading characters stripped. For a reply starting with two characters and then
            // "150", S_L becomes "150". These indices match the NumPar values outPar sends.
            string[] arr = o1.Split(charSeparators);

            S_L = arr[0].Remove(0, 2);
            S_W = arr[1];
            S_BCP = arr[2];
            S_LB = arr[3];
            S_UB = arr[4];
            S_CL = arr[8];

            // Convert.ToInt32 throws on non-numeric fields. A reply with fewer than nine fields
            // fails earlier, at arr[8].
            iS_BCP = Convert.ToInt32(S_BCP);
            iS_CL = Convert.ToInt32(S_CL);
            iS_L = Convert.ToInt32(S_L);
            iS_LB = Convert.ToInt32(S_LB);
            iS_UB = Convert.ToInt32(S_UB);
            iS_W = Convert.ToInt32(S_W);

            textBoxBCP.Text = iS_BCP.ToString();
            // The position box is cleared because the position is not part of this reply. The
            // position buttons return early while it is empty.
            textBoxPosBC.Text = "";
            textBoxCL.Text = iS_CL.ToString();
            textBoxW.Text = iS_W.ToString();
            textBoxL.Text = iS_L.ToString();
            textBoxLB.Text = iS_LB.ToString();
            textBoxUB.Text = iS_UB.ToString();

            // Editing and writing are enabled only after a successful read, so a write always
            // starts from values the device reported.
            groupBoxSetup.IsEnabled = true;
            butWdSetup.IsEnabled = true;
        }


        private void butWdSetup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All six boxes are parsed before anything is sent, so one bad value aborts the
                // whole write.
                iS_BCP = Convert.ToInt32(textBoxBCP.Text);
                iS_CL = Convert.ToInt32(textBoxCL.Text);
                iS_L = Convert.ToInt32(textBoxL.Text);
                iS_LB = Convert.ToInt32(textBoxLB.Text);
                iS_UB = Convert.ToInt32(textBoxUB.Text);
                iS_W = Convert.ToInt32(textBoxW.Text);
            }
            catch
            {
                MessageBox.Show("Имеется значение неверного формата");
                return;
            }

            // D3 pads to three digits: 60 becomes "060" and 150 stays "150". The device echo is
            // compared against these exact strings in outPar.
            S_L = iS_L.ToString("D3");
            S_CL = iS_CL.ToString("D3");
            S_W = iS_W.ToString("D3");
            S_UB = iS_UB.ToString("D3");
            S_LB = iS_LB.ToString("D3");
            S_BCP = iS_BCP.ToString("D3");

            // A write already in progress is not restarted, and the progress bar is left as it is.
            if (bgw.IsBusy) return;
            progressBar1.Visibility = Visibility.Visible;
            bgw.RunWorkerAsync();
            pbShow();
        }


        /// <summary>
        /// Writes one parameter as the command bytes followed by the index digit and the value
        /// text. For example, outPar(0, "060") sends "0060" after the two bytes. The reply, minus
        /// its first three characters, must equal Parstr exactly. On a mismatch, errStr names the
        /// parameter and the method returns false.
        /// </summary>
        bool outPar(int NumPar, string Parstr)
        {
            Byte[] txBuf = new Byte[2] { 0x1D, 0x53 };

            Bpu.f_waitSt = true;
            Bpu.Sp.Write(txBuf, 0, 2);
            Bpu.Sp.Write(NumPar.ToString() + Parstr);
            logStr = "Send To BPU: 1D53" + NumPar.ToString() + Parstr;
            Log.DPC(logStr);

            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return false;
            }
            string o1 = Bpu.InpStr;
            // Remove throws if the reply is shorter than three characters.
            o1 = o1.Remove(0, 3);

            if (o1 != Parstr)
            {
                // The indices match the field positions getSetup reads (0–4 and 8). Any other
                // index is reported by its number.
                switch (NumPar)
                {
                    case 0:
                        errStr = "Длина";
                        break;
                    case 1:
                        errStr = "Высота";
                        break;
                    case 2:
                        errStr = "Позиция BAR-кода";
                        break;
                    case 3:
                        errStr = "Левая граница";
                        break;
                    case 4:
                        errStr = "Верхняя граница";
                        break;
                    case 8:
                        errStr = "Коррекция линии отрыва";
                        break;
                    default:
                        errStr = NumPar.ToString();
                        break;
                }
                return false;
            }

            return true;
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            // The initial read runs before the worker is taken from the resources and before the
            // progress bar is hidden.
            getSetup();

            timer3.Interval = new TimeSpan(0, 0, 1);
            timer3.Tick += new EventHandler(timer3_Tick);
            timer3.Start();

            progressBar1.Visibility = Visibility.Hidden;

            // The worker comes from the XAML resource "backgroundWoker", whose event handlers are
            // the BackgroundWorker_* methods below.
            bgw = (System.ComponentModel.BackgroundWorker)this.FindResource("backgroundWoker");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            timer3.Stop();
        }

        private void timer3_Tick(object sender, EventArgs e)
        {
            if (Bpu.Sp.IsOpen)
            {
                // Green means the port is open and CTS is held, red means the port is open without
                // CTS, and gray means the port is closed.
                if (Bpu.Sp.CtsHolding) Prn_rdy.Fill = System.Windows.Media.Brushes.Green;
                else Prn_rdy.Fill = System.Windows.Media.Brushes.Red;
            }
            else Prn_rdy.Fill = System.Windows.Media.Brushes.Gray;

        }

        /// <summary>
        /// Runs off the UI thread and writes the six parameters in order from the S_* strings
        /// prepared by butWdSetup_Click.
        /// </summary>
        private void BackgroundWorker_DoWork_1(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bool ret = true;

            // The non-short-circuit &= still attempts every write after a failure. errStr
            // therefore ends up naming the last parameter that failed, not the first.
            ret &= outPar(0, S_L);
            ret &= outPar(1, S_W);
            ret &= outPar(2, S_BCP);
            ret &= outPar(3, S_LB);
            ret &= outPar(4, S_UB);
            ret &= outPar(8, S_CL);

            if (!ret)
            {
                MessageBox.Show("Имеется неверно записанный параметр\n\n" + errStr);
                return;
            }
            else MessageBox.Show("Параметры успешно записаны");

        }

        private void BackgroundWorker_ProgressChanged_1(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Only hides the bar. The repeating animation started by pbShow keeps its clock running.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted_1(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            progressBar1.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Sweeps the bar value from 0 to 100 every 4 seconds, repeating without end, as a busy
        /// indicator rather than a measure of progress.
        /// </summary>
        private void pbShow()
        {
            pBarAnim.From = 0;
            pBarAnim.To = 100;
            pBarAnim.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            pBarAnim.Duration = TimeSpan.FromMilliseconds(4000);

            progressBar1.BeginAnimation(ProgressBar.ValueProperty, pBarAnim);

        }

        private void butTimeSet_Click(object sender, RoutedEventArgs e)
        {
            DateTime time = DateTime.Now;
            // Twelve digits, two each for day, month, year, hour, minute and second. dts is only
            // the readable form shown to the user.
            string dt = time.ToString("ddMMyyHHmmss");
            string dts = time.ToString("dd/MM/yyyy HH:mm:ss");

            dt = "SA" + dt;

            Byte[] txBuf = new Byte[1] { 0x1D };

            Bpu.f_waitSt = true;
            Bpu.Sp.Write(txBuf, 0, 1);
            Bpu.Sp.Write(dt);

            logStr = "Send To BPU: 1D" + dt;
            Log.DPC(logStr);

            // Success means only that a reply arrived; the reply content is not checked.
            if (!WaitAnswer(5)) 
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            MessageBox.Show("Дата/время установлены в значение = " + dts);

        }

        private void butDownPos_Click(object sender, RoutedEventArgs e)
        {
            // An empty box means no position has been read yet (getSetup and butLoad clear it), so
            // the button does nothing.
            if (textBoxPosBC.Text == "")
            {
                return;
            }

            if (!getNum(textBoxPosBC, out int b)) return;
            b--;
            if (b > 200 || b < 30)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            // The command bytes carry no value. The device moves on its own, and the box is
            // updated only after it confirms.
            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x07 };

            logStr = "Send To BPU: 1B 05 07";
            if (!sendCom(txBuf, 30)) 
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            textBoxPosBC.Text = b.ToString();
        }

        private void butUpPos_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxPosBC.Text == "")
            {
                return;
            }

            if (!getNum(textBoxPosBC, out int b)) return;
            b++;
            if (b > 200 || b < 30)
            {
                MessageBox.Show("Некорректное значение");
                return;
            }

            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x06 };

            logStr = "Send To BPU: 1B 05 06";
            if (!sendCom(txBuf, 30)) 
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            textBoxPosBC.Text = b.ToString();
            // Besides the box, this also updates the cached iS_BCP.
            iS_BCP = b;
        }


        /// <summary>
        /// Logs logStr, so the caller must set it first. It then sends the buffer and waits up to
        /// wTime seconds. On a reply it copies Bpu.InpBuf and Bpu.InpStr into this window's InpBuf
        /// and InpStr, so later reads use this reply even if Bpu's buffers change.
        /// </summary>
        private bool sendCom(Byte[] BufCom, int wTime)
        {
            Log.DPC(logStr);

            Bpu.f_waitSt = true;
            Bpu.Sp.Write(BufCom, 0, BufCom.Length);

            if (!WaitAnswer(wTime)) 
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return false;
            }

            InpBuf = new int[Bpu.InpBuf.Length];
            Array.Copy(Bpu.InpBuf, InpBuf, InpBuf.Length);
            InpStr = Bpu.InpStr;

            return true;
        }

        private void butPosSave_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxPosBC.Text == "")
            {
                return;
            }

            if (!getNum(textBoxPosBC, out int b)) return;
            // The position is written to the device as parameter 2, the same slot textBoxBCP
            // edits. The box is updated only when the echo matches.
            S_BCP = b.ToString("D3");
            if (!outPar(2, S_BCP))
            {
                MessageBox.Show("Имеется неверно записанный параметр\n\n" + errStr);
                return;
            }

            textBoxBCP.Text = b.ToString();
        }

        private void butRDSetup_Copy_Click(object sender, RoutedEventArgs e)
        {
            rdstprn();
        }

        /// <summary>
        /// Returns true only when the status byte InpBuf[2] is 0. In that case the text gets one of
        /// two suffixes, depending on whether Bpu.InpBuf[3] equals 0x30.
        /// </summary>
        bool rdstprn()
        {
            Byte[] txBuf = new Byte[2] { 0x1B, 0x04 };

            logStr = "Send To BPU: 1B 04 ";
            if (!sendCom(txBuf, 5)) 
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return false;
            }

            int statbpu = InpBuf[2];
            string o1 = GetStatStr(statbpu);

            if (statbpu == 0)
            {
                String tmp = "\nБилет";
                if (Bpu.InpBuf[3] != 0x30) tmp = " Kонтр. Лента";
                o1 = o1 + tmp;
                textBoxStat.Text = o1;
                return true;
            }
            else
            {
                textBoxStat.Text = o1;
                return false;
            }
        }

        /// <summary>
        /// Maps a status byte to a message. Codes with no case, including 0 and 0x48–0x4E, return
        /// "OK". rdstprn still returns false for any nonzero code, even when the text reads "OK".
        /// </summary>
        string GetStatStr(int statbpu)
        {
            string ret = "OK";

            switch (statbpu)
            {
                case 0x41:
                    ret = "Нет бумаги";
                    break;

                case 0x4F:
                    ret = "Аппаратная ошибка";
                    break;

                case 0x42:
                    ret = "Открыта крышка";
                    break;

                case 0x43:
                    ret = "Застряла на выходе";
                    break;

                case 0x44:
                    ret = "Замятие бумаги";
                    break;

                case 0x45:
                    ret = "Нет реп. метки";
                    break;

                case 0x46:
                    ret = "Ошибка сканера";
                    break;

                case 0x47:
                    ret = "Ошибка носителя";
                    break;

                case 0x30:
                    ret = "Штрих-код не найден";
                    break;

                case 0x48:
                    break;

                case 0x49:
                    break;

                case 0x4A:
                    break;

                case 0x4B:
                    break;

                case 0x4C:
                    break;

                case 0x4D:
                    break;

                case 0x4E:
                    break;
            }
            return ret;
        }

        private void butLoad_Click(object sender, RoutedEventArgs e)
        {
            // The status must be 0 before the command is sent.
            if (!rdstprn()) return;

            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x05 };

            logStr = "Send To BPU: 1B 05 05";
            if (!sendCom(txBuf, 30))
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            // Clearing the box disables the position buttons until the position is read again.
            textBoxPosBC.Text = "";
        }

        private void butPosRD_Click(object sender, RoutedEventArgs e)
        {
            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x01 };

            logStr = "Send To BPU: 1B 05 01";
            if (!sendCom(txBuf, 30)) 
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            // The position is taken from the single reply byte at index 2, so only values up to
            // 255 can arrive this way.
            iS_BCP = InpBuf[2];
            textBoxPosBC.Text = iS_BCP.ToString();

        }

        private void butCalibr_Click(object sender, RoutedEventArgs e)
        {

            Byte[] txBuf = new Byte[2] { 0x1B, 0x03 };

            logStr = "Send To BPU: 1B 03";
            // sendCom blocks the UI thread for up to 30 seconds, so the wait cursor is set before
            // the call and restored on both paths.
            this.Cursor = System.Windows.Input.Cursors.Wait;
            if (!sendCom(txBuf, 30))
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;

            if (InpBuf[2] != 0)
            {
                string st = GetStatStr(InpBuf[2]);
                MessageBox.Show(st);
                return;
            }

            // On status 0, index 3 holds the position. It is shown and copied into both the
            // parameter box and the position box.
            int lbWid = InpBuf[3];

            MessageBox.Show("Позиция считывания = " + lbWid.ToString() + " mm");

            textBoxBCP.Text = lbWid.ToString();
            textBoxPosBC.Text = lbWid.ToString();

        }

        private void butOneScan_Click(object sender, RoutedEventArgs e)
        {
            textBoxNumDoc.Text = "";
            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x04 };

            logStr = "Send To BPU: 1B 05 04";
            if (!sendCom(txBuf, 30)) 
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            // A nonzero status means no code was read. Otherwise the text after the first three
            // reply characters is shown.
            if (InpBuf[2] != 0)
            {
                textBoxNumDoc.Text = "BAR код не считан";
                return;
            }

            textBoxNumDoc.Text = InpStr.Remove(0, 3);

        }

        private void butRDNum_Click(object sender, RoutedEventArgs e)
        {
            textBoxNumDoc.Text = "";
            Byte[] txBuf = new Byte[2] { 0x1B, 0x02 };

            logStr = "Send To BPU: 1B 02";
            if (!sendCom(txBuf, 30)) 
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            if (InpBuf[2] != 0)
            {
                textBoxNumDoc.Text = "BAR код не считан";
                return;
            }

            textBoxNumDoc.Text = InpStr.Remove(0, 3);

        }

        /// <summary>
        /// Runs each time the radio button becomes checked, sending the command immediately.
        /// </summary>
        private void rbLedOn_Checked(object sender, RoutedEventArgs e)
        {
            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x02 };

            logStr = "Send To BPU: 1B 05 02";
            if (!sendCom(txBuf, 30))
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
            }
        }

        private void rbLedOff_Checked(object sender, RoutedEventArgs e)
        {
            Byte[] txBuf = new Byte[3] { 0x1B, 0x05, 0x03 };

            logStr = "Send To BPU: 1B 05 03";
            if (!sendCom(txBuf, 30))
            {
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
            }
        }
    }
}
