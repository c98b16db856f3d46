/*
 * Manages numbered image slots on a printer reached through the shared Bpu serial port: it lists
 * the stored images, uploads a monochrome BMP into a slot, deletes or prints a slot, and patches a
 * BMP header. Commands go out as short byte arrays through Bpu.byteBufSend, WaitAnswer polls
 * Bpu.f_waitSt for the reply, and the reply is then read from Bpu.InpStr or Bpu.InpBuf. Long
 * operations run on a BackgroundWorker chosen by typeWork (1 upload, 2 connect, 3 reconnect) and
 * are finished in RunWorkerCompleted on the UI thread. A one-second timer shows or hides the
 * controls from the port's open state and CTS line, with f_prnRdy and f_displErr limiting what it
 * may change. Window_Loaded raises the port timeouts and Window_Closed restores them, because Bpu
 * is shared by the whole program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;


namespace ZenmeVex
{
    /// <summary>
    /// Логика взаимодействия для WinImg_new.xaml
    /// </summary>
    public partial class WinImg_new : Window
    {
        public WinImg_new()
        {            
            InitializeComponent();
        }
        /// <summary>
        /// Lines of the last slot list reply, as read back from List_Imafes.txt in GetPicList.
        /// </summary>
        String[] listImages;
        
       /// <summary>
       /// Path of the running assembly; appPart below is its folder.
       /// </summary>
       public static string appPartFile = System.Reflection.Assembly.GetExecutingAssembly().Location;
       public static string appPart = Path.GetDirectoryName(appPartFile);
       /// <summary>
       /// Working folder for the slot list file and PortNum.txt; Window_Loaded creates it if
       /// absent. The upload reads com1b48.bin from MainWindow.workParth, not from this folder.
       /// </summary>
       public static string workParth = @"C:\IXVEMEX_SM\";
        /// <summary>
        /// Port values that refreshPortPar writes as the first and second lines of PortNum.txt.
        /// </summary>
        public static string SPN, SPB;
        /// <summary>
        /// The instance made here is replaced in Window_Loaded by the resource named
        /// backgroundWoker.
        /// </summary>
        BackgroundWorker bgw = new BackgroundWorker();
        /// <summary>
        /// f_close makes RunWorkerCompleted close the window after a connect or reconnect job;
        /// f_displErr is true while an image upload runs and makes timer3_Tick return without
        /// touching the controls.
        /// </summary>
        bool f_close = false, f_displErr = false;
        /// <summary>
        /// Raw bytes written to the port in one call by an upload job.
        /// </summary>
        byte[] FullImage;
        /// <summary>
        /// Lets timer3_Tick show the controls while CTS is high; cleared whenever CTS drops and set
        /// again only by Window_Loaded or a successful ConnectPrn.
        /// </summary>
        bool f_prnRdy = false;
        DoubleAnimation pBarAnim = new DoubleAnimation();
        /// <summary>
        /// Chooses what BackgroundWorker_DoWork runs and how RunWorkerCompleted finishes: 1 upload,
        /// 2 connect, 3 reconnect.
        /// </summary>
        int typeWork;
        BitmapImage bitmap1;
        Image myImage;
        /// <summary>
        /// Result flag of the Form1 and Form2 dialogs; cleared before each is shown so only a value
        /// set during that dialog counts.
        /// </summary>
        public static bool f_OK = false;
        DispatcherTimer timer3 = new DispatcherTimer();
       
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Longer limits while this window is open, so writing a full image in
            // BackgroundWorker_DoWork gets up to 30000 ms; Window_Closed puts back 500 and 200.
            Bpu.Sp.WriteTimeout = 30000;
            Bpu.waitRx = 1000;
            progressBar1.Visibility = Visibility.Hidden;
            bgw = (BackgroundWorker)this.FindResource("backgroundWoker");
            if (!Directory.Exists(workParth))
            {
                Directory.CreateDirectory(workParth);
            }
            Log.DPC("Program Image Manager is Run");
            // The status check runs every second until Window_Closed stops the timer.
            timer3.Interval = new TimeSpan(0, 0, 1);
            timer3.Tick += new EventHandler(timer3_Tick);
            timer3.Start();
            // The list stays empty until the list button is pressed; f_prnRdy is set so the first
            // tick with CTS high shows the controls.
            listBox1.Items.Clear();
            f_prnRdy = true;
        }
      
        /// <summary>
        /// Gray hides every control when the port is closed; red hides them and clears f_prnRdy
        /// when CTS is low; green shows them only while CTS is high and f_prnRdy is true. With CTS
        /// high but f_prnRdy false nothing changes, so after a red state the controls stay hidden
        /// until ConnectPrn succeeds.
        /// </summary>
        private void timer3_Tick(object sender, EventArgs e)
        {
            // During an upload the status display is left as it is.
            if (f_displErr)
                return;
            if (Bpu.Sp.IsOpen == false)
            {                
                Prn_rdy.Fill = Brushes.Gray;
                butAddFile.Visibility = Visibility.Hidden;
                butDelFile.Visibility = Visibility.Hidden;
                butGetList.Visibility = Visibility.Hidden;
                butPrn.Visibility = Visibility.Hidden;
                label1.Visibility = Visibility.Hidden;
                comboBox1.Visibility = Visibility.Hidden;
                listBox1.Visibility = Visibility.Hidden;                
            }
            else
            {
                if (Bpu.Sp.CtsHolding == true)
                {
                    if (f_prnRdy == true)
                    {
                        Prn_rdy.Fill = Brushes.Green;
                        butAddFile.Visibility = Visibility.Visible;
                        butDelFile.Visibility = Visibility.Visible;
                        butGetList.Visibility = Visibility.Visible;
                        butPrn.Visibility = Visibility.Visible;
                        label1.Visibility = Visibility.Visible;
                        comboBox1.Visibility = Visibility.Visible;
                        listBox1.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    f_prnRdy = false;
                    Prn_rdy.Fill = Brushes.Red;
                    butAddFile.Visibility = Visibility.Hidden;
                    butDelFile.Visibility = Visibility.Hidden;
                    butGetList.Visibility = Visibility.Hidden;
                    butPrn.Visibility = Visibility.Hidden;
                    label1.Visibility = Visibility.Hidden;
                    comboBox1.Visibility = Visibility.Hidden;
                    listBox1.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Opens the port through Bpu if it is closed, checks CTS, then starts a connect job
        /// (typeWork 2) with the progress animation shown and the exit button hidden. Both branches
        /// end the same way; the closed-port branch first calls InitSP and OpenSP and shows
        /// Bpu.MessBpu if opening fails.
        /// </summary>
        private void openModeImage()
        {
            if (Bpu.Sp.IsOpen == true)
            {
                if (Bpu.Sp.CtsHolding == false)
                {
                    MessageBox.Show("ПРИНТЕР НЕ ПОДКЛЮЧЕН ИЛИ НЕ ВКЛЮЧЕН");
                    return;
                }
                progressBar1.Visibility = Visibility.Visible;
                textBlock1.Text = "ИДЕТ ПОДКЛЮЧЕНИЕ ПРИНТЕРА. ПОДОЖДИТЕ";
                textBlock1.Visibility = Visibility.Visible;
                typeWork = 2;
                butexit.Visibility = Visibility.Hidden;
                bgw.RunWorkerAsync();
                pbShow();                
            }
            else
            {
                Bpu.InitSP();
                if (Bpu.OpenSP() == false)
                {
                    MessageBox.Show(Bpu.MessBpu);
                    return;
                }
                if (Bpu.Sp.CtsHolding == false)
                {
                    MessageBox.Show("ПРИНТЕР НЕ ПОДКЛЮЧЕН ИЛИ НЕ ВКЛЮЧЕН");
                    return;
                }
                progressBar1.Visibility = Visibility.Visible;
                textBlock1.Text = "ИДЕТ ПОДКЛЮЧЕНИЕ ПРИНТЕРА. ПОДОЖДИТЕ";
                textBlock1.Visibility = Visibility.Visible;
                typeWork = 2;
                butexit.Visibility = Visibility.Hidden;
                bgw.RunWorkerAsync();
                pbShow();
            }
        }

        private void butGetList_Click(object sender, RoutedEventArgs e)
        {
            GetPicList();
        }

        private void GetPicList()
        {
            Byte[] s = new Byte[2];
            s[0] = 0x1b;
            s[1] = 0x49;
            // Set before sending so WaitAnswer waits for this reply and not a flag left by an
            // earlier exchange.
            Bpu.f_waitSt = true;
            Bpu.byteBufSend(s);
            if (WaitAnswer(5) == false)
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                return;
            }
            if (Bpu.InpStr.Contains("PL") == false)
            {
                MessageBox.Show("Ошибка выполнения");
                return;
            }
            File.WriteAllText(workParth+"List_Imafes.txt", Bpu.InpStr);
            listImages = File.ReadAllLines(workParth + "List_Imafes.txt");
            listImages[0].Remove(0);
            listBox1.Items.Clear();
            for (int i = 1; i < listImages.Length-1; i++)
            {
                listBox1.Items.Add(listImages[i]);
            }          
        }

        /// <summary>
        /// Polls Bpu.f_waitSt once a second for up to secunds seconds and blocks the calling thread
        /// meanwhile. It returns true at once if the flag is already false, true when the flag
        /// drops during the wait, and otherwise the flag's state after the last sleep; with 5 the
        /// longest wait is about 5 s. Zero returns false without waiting.
        /// </summary>
        private bool WaitAnswer(int secunds)
        {            
            if(secunds==0)
                return false;

            while (Bpu.f_waitSt == true)
            {
                Thread.Sleep(1000);
                secunds--;
                if (secunds == 0)
                    return Bpu.f_waitSt == false;
            }
            return true;
        }

        /// <summary>
        /// Uploads a BMP into the slot chosen in comboBox1. It first asks the printer about that
        /// slot ("PI1" in the reply leads to an overwrite prompt), then the user picks a file,
        /// MakePict validates it and runs Form2, and on success com1b48.bin is read into FullImage
        /// and an upload job (typeWork 1) starts. Returns at once while a job runs, since
        /// RunWorkerAsync throws on a busy worker.
        /// </summary>
        private void sendImage()
        {
            if (bgw.IsBusy)
                return;
            if (comboBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Необходимо сначала выбрать номер файла в списке", "Внимание");
                return;
            }
            string s1 = comboBox1.SelectionBoxItem.ToString();
            // The slot text must parse as a number from 0 to 255 or Convert.ToByte throws;
            // MakePict then limits it to 9 or less.
            byte b1 = Convert.ToByte(s1);
            Byte[] s = new Byte[3];
            s[0] = 0x1b;
            s[1] = 0x4D;
            s[2] = b1;
            Bpu.f_waitSt = true;
            Bpu.byteBufSend(s);
            if (WaitAnswer(5) == false)
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                return;
            }
                string ans = Bpu.InpStr;
            if (ans.Contains("PI1") == true)
            {
                MessageBoxResult res = MessageBox.Show("Файл с этим номером существует\nПереписать? ", "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.No)
                    return;
            }
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "FilesBMP (*.bmp)|*.bmp";
            openFileDialog1.InitialDirectory = workParth;
            string fileToLoad = "";
            openFileDialog1.FileName = "";
                Nullable<bool> result = openFileDialog1.ShowDialog();
                if (result == true)
                {
                    try
                    {
                        fileToLoad = openFileDialog1.FileName;
                    }
                    catch (System.Exception e1)
                    {
                        System.Windows.MessageBox.Show("Error: Could not read file from disk. Original error: " + e1.Message);
                        return;
                    }
                }
            if (fileToLoad == "")
            {
                MessageBox.Show("Имя файла не задано");
                return;
            }
            string name1 = System.IO.Path.GetFileName(fileToLoad);
            // In code page 1251 only ASCII characters encode below 128, so any byte of 128 or
            // more, such as a Cyrillic letter, rejects the name.
            Encoding win1251 = Encoding.GetEncoding(1251);
            byte[] bytes = win1251.GetBytes(name1);
            foreach (var cod in bytes)
            {
                if (cod >= 128)
                {
                    MessageBox.Show("Имя файла задано неверно\nДолжна быть только латиница");
                    return;
                }
            }
            // Nothing is sent unless Form2 reports success through f_OK.
            bool retur = MakePict(Convert.ToInt32(s1), fileToLoad);
            if (retur == false)
                return;
        
            // The data sent comes from this file in MainWindow's working folder, not from the
            // chosen BMP itself.
            if (!File.Exists(MainWindow.workParth + "com1b48.bin"))
            {
                MessageBox.Show("Файл не найден : " + MainWindow.workParth + "com1b48.bin");
                return;
            }
            FullImage = File.ReadAllBytes(MainWindow.workParth + "com1b48.bin");
            progressBar1.Visibility = Visibility.Visible;
            textBlock1.Text = "ИДЕТ ПЕРЕДАЧА ИНФОРМАЦИИ. ПОДОЖДИТЕ";
            textBlock1.Visibility = Visibility.Visible;
            typeWork = 1;
            butexit.Visibility = Visibility.Hidden;
            // RunWorkerCompleted reads the printer's status byte and refreshes the list.
            bgw.RunWorkerAsync();
            pbShow();
        }
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            sendImage();
        }
       
        /// <summary>
        /// Overwrites the first two lines of PortNum.txt with SPN and SPB and reinitialises the
        /// port through Bpu.InitSP; the file must exist and have at least two lines, or the read or
        /// the index throws.
        /// </summary>
        private void refreshPortPar()
        {
            string[] ss = File.ReadAllLines(workParth + "PortNum.txt");
            ss[0] = SPN;
            ss[1] = SPB;
            File.WriteAllLines(workParth + "PortNum.txt", ss);
            Bpu.InitSP();
        }
     
        /// <summary>
        /// Restores the short port limits used outside this window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {           
            timer3.Stop();
            Bpu.Sp.WriteTimeout = 500;
            Bpu.waitRx = 200;
        }

        /// <summary>
        /// Deletes the selected slot after confirmation. Only the first character of the list entry
        /// is kept as the slot number, e.g. "3 logo.bmp" gives 3, so entries must start with one
        /// digit. A "PE0" reply means no such file; "PE1" counts as success only when the fifth
        /// reply byte is 0xaa, and then the list is refreshed.
        /// </summary>
        private void butDelFile_Click(object sender, RoutedEventArgs e)
        {
            if (listBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Необходимо выбрать файл из списка", "Внимание!");
                return;
            }
            MessageBoxResult res = MessageBox.Show("Будет удален файл: " + listBox1.SelectedItem.ToString(), "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                string s2 = listBox1.SelectedItem.ToString();
                s2 = s2.Remove(1, s2.Length - 1);
                byte b1;
                b1 = Convert.ToByte(s2);
                Byte[] s = new Byte[3];
                s[0] = 0x1b;
                s[1] = 0x4A;
                s[2] = b1;
                Bpu.byteBufSend(s);
                if (WaitAnswer(3) == false)
                {
                    Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                    MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                    return;
                }
                    string ans = Bpu.InpStr;                    
                if (ans.Contains("PE0") == true)
                {
                    MessageBox.Show("Файл не найден\n Удаление не произведено");
                    return;
                }
                if (ans.Contains("PE1") == true)
                {
                    if (Bpu.InpBuf[4] == 0xaa)
                    {
                        MessageBox.Show("Файл удален успешно");
                        GetPicList();
                    }
                    else
                    {
                        MessageBox.Show("Ошибка удаления");
                    }
                    return;
                }
                else
                {
                    MessageBox.Show("Неизвестный ответ" + ans);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs the progress bar from 0 to 100 every 4 s, repeating forever, as a busy indicator
        /// not tied to real progress.
        /// </summary>
        private void pbShow()
        {
            pBarAnim.From = 0;
            pBarAnim.To = 100;
            pBarAnim.RepeatBehavior = RepeatBehavior.Forever;
            pBarAnim.Duration = TimeSpan.FromMilliseconds(4000);
            progressBar1.BeginAnimation(ProgressBar.ValueProperty, pBarAnim);
        }

        /// <summary>
        /// Patches a chosen BMP in place. After the two-byte BMP signature check, bytes 38-39 and
        /// 42-43, the low halves of the horizontal and vertical resolution fields of the BMP info
        /// header, get 0xC2, 0x1E, which reads little-endian as 0x1EC2; the upper halves at 40-41
        /// and 44-45 are left as they were. A file shorter than 44 bytes makes an index throw.
        /// </summary>
        private void Make200dpi()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "FilesBMP (*.bmp)|*.bmp";
            openFileDialog1.InitialDirectory = "C://IXVEMEX_IM//";
            string fileToLoad = "";
            openFileDialog1.FileName = "";
            Nullable<bool> result = openFileDialog1.ShowDialog();
            if (result == true)
            {
                try
                {
                    fileToLoad = openFileDialog1.FileName;
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                    return;
                }
            }
            if (fileToLoad == "")
            {
                MessageBox.Show("Имя файла не задано");
                return;
            }
            byte[] bmpBytes;
            try
            {
                bmpBytes = File.ReadAllBytes(fileToLoad);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                return;
            }
            if (bmpBytes[0] != 0x42 || bmpBytes[1] != 0x4d)
            {
                MessageBox.Show("Неверный тип файла \n Должен быть монохромный BMP");
                return;
            }
            bmpBytes[38] = 0xc2;
            bmpBytes[39] = 0x1e;
            bmpBytes[42] = 0xc2;
            bmpBytes[43] = 0x1e;
            File.WriteAllBytes(fileToLoad, bmpBytes);

        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Make200dpi();
        }       

        /// <summary>
        /// Lets the user pick a BMP and shows Form1 modally on it, passing the path through the
        /// static Form1.FileName.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Filter = "FilesBin (*.bmp)|*.bmp";
            openFileDialog1.InitialDirectory = "C://IXVEMEX_IM//";
            string fileToLoad = "";
            openFileDialog1.FileName = "";
            Nullable<bool> result = openFileDialog1.ShowDialog();
            if (result == true)
            {
                try
                {
                    fileToLoad = openFileDialog1.FileName;
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                    return;
                }
            }
            if (fileToLoad == "")
            {
                MessageBox.Show("Имя файла не задано");
                return;
            }
            f_OK = false;
            Form1 formRecord = new Form1();
            Form1.FileName = fileToLoad;
            formRecord.ShowDialog();
        }

        /// <summary>
        /// Writes myImage's current source as a BMP file, creating or overwriting filePath; the
        /// source must be a BitmapSource or the cast throws.
        /// </summary>
        public void SaveImageToFile(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                BitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create((BitmapSource)myImage.Source));
                encoder.Save(fs);
                fs.Close();
            }
        }

        /////////////////////////////////////////////////////////
        /// <summary>
        /// background Worker
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. An upload sets f_displErr so the status timer leaves the
            // controls alone, arms f_waitSt, writes FullImage in one call and hands the 30 s wait
            // result to RunWorkerCompleted through e.Result.
            switch (typeWork)
            {
                case 1:
                    f_displErr = true;
                    Bpu.f_waitSt = true;
                    Log.DPC("Send Image to BPU");
                    Bpu.Sp.Write(FullImage, 0, FullImage.Length);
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

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the UI thread after each job. For an upload it first reports an exception or
        /// timeout, then reads the third reply byte: 0 means written and 0xff means a write error,
        /// both followed by a list refresh; 0x71 to 0x75 add the syntax reason (slot above 9, image
        /// wider or taller than the form settings, name without quotes, name over 16 characters),
        /// and any other value shows only the general message.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            butexit.Visibility = Visibility.Visible;
            if (typeWork == 1)
            {
                if (e.Error != null || (bool)e.Result == false)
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
                string ans = Bpu.InpStr;
                // Copied into an int array before the status byte is tested below.
                int[] InpBufPrn = new int[Bpu.InpBuf.Length];
                Array.Copy(Bpu.InpBuf, InpBufPrn, Bpu.InpBuf.Length);
                progressBar1.Visibility = Visibility.Hidden;
                textBlock1.Visibility = Visibility.Hidden;
                f_displErr = false;
                if (InpBufPrn[2] == 0)
                {
                    MessageBox.Show("Файл записан успешно");
                    GetPicList();
                    return;
                }
                if (InpBufPrn[2] == 0xff)
                {
                    MessageBox.Show("Ошибка при записи файла");
                    GetPicList();
                    return;
                }
                string mess = "Файл не не записан\n Некорректный синтаксис\n";
                switch (InpBufPrn[2])
                {
                    case 0x71:
                        mess += "номер шаблона >9";
                        break;
                    case 0x72:
                        mess += " ширина изображения больше ширины бланка в установках";
                        break;
                    case 0x73:
                        mess += "высота изображения больше высоты бланка в установках";
                        break;
                    case 0x74:
                        mess += "имя файла без кавычек";
                        break;
                    case 0x75:
                        mess += "имя файла >16 знаков";
                        break;
                }
                MessageBox.Show(mess);                
                return;
            }                
            // An upload always returns above, so this handles the connect and reconnect jobs: hide
            // the progress display, close the port after a reconnect, and close the window if
            // f_close is set.
            if (typeWork != 1)
            {
                progressBar1.Visibility = Visibility.Hidden;
                textBlock1.Visibility = Visibility.Hidden;
                if (typeWork == 3)
                    Bpu.CloseSP();
                if (f_close == true)
                    Close();
                return;
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////

        bool MakePict(int picNum, string FileName)
        {
            // Checks an upload before Form2 runs: non-empty path, slot 9 or less, file name of at
            // most 16 characters, only ASCII bytes in code page 1251, and a file starting with the
            // BMP signature whose byte 28, the low byte of the bits-per-pixel field, is 1. Form2
            // gets the path and slot through static fields and reports success through f_OK, which
            // becomes the return value.
            if (FileName == "")
            {
                MessageBox.Show("Имя файла не задано");
                return false;
            }
            if (picNum > 9)
            {
                MessageBox.Show("Номер шаблона задан неверно\nДолжно быть число < 10");
                return false;
            }
            string name1 = System.IO.Path.GetFileName(FileName);
            // A name of exactly 16 characters passes.
            if (name1.Length > 16)
            {
                MessageBox.Show("Длинное имя файла\n Должно быть < 16");
                return false;
            }
            Encoding win1251 = Encoding.GetEncoding(1251);
            byte[] bytes = win1251.GetBytes(name1);
            foreach (var cod in bytes)
            {
                if (cod >= 128)
                {
                    MessageBox.Show("Имя файла задано неверно\nДолжна быть только латиница");
                    return false;
                }
            }
            byte[] bmpBytes;
            try
            {
                bmpBytes = File.ReadAllBytes(FileName);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                return false;
            }
            if (bmpBytes[0] != 0x42 || bmpBytes[1] != 0x4d || bmpBytes[28] != 1)
            {
                MessageBox.Show("Неверный тип файла \n Должен быть монохромный BMP");
                return false;
            }
            f_OK = false;
            Form2 formRecord = new Form2();
            Form2.FileName = FileName;
            Form2.picNum = Convert.ToByte(picNum);
            formRecord.ShowDialog();
            if (f_OK == false)
                return false;
            return true;
        }

        /// <summary>
        /// Prints the selected slot: the first character of the entry is the slot number, sent
        /// after two command bytes; no reply is awaited.
        /// </summary>
        private void butPrn_Click(object sender, RoutedEventArgs e)
        {
            if (listBox1.SelectedIndex < 0)
            {
                MessageBox.Show("Необходимо выбрать файл из списка", "Внимание!");
                return;
            }

            string s2 = listBox1.SelectedItem.ToString();
            s2 = s2.Remove(1, s2.Length - 1);
            byte b1;
            b1 = Convert.ToByte(s2);
            Byte[] s = new Byte[3];
            s[0] = 0x1b;
            s[1] = 0x4B;
            s[2] = b1;
            Bpu.byteBufSend(s);
            return;
        }

        private void butConnect_Click(object sender, RoutedEventArgs e)
        {
            ConnectPrn();
        }

        /// <summary>
        /// Sends a two-byte connect command and waits up to 10 s; a first reply byte of 0x55 sets
        /// f_prnRdy so the status timer shows the controls again. On timeout the port's break state
        /// is cleared, and a wrong status is only logged. Runs from the button and as worker job 2.
        /// </summary>
        private void ConnectPrn()
        {
            Log.DPC("Connect");            
            Byte[] s = new Byte[2];
            s[0] = 0x1d;
            s[1] = 0x55;
            Bpu.f_waitSt = true;
            Bpu.byteBufSend(s);
            if (WaitAnswer(10) == false)
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ (break)", "Внимание!");
                Bpu.Sp.BreakState = false;
                return;
            }
            int status = Bpu.InpBuf[0];
            if (status != 0x55)
            {
                Log.DPC("ПРИНТЕР ОТВЕТИЛ НЕ ТЕМ СТАТУСОМ");
                return;
            }
            f_prnRdy = true;
        }

        /// <summary>
        /// Worker job 3: holds the port in break for 100 ms, waits 1 s, sends "0" and expects 0xaa
        /// as the first reply byte, then sends "0" again and expects 0x55. A wrong status byte is
        /// only logged and the sequence goes on; a timeout ends it. RunWorkerCompleted closes the
        /// port afterwards.
        /// </summary>
        private void ReConnectPrn()
        {
            Log.DPC("Reconnect");
            // Armed before the break pulse so a reply that arrives during the pauses ends the
            // first wait.
            Bpu.f_waitSt = true;
            Bpu.Sp.BreakState = true;
            Thread.Sleep(100);
            Bpu.Sp.BreakState = false;
            Thread.Sleep(1000);
            Bpu.Sp.Write("0");
            if (WaitAnswer(10) == false)
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ (break)", "Внимание!");
                return;
            }
            int status = Bpu.InpBuf[0];
            if (status != 0xaa)
            {
                Log.DPC("ПРИНТЕР ОТВЕТИЛ НЕ ТЕМ СТАТУСОМ");
            }
            // Armed again so the second wait needs a new reply.
            Bpu.f_waitSt = true;
            Bpu.Sp.Write("0");
            if (WaitAnswer(5) == false)
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ (break=0)");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ", "Внимание!");
                return;
            }            
            status = Bpu.InpBuf[0];
            if (status != 0x55)
            {
                Log.DPC("ПРИНТЕР ОТВЕТИЛ НЕ ТЕМ СТАТУСОМ");
            }
        }

        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Marks the end of this window in the log.
            Log.DPC("Program is closed");
        }

       
    }
}
