/*
 * Window code-behind whose constructor only loads its XAML markup.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZenmeVex
{
    /// <summary>
    /// Логика взаимодействия для WinTst.xaml
    /// </summary>
    public partial class WinTst : Window
    {


        public WinTst()
        {
            InitializeComponent();
        }

     }
}
