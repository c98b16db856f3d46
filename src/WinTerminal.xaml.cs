/*
 * Terminal window that sends hand-entered bytes or text through Bpu and shows each reply. In hex
 * mode the key handlers edit a shadow string, tbsrt, with its own caret, tbcurpos, and pair
 * counter, cntkey. KeyUp writes that string back over the editable combo box, so the text is kept
 * in two-digit groups each followed by a space. butSend_Click parses the text and sends it with
 * Bpu.byteBufSend or Bpu.StrWrite. It stores the entry with a Hex: or Str: prefix in
 * FileHistory.txt under MainWindow.workParth, then waits for f_waitSt to drop before showing the
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZenmeVex
{
    /// <summary>
    /// Логика взаимодействия для WinTerminal.xaml
    /// </summary>
    public partial class WinTerminal : Window
    {

        String tbsrt = "";
        /// <summary>
        /// Digits typed so far in the current byte, 0 to 2.
        /// </summary>
        Int32 cntkey = 0;
        /// <summary>
        /// Caret position within tbsrt, restored into the edit box after each rewrite.
        /// </summary>
        Int32 tbcurpos = 0;
        String NameFileHistory = "FileHistory.txt";
        string HeadHex = "Hex:";
        string HeadStr = "Str:";

        /// <summary>
        /// Mirrors FileHistory.txt and the combo box items; each entry keeps its prefix, so
        /// choosing it later sets the mode regardless of the check box.
        /// </summary>
        String[] History;

        /* Текстовое поле редактируемого comboBox1 - в нем курсор */
        TextBox EditBox { get { return (TextBox)comboBox1.Template.FindName("PART_EditableTextBox", comboBox1); } }

        public WinTerminal()
        {
            InitializeComponent();
            History = new String[0];
            if (File.Exists(MainWindow.workParth + NameFileHistory)) History = File.ReadAllLines(MainWindow.workParth + NameFileHistory);
            foreach (String s in History) comboBox1.Items.Add(s);
        }

        /// <summary>
        /// Only edits tbsrt. comboBox1_KeyUp then overwrites the box text with it, which is how
        /// keys outside 0-9 and A-F vanish.
        /// </summary>
        private void ComboBox_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (checkBoxHex.IsChecked == false) return;
            if (e.Key == Key.Back)
            {
                if (EditBox.CaretIndex == 0) return;
                if (cntkey != 0)
                {
                    cntkey--;
                    tbsrt = tbsrt.Remove(tbcurpos - 1, 1);
                    tbcurpos--;
                }
                else
                {
                    // At the start of a pair, the digit and space before the caret go together;
                    // e.g. '1F ' with the caret at 3 becomes '1' with the caret at 1 and cntkey 1.
                    cntkey = 1;

                    // Fewer than two chars resets the shadow state entirely.
                    if (tbsrt.Length < 2) { tbsrt = ""; cntkey = 0; return; }
                    tbsrt = tbsrt.Remove(tbcurpos - 2, 2);
                    tbcurpos--; tbcurpos--;
                }

            }
            else
            {
                /* только символы 0-9, A-F */
                if (!((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || (e.Key >= Key.A && e.Key <= Key.F))) return;
                // Key names end in the digit or letter: D7 and NumPad7 both give '7', and A gives
                // 'A'.
                String keyStr = e.Key.ToString();
                cntkey++;
                tbsrt = tbsrt.Insert(tbcurpos, keyStr.Substring(keyStr.Length - 1));
                tbcurpos++; ;
                // The second digit appends a space at the end of tbsrt, not at the caret; e.g.
                // typing 1 then F gives '1F ' with the caret at 3.
                if (cntkey == 2)
                {
                    cntkey = 0;
                    tbsrt = tbsrt + " ";
                    tbcurpos++;
                }
              
            }
           
        }

        private void comboBox1_KeyUp(object sender, KeyEventArgs e)
        {
            if (checkBoxHex.IsChecked == false) return;
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                tbcurpos = EditBox.CaretIndex;
                // Each byte takes three chars, so caret mod 3 gives the digits already in the
                // pair; e.g. caret 4 gives 1.
                cntkey = tbcurpos % 3;
                textBox2.Text = tbcurpos.ToString() + "  " + cntkey.ToString();
                tbrefresh();

                comboBox1.Text = tbsrt;
                EditBox.CaretIndex = tbcurpos;

                return;
            }

            if (e.Key == Key.Delete)
            {
                if (comboBox1.Text.Length == 0) 
                { 
                  tbsrt = ""; tbcurpos = 0; cntkey = 0; return; 
                }
             
                if (tbcurpos == tbsrt.Length) return;
                // Removes the char at the caret unless the pair is full, and leaves the caret
                // where it is.
                if (cntkey != 2)
                {
                    tbsrt = tbsrt.Remove(tbcurpos, 1);
                    cntkey++;
                }

                comboBox1.Text = tbsrt;
                EditBox.CaretIndex = tbcurpos;
                textBox2.Text = tbcurpos.ToString() + "  " + cntkey.ToString();
                return ; 
            }

            comboBox1.Text = tbsrt;
            EditBox.CaretIndex = tbcurpos;
            textBox2.Text = tbcurpos.ToString() + "  " + cntkey.ToString();
           
        }

        /// <summary>
        /// Repairs spacing after caret moves. A space that ends a group of other than two digits
        /// swaps with the next char, or becomes '0' if it is last, and a trailing space is then
        /// ensured. E.g. '1 F' becomes '1F ', and 'A ' becomes 'A0 '.
        /// </summary>
        private void tbrefresh()
        {

            tbsrt.Split(' ');
            char[] sim = tbsrt.ToCharArray();

            int BitCount = 0;

            for (int i = 0; i < sim.Length; i++)
            {
                if (sim[i] != ' ') BitCount++;
                else
                {
                    if (BitCount != 2)
                    {
                        if (i == sim.Length - 1) sim[i] = '0';
                        else { sim[i] = sim[i + 1]; sim[i + 1] = ' '; i++; }
                    }
                    BitCount = 0;
                }
            }

            tbsrt = new string(sim);

            if (sim.Length != 0 && sim[sim.Length - 1] != ' ') tbsrt += " ";
          
        }

        private void butSend_Click(object sender, RoutedEventArgs e)
        {
            String str = comboBox1.Text;
            if (str == "") return;

            bool hex = (checkBoxHex.IsChecked == true);
            // A leading Hex: or Str: overrides the check box and is stripped before sending.
            if (str.StartsWith(HeadHex)) { hex = true; str = str.Remove(0, HeadHex.Length); }
            else if (str.StartsWith(HeadStr)) { hex = false; str = str.Remove(0, HeadStr.Length); }

            if (hex)
            {
                /* байты - по две hex цифры через пробел */
                String[] hexBytes = str.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Byte[] txBuf = new Byte[hexBytes.Length];
                // Every token must be exactly two hex digits. E.g. '1B 06' gives 0x1B and 0x06,
                // while '1B6' is rejected, and then nothing is sent.
                for (int i = 0; i < hexBytes.Length; i++)
                {
                    if (hexBytes[i].Length != 2 || !Byte.TryParse(hexBytes[i], NumberStyles.HexNumber, null, out txBuf[i]))
                    {
                        MessageBox.Show("Имеется значение неверного формата");
                        return;
                    }
                }
                Bpu.byteBufSend(txBuf);
            }
            else Bpu.StrWrite(str);

            String line = (hex ? HeadHex : HeadStr) + str;
            // The array, the combo box and the file gain a new entry together; a repeated line
            // changes none of them.
            if (Array.IndexOf(History, line) < 0)
            {
                Array.Resize(ref History, History.Length + 1);
                History[History.Length - 1] = line;
                comboBox1.Items.Add(line);
                File.WriteAllLines(MainWindow.workParth + NameFileHistory, History);
            }

            // The send helpers set f_waitSt before writing, so this waits up to about five seconds
            // for the reply handler.
            if (!WaitAnswer(5))
            {
                Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
                return;
            }

            textBoxIn.Text = textBoxIn.Text + "SEND: " + line + "\nRECEIVE: " + Bpu.InpStrHex + "\n" + Bpu.InpStr + "\n";
            textBoxIn.ScrollToEnd();
        }

        /// <summary>
        /// Same polling as MainWindow.WaitAnswer: true once f_waitSt drops, false after the given
        /// number of one-second sleeps, and false at once for 0.
        /// </summary>
        private bool WaitAnswer(int secunds)
        {
            if (secunds == 0) return false;
            while (Bpu.f_waitSt)
            {
                System.Threading.Thread.Sleep(1000);
                secunds--;
                if (secunds == 0) return !Bpu.f_waitSt;
            }
            return true;
        }

    }
}
