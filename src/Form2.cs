/*
 * Shows the picture at FileName with its slot number picNum. On Write it turns that monochrome BMP
 * into a printer command saved as com1b48.bin under MainWindow.workParth. The command is ESC 'H',
 * then the slot byte, the quoted file name in code page 1251, width and height as two bytes each,
 * and then the BMP pixel data. WinImg_new.f_OK is set only on Write.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZenmeVex
{
    /// <summary>
    /// Подтверждение записи картинки в принтер: готовит команду ESC 'H' (1B 48) в файле com1b48.bin
    /// </summary>
    public class Form2 : Form
    {
        public static string FileName = "";
        public static byte picNum;

        PictureBox pictureBox1 = new PictureBox();
        Label labelNum = new Label();
        Button butWrite = new Button();
        Button butCancel = new Button();

        public Form2()
        {
            Text = "Запись картинки";
            ClientSize = new Size(360, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            pictureBox1.SetBounds(10, 10, 340, 140);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.BorderStyle = BorderStyle.FixedSingle;
            labelNum.SetBounds(10, 160, 340, 20);
            butWrite.SetBounds(150, 190, 95, 28);
            butWrite.Text = "Записать";
            butWrite.Click += new EventHandler(butWrite_Click);
            butCancel.SetBounds(255, 190, 95, 28);
            butCancel.Text = "Отмена";
            butCancel.Click += new EventHandler(butCancel_Click);
            Controls.AddRange(new Control[] { pictureBox1, labelNum, butWrite, butCancel });
            AcceptButton = butWrite;
            CancelButton = butCancel;

            Load += new EventHandler(Form2_Load);
        }

        private void Form2_Load(object sender, EventArgs e)
        {
            pictureBox1.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(FileName)));
            labelNum.Text = "Номер файла: " + picNum.ToString() + "    " + Path.GetFileName(FileName);
        }

        private void butWrite_Click(object sender, EventArgs e)
        {
            byte[] bmpBytes = File.ReadAllBytes(FileName);
            byte[] name = Encoding.GetEncoding(1251).GetBytes("\"" + Path.GetFileName(FileName) + "\"");
            // 62 skips the 14-byte file header, the 40-byte info header and two 4-byte palette
            // entries, so imgLen counts only the bytes after them.
            int imgLen = bmpBytes.Length - 62;
            // The header length depends on the name. For example, "a.bmp" with its quotes is 7
            // bytes, so hLen = 3 + 7 + 4 = 14 and pixel data starts at com[14].
            int hLen = 3 + name.Length + 4;

            byte[] com = new byte[hLen + imgLen];
            com[0] = 0x1B;
            com[1] = 0x48;//H
            com[2] = picNum;
            Array.Copy(name, 0, com, 3, name.Length);
            // The BMP stores width and height little-endian at offsets 18 and 22. Only their low
            // two bytes are taken, and they are written high byte first.
            com[hLen - 4] = bmpBytes[19];//ширина
            com[hLen - 3] = bmpBytes[18];
            com[hLen - 2] = bmpBytes[23];//высота
            com[hLen - 1] = bmpBytes[22];
            Array.Copy(bmpBytes, 62, com, hLen, imgLen);
            // Byte 54 is the blue component of the first palette entry. The loop begins at hLen,
            // so the command header is never inverted.
            if (bmpBytes[54] == 0)//если 1-й цвет в картинке черный то инвертируем ее
            {
                for (int i = hLen; i < com.Length; i++) com[i] = (byte)(com[i] ^ 0xFF);
            }

            File.WriteAllBytes(MainWindow.workParth + "com1b48.bin", com);
            WinImg_new.f_OK = true;
            Close();
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
