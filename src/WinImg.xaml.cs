/*
 * Manages bitmap images stored on a printer that is reached over a serial port through the shared
 * Bpu object. On load it opens the port and starts a one-second timer, which colours a status
 * indicator and shows or hides the controls based on the CTS line and the f_prnRdy flag. It also
 * runs the connect handshake on a background worker. An upload goes from a button through a number
 * check with the printer, a file choice, the Form1 dialog and MakePict, which builds a '<PC'
 * packet in FullImage; the worker then writes the packet and waits, and the completion handler
 * reads the reply. Listing, deleting and printing send short text commands, and the first two wait
 * through WaitAnswer, which polls Bpu.f_waitSt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ZenmeVex
{
    /// <summary>
    /// Логика взаимодействия для WinImg.xaml
    /// </summary>
    public partial class WinImg : Window
    {
        public static string appPartFile = Assembly.GetExecutingAssembly().Location;
        public static string appPart = Path.GetDirectoryName(appPartFile);
        /// <summary>
        /// Working folder used by every file this window reads or writes (the image list,
        /// PortNum.txt, saveimg.bmp, tst.log); Window_Loaded creates it if it is missing.
        /// </summary>
        public static string workParth = "C:\\IXVEMEX_SM\\";
        public static string SPN;    //номер COM порта
        public static string SPB;    //скорость работы UART
        private string[] listImages;
        /// <summary>
        /// When true, the worker's completion handler closes the window after a non-upload job
        /// finishes.
        /// </summary>
        private bool f_close;
        /// <summary>
        /// Set while an upload is in progress so the timer leaves the indicator and controls alone;
        /// it is cleared again in the completion handler.
        /// </summary>
        private bool f_displErr;
        /// <summary>
        /// Set only by ConnectPrn after the printer answers 0x55, and cleared by the timer when CTS
        /// drops; the indicator turns green only while this is true.
        /// </summary>
        private bool f_prnRdy;
        /// <summary>
        /// Holds the complete '&lt;PC' packet between MakePict and the worker that writes it to the
        /// port.
        /// </summary>
        private byte[] FullImage = null;

        DispatcherTimer timer3 = new DispatcherTimer();

        /// <summary>
        /// Selects the background job: 1 uploads FullImage, 2 runs ConnectPrn, 3 runs ReConnectPrn
        /// and closes the port afterwards.
        /// </summary>
        private int typeWork;

        private BitmapImage bitmap1;
        private Image myImage;
        
        DoubleAnimation pBarAnim = new DoubleAnimation();
        
        public WinImg()
        {
            InitializeComponent();
        }

        //если формы загружена
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Long timeouts suit large image writes; Window_Closed puts back 500 and 200.
            Bpu.Sp.WriteTimeout = 30000;
            Bpu.waitRx = 1000;
            progressBar1.Visibility = Visibility.Hidden;
            // The worker must be fetched before openModeImage, because that method calls
            // RunWorkerAsync on it; the instance created at the field is replaced here.
            bgw = (System.ComponentModel.BackgroundWorker)FindResource("backgroundWoker");
            
            if (!Directory.Exists(workParth))
            {
                Directory.CreateDirectory(workParth);
            }
            Log.DPC("Program Image Manager is Run");
            // Starts the one-second status poll; while the timer ticks, UI visibility follows the
            // port and CTS state.
            timer3.Interval = new TimeSpan(0, 0, 1);
            timer3.Tick += new EventHandler(timer3_Tick);
            timer3.Start();
            listBox1.Items.Clear();
            openModeImage();
        }

        //срабатывает раз в секунду
        private void timer3_Tick(object sender, EventArgs e)
        {
            // Leaving early during a transfer keeps the progress view unchanged until the upload
            // finishes.
            if (f_displErr)
            {// если идет передача то не делать ничего
                return;
            }

            if (Bpu.Sp.IsOpen)//порт открылся - Принтер подлючен	
            {
                if (Bpu.Sp.CtsHolding)//если принтер включен
                {
                    // With CTS high but f_prnRdy still false, nothing changes, so the window keeps
                    // its last look until the handshake succeeds.
                    if (f_prnRdy)
                    {
                        Prn_rdy.Fill = System.Windows.Media.Brushes.Green;
                        butAddFile.Visibility = Visibility.Visible;
                        butDelFile.Visibility = Visibility.Visible;
                        butGetList.Visibility = Visibility.Visible;
                        butPrn.Visibility = Visibility.Visible;
                        label1.Visibility = Visibility.Visible;
                        comboBox1.Visibility = Visibility.Visible;
                        listBox1.Visibility = Visibility.Visible;
                        return;
                    }
                }
                else
                {
                    // A dropped CTS clears readiness, so after the printer is switched back on,
                    // ConnectPrn has to succeed again before the green state can return.
                    f_prnRdy = false;
                    Prn_rdy.Fill = System.Windows.Media.Brushes.Red;
                    butAddFile.Visibility = Visibility.Hidden;
                    butDelFile.Visibility = Visibility.Hidden;
                    butGetList.Visibility = Visibility.Hidden;
                    butPrn.Visibility = Visibility.Hidden;
                    label1.Visibility = Visibility.Hidden;
                    comboBox1.Visibility = Visibility.Hidden;
                    listBox1.Visibility = Visibility.Hidden;
                    return;
                }
            }
            else// порт не открыт
            {
                // Grey means the port is closed, red means the port is open but CTS is low, and
                // green means CTS is high and the handshake has passed.
                Prn_rdy.Fill = System.Windows.Media.Brushes.Gray;
                butAddFile.Visibility = Visibility.Hidden;
                butDelFile.Visibility = Visibility.Hidden;
                butGetList.Visibility = Visibility.Hidden;
                butPrn.Visibility = Visibility.Hidden;
                label1.Visibility = Visibility.Hidden;
                comboBox1.Visibility = Visibility.Hidden;
                listBox1.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Opens the port if it is not open yet and requires CTS to be high; only then does it
        /// start job 2 (ConnectPrn) on the worker and show the animated progress bar. Each failure
        /// shows a message and returns without starting the worker.
        /// </summary>
        private void openModeImage()
        {
            if (Bpu.Sp.IsOpen)
            {// порт уже открыт
                if (!Bpu.Sp.CtsHolding)
                {
                    MessageBox.Show("ПРИНТЕР НЕ ПОДКЛЮЧЕН ИЛИ НЕ ВКЛЮЧЕН");
                    return;
                }
            }
            else
            {
                //попытка открыть порт
                Bpu.InitSP();
                if (!Bpu.OpenSP())
                {
                    MessageBox.Show(Bpu.MessBpu);
                    return;
                }
                if (!Bpu.Sp.CtsHolding)
                {
                    MessageBox.Show("ПРИНТЕР НЕ ПОДКЛЮЧЕН ИЛИ НЕ ВКЛЮЧЕН");
                    return;
                }
            }
            progressBar1.Visibility = Visibility.Visible;
            textBlock1.Text = "ИДЕТ ПОДКЛЮЧЕНИЕ ПРИНТЕРА. ПОДОЖДИТЕ";
            textBlock1.Visibility = Visibility.Visible;
            // typeWork has to be set before RunWorkerAsync, because DoWork reads it to pick the
            // job.
            typeWork = 2;
            butexit.Visibility = Visibility.Hidden;
            bgw.RunWorkerAsync();
            pbShow();
        }

        //кнопка получения списка файлов
        private void butGetList_Click(object sender, RoutedEventArgs e)
        {
            GetPicList();
        }

        /// <summary>
        /// Sends '&lt;PL&gt;' and waits up to 5 s on the UI thread; a reply without 'PL' is
        /// rejected. The reply is saved to a text file and read back, which splits it into lines.
        /// </summary>
        private void GetPicList()
        {
            Bpu.StrWrite("<PL>");
            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                return;
            }
            if (!Bpu.InpStr.Contains("PL"))
            {
                MessageBox.Show("Неверный ответ от принтера");
                return;
            }

            System.IO.File.WriteAllText(workParth + "List_Imafes.txt", Bpu.InpStr);
            listImages = File.ReadAllLines(workParth + "List_Imafes.txt");
            listImages[0].Remove(0);
            listBox1.Items.Clear();
            for (int i = 1; i < listImages.Length - 1; i++)
            {
                listBox1.Items.Add(listImages[i]);
            }
        }
        
        //ожидание ответа от ПБУ в течении secunds секунд
        bool WaitAnswer(int secunds)
        {
            // Polls Bpu.f_waitSt once a second and blocks the calling thread meanwhile. It returns
            // true as soon as the flag reads false, or right away if it is already false. With
            // secunds 5 and the flag staying true, it sleeps five times and then returns false.
            // Zero returns false without looking at the flag.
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
        
        //задание номера картинки
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Rejected while the worker runs, so a second upload cannot overwrite FullImage or
            // typeWork mid-transfer.
            if (bgw.IsBusy)
            {// идет передача
                return;
            }
            if (comboBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Необходимо сначала выбрать номер файла в списке", "Внимание");
                return;
            }
            // The selected combo text is used as the image number both in '<PI…>' and, converted
            // with Convert.ToInt32, as the packet's number byte.
            String currentItem = comboBox1.SelectionBoxItem.ToString();
            
            String ansChk;
            ansChk = "<PI" + currentItem + ">";
            Bpu.StrWrite(ansChk);// запрашиваем номер файла
            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                return;
            }
            string anstr = Bpu.InpStr;
            if (anstr.Contains("PI1"))// если файл с таким номером есть уже то спрашиваем - точно ли желает его переписать
            {
                MessageBoxResult messageBoxResult = MessageBox.Show("Файл с этим номером существует\nПереписать? ", "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (messageBoxResult == MessageBoxResult.No)
                {
                    return;
                }
            }
            // Leaving the dialog without a choice leaves fileImag empty, and the check below stops
            // there.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "FilesBMP (*.bmp)|*.bmp";
            openFileDialog.InitialDirectory = workParth;
            string fileImag = "";
            openFileDialog.FileName = "";
            Nullable<bool> result = openFileDialog.ShowDialog();
            if (result == true)
            {
                try
                {
                    fileImag = openFileDialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                    return;
                }
            }
            if (fileImag == "")
            {
                MessageBox.Show("Имя файла не задано");
                return;
            }
            //проверка имени файла
            Encoding ascii = Encoding.GetEncoding("windows-1251");

            // Преобразуем строку в массив байтов с учетом кодировки 

            byte[] len = ascii.GetBytes(Path.GetFileName(fileImag));
            // Any byte of 128 or more in the windows-1251 encoding of the name rejects it, so only
            // ASCII names reach the packet's name field.
            foreach (byte b in len)
            {
                if (b >= 128)
                {
                    MessageBox.Show("Имя файла задано неверно\nДолжна быть только латиница");
                    return;
                }
            }
            // The returned bool is ignored; on success the upload continues on the worker.
            MakePict(Convert.ToInt32(currentItem), fileImag);
        }

        private void refreshPortPar()
        {
            String[] strBuf = System.IO.File.ReadAllLines(workParth + "PortNum.txt");
            strBuf[0] = SPN;
            strBuf[1] = SPB;
            File.WriteAllLines(workParth + "PortNum.txt", strBuf);
            Bpu.InitSP();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            timer3.Stop();
            // Restores the short serial timeouts that Window_Loaded raised.
            Bpu.Sp.WriteTimeout = 500;
            Bpu.waitRx = 200;
        }

        private void butDelFile_Click(object sender, RoutedEventArgs e)
        {
            if (listBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Необходимо выбрать файл из списка", "Внимание!");
                return;
            }
            MessageBoxResult messageBoxResult = MessageBox.Show("Будет удален файл: " + listBox1.SelectedItem, "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                String ansChk = listBox1.SelectedItem.ToString();
                // Only the first character of the list entry is kept, so "3 logo.bmp" becomes
                // '<PE3>'.
                ansChk = ansChk.Remove(1, ansChk.Length - 1);//отрезаем все кроме номера файла
                ansChk = "<PE" + ansChk + ">";
                Bpu.StrWrite(ansChk);
                if (!WaitAnswer(3))
                {
                    Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                    MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                    return;
                }
                string anstr = Bpu.InpStr;
                if (anstr.Contains("PE0"))
                {
                    MessageBox.Show("Файл не найден\n Удаление не произведено");
                    return;
                }
                else if (anstr.Contains("PE1"))
                {
                    // After 'PE1', byte 4 of the receive buffer tells success (0xAA) from failure;
                    // on success the list is fetched again.
                    if (Bpu.InpBuf[4] == 0xAA)
                    {
                        MessageBox.Show("Файл удален успешно");
                        GetPicList();
                        return;
                    }
                    else
                    {
                        MessageBox.Show("Ошибка удаления");
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("Неизвестный ответ" + anstr);
                }
            }
        }
        /// <summary>
        /// Replaced in Window_Loaded by the worker from the window resources; every RunWorkerAsync
        /// call goes through that instance.
        /// </summary>
        BackgroundWorker bgw = new BackgroundWorker();

        private void pbShow()
        {
            // Indeterminate-style progress: the value sweeps 0 to 100 every 4 seconds and repeats
            // without end.
            pBarAnim.From = 0;
            pBarAnim.To = 100;
            pBarAnim.RepeatBehavior = RepeatBehavior.Forever;
            pBarAnim.Duration = TimeSpan.FromMilliseconds(4000);

            progressBar1.BeginAnimation(ProgressBar.ValueProperty, pBarAnim);
        }

        /// <summary>
        /// Rewrites a chosen BMP in place after checking the 'BM' signature. Offsets 38 and 42 are
        /// the horizontal and vertical resolution fields of the BMP info header (pixels per metre).
        /// Only their low two bytes are set, to 30*256+0xC2 = 7874, which is about 200 dots per
        /// inch; the upper bytes are left as they were.
        /// </summary>
        private void Make200dpi()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "FilesBMP (*.bmp)|*.bmp";
            openFileDialog.InitialDirectory = "C://IXVEMEX_IM//";
            string fileImag = "";
            openFileDialog.FileName = "";
            Nullable<bool> result = openFileDialog.ShowDialog();
            if (result == true)
            {
                try
                {
                    fileImag = openFileDialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                    return;
                }
            }
            if (fileImag == "")
            {
                MessageBox.Show("Имя файла не задано");
                return;
            }
            byte[] FullImage;
            try
            {
                FullImage = System.IO.File.ReadAllBytes(fileImag);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                return;
            }
            if (FullImage[0] != 0x42 || FullImage[1] != 0x4D)
            {
                MessageBox.Show("Неверный тип файла \n Должен быть монохромный BMP");
                return;
            }
            FullImage[38] = 0xC2;
            FullImage[39] = 30;
            FullImage[42] = 0xC2;
            FullImage[43] = 30;
            System.IO.File.WriteAllBytes(fileImag, FullImage);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Make200dpi();
        }

        // Изменение размера картинки
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "FilesBin (*.bmp)|*.bmp";
            openFileDialog.InitialDirectory = "C://IXVEMEX_IM//";
            string fileImag = "";
            openFileDialog.FileName = "";
            Nullable<bool> result = openFileDialog.ShowDialog();
            if (result == true)
            {
                try
                {
                    fileImag = openFileDialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                    return;
                }
            }
            if (fileImag == "")
            {
                MessageBox.Show("Имя файла не задано");
                return;
            }
            // Only opens Form1 on the chosen file; unlike MakePict it sends nothing and ignores
            // f_OK afterwards.
            f_OK = false;
            Form1 form1 = new Form1();
            Form1.FileName = fileImag;
            form1.ShowDialog();

        }

        /// <summary>
        /// Shared result flag: reset to false before Form1 is shown, and tested by MakePict to
        /// decide whether saveimg.bmp is ready to send.
        /// </summary>
        public static bool f_OK = false;

        /// <summary>
        /// Encodes myImage.Source as BMP; FileMode.Create truncates any existing file at filePath.
        /// </summary>
        public void SaveImageToFile(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Create))
            {
                BitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create((BitmapSource)myImage.Source));
                encoder.Save(fileStream);
                fileStream.Close();
            }
        }

        void BackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Runs on the worker thread; case 0 does nothing.
            switch (typeWork)
            {
                case 0:
                    break;
                case 1:
                    // Set before writing so the timer stops redrawing, and f_waitSt is set so
                    // WaitAnswer waits for the reply to this packet.
                    f_displErr = true;
                    Bpu.f_waitSt = true;
                    Bpu.Sp.Write(FullImage, 0, FullImage.Length);
                    // Up to 30 s for the printer to answer; the bool goes to the completion
                    // handler through e.Result.
                    e.Result = WaitAnswer(30);
                    break;
                case 2:
                    ConnectPrn();
                    break;
                case 3:
                    ReConnectPrn();
                    break;
            }
        }

        void BackgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {

        }

        void BackgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            butexit.Visibility = Visibility.Visible;
            // Jobs 2 and 3 only hide the progress view. Job 3 also closes the port, and the window
            // closes if f_close is set.
            if (typeWork != 1)
            {
                progressBar1.Visibility = Visibility.Hidden;
                textBlock1.Visibility = Visibility.Hidden;
                if (typeWork == 3)
                {
                    Bpu.CloseSP();
                }
                if (f_close)
                {
                    this.Close();
                }
                return;
            }
            // An exception in DoWork or a timed-out wait ends here with a logged message, and
            // f_displErr is cleared so the timer resumes.
            if (e.Error != null || !(bool)e.Result)
            {
                this.Cursor = Cursors.Arrow;
                progressBar1.Visibility = Visibility.Hidden;
                textBlock1.Visibility = Visibility.Hidden;
                f_displErr = false;
                string err = (e.Error != null) ? e.Error.Message : "ПРИНТЕР НЕ ОТВЕЧАЕТ";
                Log.DPC(err);
                MessageBox.Show(err, "Внимание!");
                return;
            }
            string anstr = Bpu.InpStr;
            // Takes a copy of the receive buffer so the checks below see one fixed snapshot.
            int[] inpBufCp = new int[Bpu.InpBuf.Length];
            Array.Copy(Bpu.InpBuf, inpBufCp, Bpu.InpBuf.Length);
            progressBar1.Visibility = Visibility.Hidden;
            textBlock1.Visibility = Visibility.Hidden;
            f_displErr = false;
            if (anstr.Contains("PC0"))
            {
                MessageBox.Show("Файл не не записан\n Некорректный синтаксис");
                return;
            }
            else if (anstr.Contains("PC1"))
            {
                // After 'PC1', byte 4 must be present and equal 0xAA for success; then the image
                // list is refreshed.
                if (inpBufCp.Length < 5)
                {
                    MessageBox.Show("Ошибка при записи файла");
                    return;
                }
                else if (inpBufCp[4] == 0xAA)
                {
                    MessageBox.Show("Файл записан успешно");
                    GetPicList();
                    return;
                }
                else
                {
                    MessageBox.Show("Ошибка при записи файла");
                    return;
                }
            }
            else
            {
                MessageBox.Show("Неизвестный ответ  \n" + anstr);
            }
        }

        /// <summary>
        /// Shows Form1 for the chosen file, then loads workParth saveimg.bmp, which must be a 1-bit
        /// BMP whose width is a multiple of 32. It builds header + pixel data + '&gt;' into
        /// FullImage and starts worker job 1. It returns true once the upload is started, not when
        /// it has finished.
        /// </summary>
        bool MakePict(int picNum, string FileName)
        {
            if (FileName == "")
            {
                MessageBox.Show("Имя файла не задано");
                return false;
            }
            f_OK = false;
            Form1 form1 = new Form1();
            Form1.FileName = FileName;
            form1.ShowDialog();
            if (!f_OK)
            {
                return false;
            }
            FullImage = System.IO.File.ReadAllBytes(WinImg.workParth + "saveimg.bmp");
            // 'BM' signature, plus offset 28 (the low byte of bits per pixel) equal to 1, that is,
            // monochrome.
            if (FullImage[0] != 0x42 || FullImage[1] != 0x4D || FullImage[28] != 1)
            {
                MessageBox.Show("Неверный тип файла \n Должен быть монохромный BMP");
                return false;
            }
            // Width is read from the low two bytes at offsets 18–19, little-endian: 0x80 at 18 and
            // 0x01 at 19 give 384, and 384 % 32 = 0, so it is accepted.
            Int32 Width = FullImage[19] * 256 + FullImage[18];
            Int32 mod32 = Width % 32;
            if (mod32 != 0)
            {
                MessageBox.Show("Неверная ширина изображения \n Должна быть кратной 32-м точкам");
                return false;
            }
            // 27-byte header: '<PC', a zero, the image number, width and height, two zeros, then a
            // 16-byte name field starting at index 11.
            byte[] Hbuf = new byte[27];
            Hbuf[0] = 0x3c;//<
            Hbuf[1] = 0x50;//P
            Hbuf[2] = 0x43;//C
            Hbuf[3] = 0;
            // The cast keeps only the low 8 bits of picNum.
            Hbuf[4] = (byte)(picNum);
            // Width and height go into the header high byte first, the reverse of the BMP's
            // little-endian order.
            Hbuf[5] = FullImage[19];
            Hbuf[6] = FullImage[18];
            Hbuf[7] = FullImage[23];
            Hbuf[8] = FullImage[22];
            Hbuf[9] = 0;//0
            Hbuf[10] = 0;//0
            if (FullImage[54] == 0)//если 1-е в картинке цвет черный то инвертируем ее
            {
                // Flips every pixel byte from offset 62 on; offset 62 is where the data starts
                // after the 14+40 byte headers and the two 4-byte palette entries. The palette
                // itself is not changed.
                for (int i = 62; i < FullImage.Length; i++)
                {
                    int dat = FullImage[i];
                    dat = dat ^ 0xFF;
                    FullImage[i] = (byte)(dat);
                }
            }

            String FileName_ = Path.GetFileName(FileName); // преобразуем путь в имя файла

            // A name of more than 16 characters would not fit the name field between indices 11
            // and 26; windows-1251 uses one byte per character.
            if (FileName_.Length > 16)
            {
                MessageBox.Show("Длинное имя файла\n Должно быть < 12");
                return false;
            }
            // Everything after offset 62 is sent as pixel data, row padding included.
            int imgLen = FullImage.Length - 62;
            Encoding ascii = Encoding.GetEncoding("windows-1251");

            // Преобразуем строку в массив байтов с учетом кодировки 

            byte[] len = ascii.GetBytes(FileName_);
            // Shorter names leave the rest of the field zero-filled.
            Array.Copy(len, 0, Hbuf, 11, len.Length);//запись имени в массив заголовка
            // Header, pixels and a closing '>' byte: a 64×100 image has 8-byte rows, so imgLen is
            // 800 and the packet is 828 bytes.
            byte[] FullImage2 = new byte[27 + imgLen + 1];
            Array.Copy(Hbuf, 0, FullImage2, 0, 27);
            Array.Copy(FullImage, 62, FullImage2, 27, imgLen);
            FullImage2[FullImage2.Length - 1] = 0x3e;
            FullImage = FullImage2;
            Log.DPC("Send to BPU <PC " + FileName_);
            // Stores a copy of the exact packet before it is sent.
            System.IO.File.WriteAllBytes(workParth + "tst.log", FullImage);
            progressBar1.Visibility = Visibility.Visible;
            textBlock1.Text = "ИДЕТ ПЕРЕДАЧА ИНФОРМАЦИИ. ПОДОЖДИТЕ";
            textBlock1.Visibility = Visibility.Visible;
            typeWork = 1;
            butexit.Visibility = Visibility.Hidden;
            bgw.RunWorkerAsync();
            pbShow();
            return true;
        }

        private void butPrn_Click(object sender, RoutedEventArgs e)
        {
            if (listBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Необходимо выбрать файл из списка", "Внимание!");
                return;
            }
            String currentItem = listBox1.SelectedItem.ToString();
            // As in delete, only the first character of the entry is used as the image number.
            currentItem = currentItem.Remove(1, currentItem.Length - 1);
            String ansn;
            // Sent without waiting for a reply.
            ansn = "<PP" + currentItem + ",0,0,0><p>";
            Bpu.StrWrite(ansn);
        }

        // кнопка отключения - переподключение принтера
        private void butConnect_Click(object sender, RoutedEventArgs e)
        {
            ConnectPrn();
        }
        /// <summary>
        /// Sends a two-byte command and waits up to 10 s. The printer counts as ready only if the
        /// first received byte is 0x55. It runs on the worker (job 2) or directly on the UI thread
        /// from butConnect_Click.
        /// </summary>
        private void ConnectPrn()
        {
            Log.DPC("Connect");
            Bpu.f_waitSt = true;
            byte[] bufTmp = new byte[2];
            bufTmp[0] = 0x1D;
            bufTmp[1] = 0x55;
            Bpu.Sp.Write(bufTmp, 0, 2);
            if (!WaitAnswer(10))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ (break)", "Внимание!");
                Bpu.Sp.BreakState = false;
                return;
            }
            // A wrong status is only logged; f_prnRdy stays false, so the timer keeps the controls
            // hidden.
            int sts = Bpu.InpBuf[0];
            if (sts != 0x55)
            {
                Log.DPC("ПРИНТЕР ОТВЕТИЛ НЕ ТЕМ СТАТУСОМ");
                return;
            }
            f_prnRdy = true;
        }

        /// <summary>
        /// Holds TX in break for 100 ms, releases it and waits 1 s. It then sends "0" twice,
        /// expecting 0xAA and then 0x55. A wrong status is only logged and the sequence continues;
        /// a timeout stops it.
        /// </summary>
        private void ReConnectPrn()
        {
            Log.DPC("Reconnect");
            Bpu.f_waitSt = true;
            Bpu.Sp.BreakState = true;// выводим "0" на TX
            System.Threading.Thread.Sleep(100);
            Bpu.Sp.BreakState = false;
            System.Threading.Thread.Sleep(1000);
            Bpu.Sp.Write("0");
            if (!WaitAnswer(10))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ (break)", "Внимание!");
                return;
            }
            if (Bpu.InpBuf[0] != 0xAA)
            {
                Log.DPC("ПРИНТЕР ОТВЕТИЛ НЕ ТЕМ СТАТУСОМ");
            }
            // Set again because the previous wait ended with the flag cleared; otherwise the next
            // WaitAnswer would return at once.
            Bpu.f_waitSt = true;
            Bpu.Sp.Write("0");
            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ (break=0)");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                return;
            }
            if (Bpu.InpBuf[0] != 0x55)
            {
                Log.DPC("ПРИНТЕР ОТВЕТИЛ НЕ ТЕМ СТАТУСОМ");
            }
        }

        /// <summary>
        /// Shows the restart notice and closes the window; Window_Closed then stops the timer and
        /// restores the timeouts.
        /// </summary>
        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("После закрытия программы необходимо перезапустить принтер выключением и включением заново");
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Log.DPC("Program is closed");
        }
    }
}
