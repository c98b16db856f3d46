using System;
using System.Collections.Generic;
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
        Int32 cntkey = 0;
        Int32 tbcurpos = 0;
        String NameFileHistory = "FileHistory.txt";
        string HeadHex = "Hex:";
        string HeadStr = "Str:";

        String[] History;
        public WinTerminal()
        {
            InitializeComponent();
        }

        private void ComboBox_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (checkBoxHex.IsChecked == false) return;
            if (e.Key == Key.Back)
            {
                if (comboBox1.SelectedIndex == 0) return;
                if (cntkey != 0)
                {
                    cntkey--;
                    tbsrt = tbsrt.Remove(tbcurpos - 1, 1);
                    tbcurpos--;
                }
                else
                {
                    cntkey = 1;

                    if (tbsrt.Length < 2) { tbsrt = ""; cntkey = 0; return; }
                    tbsrt = tbsrt.Remove(tbcurpos - 2, 2);
                    tbcurpos--; tbcurpos--;
                }

            }
            else
            {
                cntkey++;
                tbsrt = tbsrt.Insert(tbcurpos, e.Key.ToString());
                tbcurpos++; ;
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
                tbcurpos = comboBox1.SelectedIndex;
                cntkey = tbcurpos % 3;
                textBox2.Text = tbcurpos.ToString() + "  " + cntkey.ToString();
                tbrefresh();

                comboBox1.Text = tbsrt;
                comboBox1.SelectedIndex = tbcurpos;

                return;
            }

            if (e.Key == Key.Delete)
            {
                if (comboBox1.Text.Length == 0) 
                { 
                  tbsrt = ""; tbcurpos = 0; cntkey = 0; return; 
                }
             
                if (tbcurpos == tbsrt.Length) return;
                if (cntkey != 2)
                {
                    tbsrt = tbsrt.Remove(tbcurpos, 1);
                    cntkey++;
                }

                comboBox1.Text = tbsrt;
                comboBox1.SelectedIndex = tbcurpos;
                textBox2.Text = tbcurpos.ToString() + "  " + cntkey.ToString();
                return ; 
            }

            comboBox1.Text = tbsrt;
            comboBox1.SelectedIndex = tbcurpos;
            textBox2.Text = tbcurpos.ToString() + "  " + cntkey.ToString();
           
        }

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

            if (sim[sim.Length - 1] != ' ') tbsrt += " ";
          
        }

        private void butSend_Click(object sender, RoutedEventArgs e)
        {

        }

    }
}
