/*
 * Lets the user resize the picture at FileName and saves it as a 1-bit monochrome BMP named
 * saveimg.bmp under WinImg.workParth. FileName must be set before the form loads. The Load handler
 * reads the file, shows it and fills the size boxes, and the width box keeps its value a multiple
 * of 32. Save scales the picture, thresholds and packs the pixels, writes the file, sets
 * WinImg.f_OK and closes, while Cancel only closes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZenmeVex
{
    /// <summary>
    /// Изменение размера картинки: сохраняет ее монохромным BMP (1 бит на точку) в saveimg.bmp
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Path read in Form1_Load, so it must name an image file that GDI+ can decode before the
        /// form is shown.
        /// </summary>
        public static string FileName = "";

        Image img;
        PictureBox pictureBox1 = new PictureBox();
        Label labelW = new Label();
        Label labelH = new Label();
        NumericUpDown numWidth = new NumericUpDown();
        NumericUpDown numHeight = new NumericUpDown();
        Button butSave = new Button();
        Button butCancel = new Button();

        public Form1()
        {
            Text = "Изменение размера картинки";
            ClientSize = new Size(380, 255);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            pictureBox1.SetBounds(10, 10, 360, 160);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.BorderStyle = BorderStyle.FixedSingle;
            labelW.SetBounds(10, 182, 60, 20);
            labelW.Text = "Ширина";
            numWidth.SetBounds(70, 180, 90, 20);
            numWidth.Minimum = 32;
            numWidth.Maximum = 8192;
            numWidth.Increment = 32;// ширина кратна 32-м точкам
            numWidth.ValueChanged += new EventHandler(numWidth_ValueChanged);
            labelH.SetBounds(190, 182, 60, 20);
            labelH.Text = "Высота";
            numHeight.SetBounds(250, 180, 90, 20);
            numHeight.Minimum = 1;
            numHeight.Maximum = 8192;
            butSave.SetBounds(170, 217, 95, 28);
            butSave.Text = "Сохранить";
            butSave.Click += new EventHandler(butSave_Click);
            butCancel.SetBounds(275, 217, 95, 28);
            butCancel.Text = "Отмена";
            butCancel.Click += new EventHandler(butCancel_Click);
            Controls.AddRange(new Control[] { pictureBox1, labelW, numWidth, labelH, numHeight, butSave, butCancel });
            AcceptButton = butSave;
            CancelButton = butCancel;

            Load += new EventHandler(Form1_Load);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // The bytes are read first and decoded from a memory stream, so the image does not
            // keep the file itself open.
            img = Image.FromStream(new MemoryStream(File.ReadAllBytes(FileName)));
            pictureBox1.Image = img;
            // Widths under 32 are raised to the box minimum, and other widths are then cut by the
            // ValueChanged handler, so 100 becomes 96.
            numWidth.Value = Math.Max(img.Width, 32);
            numHeight.Value = img.Height;
        }

        private void numWidth_ValueChanged(object sender, EventArgs e)
        {
            // Rounds down to a multiple of 32, so 100 - 100 % 32 = 96. Setting Value raises this
            // handler once more, but the value is already aligned by then and does not change, so
            // the chain stops.
            numWidth.Value = numWidth.Value - numWidth.Value % 32;
        }

        private void butSave_Click(object sender, EventArgs e)
        {
            int w = (int)numWidth.Value;
            int h = (int)numHeight.Value;
            using (Bitmap scaled = new Bitmap(img, w, h))
            using (Bitmap mono = new Bitmap(w, h, PixelFormat.Format1bppIndexed))
            {
                // палитра: 0 - черный, 1 - белый; светлые точки ставят бит в 1
                BitmapData data = mono.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
                // The buffer starts zeroed, so each pixel stays index 0 (black) unless the loop
                // sets its bit. Because w is a multiple of 32, each row fills its stride exactly,
                // so w = 96 gives 12 bytes.
                byte[] bits = new byte[data.Stride * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (scaled.GetPixel(x, y).GetBrightness() >= 0.5f)
                            bits[y * data.Stride + x / 8] |= (byte)(0x80 >> (x % 8));
                Marshal.Copy(bits, 0, data.Scan0, bits.Length);
                mono.UnlockBits(data);
                mono.Save(WinImg.workParth + "saveimg.bmp", ImageFormat.Bmp);
            }
            WinImg.f_OK = true;
            Close();
        }

        private void butCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
