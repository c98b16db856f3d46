/*
 * A window that drives a card reader through the serial device held by the static Bpu object. Each
 * command handler checks that Bpu.Sp is open, sets Bpu.f_waitSt, writes a command starting with
 * 0x1B, blocks in WaitAnswer until the flag clears or time runs out, then reads the status byte at
 * Bpu.InpBuf[2]. FindeRFID has to succeed first: it sets typeRF, fills the sector combo boxes,
 * sets the write limit and enables the read and write groups, and the read, write and key handlers
 * all branch on typeRF. Key values are kept in keys.txt under workParth, and a one-second timer
 * shows the CTS line on a lamp.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZenmeVex
{
	public partial class Window1 : Window
	{
		/// <summary>
		/// The working folder is created before anything else, because Window_Loaded reads or
		/// writes keys.txt there and the file dialogs open in it.
		/// </summary>
		public Window1()
		{
			this.InitializeComponent();
			if (!Directory.Exists(Window1.workParth))
			{
				Directory.CreateDirectory(Window1.workParth);
			}
			Log.DPC("Program is Run");
		}

		/// <summary>
		/// Appends the chosen file's text to textBox1 after a newline and keeps what was already
		/// there. If the dialog is cancelled, fileToOpen stays empty and nothing is read.
		/// </summary>
		private void button1_Click(object sender, RoutedEventArgs e)
		{
			this.openFileDialog1.InitialDirectory = Window1.workParth;
			string fileToOpen = "";
			this.openFileDialog1.FileName = "";
			bool? dialogResult = this.openFileDialog1.ShowDialog();
			if (dialogResult == true)
			{
				try
				{
					fileToOpen = this.openFileDialog1.FileName;
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
					return;
				}
			}
			if (fileToOpen != "")
			{
				try
				{
					string content = File.ReadAllText(fileToOpen);
					this.textBox1.Text = this.textBox1.Text + '\n' + content;
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
				}
			}
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			this.textBox1.Text = "";
		}

		private void button3_Click(object sender, RoutedEventArgs e)
		{
			this.FindeRFID();
		}

		/// <summary>
		/// Polls Bpu.f_waitSt once a second and returns true as soon as it is false, or false after
		/// the given number of seconds. The flag is already clear on entry → true with no wait.
		/// secunds = 0 → false at once. The loop sleeps the calling thread, so the flag can only
		/// clear during the wait if another thread clears it.
		/// </summary>
		private bool WaitAnswer(int secunds)
		{
			if (secunds == 0)
			{
				return false;
			}
			while (Bpu.f_waitSt)
			{
				Thread.Sleep(1000);
				secunds--;
				// On the last second the flag is read one more time, so a reply that lands during
				// the final sleep still counts as success.
				if (secunds == 0)
				{
					return !Bpu.f_waitSt;
				}
			}
			return true;
		}

		/// <summary>
		/// Fills comboBoxKeyVal from keys.txt when that file exists. Otherwise it builds keys.txt
		/// from the combo's existing items. Either way saveKeys ends up matching the file, and
		/// buttonKeySet_Click depends on that to detect new keys.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (File.Exists(Window1.workParth + "keys.txt"))
			{
				this.comboBoxKeyVal.Items.Clear();
				this.saveKeys = File.ReadAllLines(Window1.workParth + "keys.txt");
				for (int i = 0; i < this.saveKeys.Length; i++)
				{
					this.comboBoxKeyVal.Items.Add(this.saveKeys[i]);
				}
			}
			else
			{
				int itemCount = this.comboBoxKeyVal.Items.Count;
				string[] keys = new string[itemCount];
				for (int j = 0; j < itemCount; j++)
				{
					// Everything up to and including the first ": " is dropped from each item's
					// text, so only the key value is stored. For example "x: 123456" becomes
					// "123456".
					string item = this.comboBoxKeyVal.Items[j].ToString();
					int colonPos = item.IndexOf(":");
					item = item.Remove(0, colonPos + 2);
					keys[j] = item;
				}
				File.WriteAllLines(Window1.workParth + "keys.txt", keys);
				this.saveKeys = keys;
			}
			this.comboBoxRDFrom.SelectedIndex = -1;
			this.comboBoxRDTo.SelectedIndex = -1;
			this.comboBoxWdFrom.SelectedIndex = -1;
			// Starts the one-second lamp refresh. Bpu.f_rfidMode stays true until Window_Closed
			// clears it.
			this.timer3.Interval = new TimeSpan(0, 0, 1);
			this.timer3.Tick += this.timer3_Tick;
			this.timer3.Start();
			Bpu.f_rfidMode = true;
		}

		/// <summary>
		/// The lamp is green only when the port is open and CTS is held. A closed port and a low
		/// CTS both show red.
		/// </summary>
		private void timer3_Tick(object sender, EventArgs e)
		{
			if (Bpu.Sp.IsOpen)
			{
				if (Bpu.Sp.CtsHolding)
				{
					this.Prn_rdy.Fill = Brushes.Green;
				}
				else
				{
					this.Prn_rdy.Fill = Brushes.Red;
				}
			}
			else
			{
				this.Prn_rdy.Fill = Brushes.Red;
			}
		}

		/// <summary>
		/// Reads a range of sectors with the frame 1B 16 followed by the text of type, from and to.
		/// For example, type 1 over sectors 00 to 15 sends "10015". The sector fields are parsed
		/// with Convert.ToInt32, so empty or non-numeric text throws here. A "to" value below
		/// "from" is raised to equal "from", so at least one sector is read.
		/// </summary>
		private void button4_Click(object sender, RoutedEventArgs e)
		{
			int sectorFrom = 0;
			int sectorTo = 0;
			if (!Bpu.Sp.IsOpen)
			{
				MessageBox.Show("ПОРТ ЗАКРЫТ");
			}
			else
			{
				if (this.checkBoxRd.IsChecked == false)
				{
					this.AdrFrom = this.comboBoxRDFrom.Text;
					this.AdrTo = this.comboBoxRDTo.Text;
					sectorFrom = Convert.ToInt32(this.AdrFrom);
					sectorTo = Convert.ToInt32(this.AdrTo);
					if (sectorTo < sectorFrom)
					{
						this.AdrTo = this.AdrFrom;
						this.comboBoxRDTo.Text = this.AdrFrom;
						sectorTo = sectorFrom;
					}
				}
				byte[] command = new byte[] { 0x1B, 0x16 };
				string cardType = "";
				// When checkBoxRd is checked, the whole card for the found type overrides the
				// combo values: 00–15 for type 1, 04–15 for type 2, 00–39 for type 4. If no card
				// has been found, typeRF is 0, so no case matches and cardType is sent empty.
				switch (this.typeRF)
				{
				case 1:
					if (this.checkBoxRd.IsChecked == true)
					{
						this.AdrFrom = "00";
						sectorFrom = 0;
						this.AdrTo = "15";
						sectorTo = 15;
					}
					cardType = "1";
					break;
				case 2:
					if (this.checkBoxRd.IsChecked == true)
					{
						this.AdrFrom = "04";
						sectorFrom = 4;
						this.AdrTo = "15";
						sectorTo = 15;
					}
					cardType = "2";
					break;
				case 4:
					if (this.checkBoxRd.IsChecked == true)
					{
						this.AdrFrom = "00";
						sectorFrom = 0;
						this.AdrTo = "39";
						sectorTo = 39;
					}
					cardType = "4";
					break;
				}
				// Estimates the reply size at 48 bytes per sector below 32 and 240 bytes per
				// sector from 32 up, with a limit of 1000. Sectors 00–15 give 16 × 48 = 768, which
				// passes. Sectors 00–39 give 32 × 48 + 8 × 240 = 3456, which is refused and the
				// user is asked to split the range.
				int bufferSize = 0;
				for (int i = sectorFrom; i < sectorTo + 1; i++)
				{
					if (i < 32)
					{
						bufferSize += 48;
					}
					else
					{
						bufferSize += 240;
					}
				}
				if (bufferSize > 1000)
				{
					MessageBox.Show("Превышен лимит объема буфера считывателя\n разбейте на несколько частей");
					return;
				}
				this.logstr = "1B 16 '" + cardType + "' '" + this.AdrFrom + "' '" + this.AdrTo + "'";
				Log.DPC(this.logstr);
				// The flag must be set before the frame is written, so that a fast reply clearing
				// it is not overwritten and WaitAnswer does not wait on a finished exchange.
				Bpu.f_waitSt = true;
				Bpu.Sp.Write(command, 0, 2);
				Bpu.Sp.Write(cardType + this.AdrFrom + this.AdrTo);
				if (!this.WaitAnswer(10))
				{
					Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
					MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
				}
				else
				{
					// Takes private copies of the reply buffers so that later handling uses this
					// reply even if Bpu's buffers are replaced.
					this.BufByte = new byte[Bpu.BufByte.Length];
					this.InpBuf = new int[Bpu.InpBuf.Length];
					Array.Copy(Bpu.BufByte, this.BufByte, Bpu.BufByte.Length);
					Array.Copy(Bpu.InpBuf, this.InpBuf, Bpu.InpBuf.Length);
					this.InpStr = Bpu.InpStr;
					this.InpStrHex = Bpu.InpStrHex;
					if (this.checkBoxDump.IsChecked == false)
					{
						this.textBox1.Text = this.textBox1.Text + '\n' + Bpu.InpStrHex;
					}
					// Status 0 means success and 128 means a command format error. Values from 1
					// to 127 show nothing. Status 241 and 242–246 each get a logged message box.
					int status = Bpu.InpBuf[2];
					if (status <= 128)
					{
						if (status == 0)
						{
							MessageBox.Show("Получено " + this.BufByte.Length.ToString() + " Байт");
							Log.DPC("Получено " + this.BufByte.Length.ToString() + " Байт");
							if (this.checkBoxRdFile.IsChecked == true)
							{
								// The file receives the reply without its first 5 bytes.
								byte[] data = new byte[this.BufByte.Length - 5];
								Array.Copy(this.BufByte, 5, data, 0, this.BufByte.Length - 5);
								File.WriteAllBytes(this.rdFileName, data);
							}
							// The first 14 characters of the hex text and all newlines are dropped
							// before the text is cut into sectors.
							string hex = this.InpStrHex.Remove(0, 14);
							hex = hex.Replace("\n", "");
							string rest = hex;
							string sector = hex;
							if (this.checkBoxDump.IsChecked == true)
							{
								this.textBox1.Text = "";
								for (int j = sectorFrom; j < sectorTo + 1; j++)
								{
									// Each sector takes 192 hex characters below sector 32 and 768
									// from sector 32 up, which matches the 48/240 weighting used
									// for the buffer check.
									int sectorLen = (j < 32) ? 192 : 768;
									sector = rest.Remove(sectorLen);
									rest = rest.Remove(0, sectorLen);
									this.sectorsStr[j] = sector;
									// Each insert shifts later text by one character, so newlines
									// land at 48, 97, 146, 195, … (48·n + n − 1). For a
									// 192-character sector that gives four 48-character lines. For
									// a 768-character sector the loop continues for k = 4…15,
									// ending at index 783, to give sixteen lines.
									this.sectorsStr[j] = this.sectorsStr[j].Insert(48, "\n");
									this.sectorsStr[j] = this.sectorsStr[j].Insert(97, "\n");
									this.sectorsStr[j] = this.sectorsStr[j].Insert(146, "\n");
									this.sectorsStr[j] = this.sectorsStr[j].Insert(195, "\n");
									for (int k = 4; k < sectorLen / 48; k++)
									{
										this.sectorsStr[j] = this.sectorsStr[j].Insert(48 * (k + 1) + k, "\n");
									}
									this.textBox1.Text = this.textBox1.Text + "\nСектор № " + j.ToString() + "\n";
									// Each 48-character line is printed next to its text rendering
									// by logToAscii, under a "sector N" heading.
									this.logToAscii(this.sectorsStr[j]);
								}
								this.textBox1.ScrollToEnd();
							}
						}
						else if (status == 128)
						{
							Log.DPC("Ошибка спецификации команды " + this.logstr);
							MessageBox.Show("Ошибка спецификации команды\n " + this.logstr);
						}
					}
					else if (status != 241)
					{
						switch (status)
						{
						case 242:
							Log.DPC("БСК не найдена");
							MessageBox.Show("БСК не найдена");
							break;
						case 243:
							Log.DPC("найдена неспецифицированная БСК");
							MessageBox.Show("найдена неспецифицированная БСК");
							break;
						case 244:
							Log.DPC("найдено более одной БСК ");
							MessageBox.Show("найдено более одной БСК ");
							break;
						case 245:
							Log.DPC("Ошибка доступа ");
							MessageBox.Show("Ошибка доступа");
							break;
						case 246:
							Log.DPC("Ошибка чтения ");
							MessageBox.Show("Ошибка чтения");
							break;
						}
					}
					else
					{
						Log.DPC("считыватель неработоспособен");
						MessageBox.Show("считыватель неработоспособен");
					}
				}
			}
		}

		/// <summary>
		/// Writes data starting at the sector in comboBoxWdFrom with the frame 1B 17, then the text
		/// of type, protection flag and start sector, then the data bytes, then 0x03. If the lock
		/// box is checked, the user must confirm; answering No clears the box and cancels the
		/// write.
		/// </summary>
		private void butWd_Click(object sender, RoutedEventArgs e)
		{
			if (!Bpu.Sp.IsOpen)
			{
				MessageBox.Show("ПОРТ ЗАКРЫТ");
			}
			else
			{
				if (this.checkBoxLock.IsChecked == true)
				{
					MessageBoxResult answer = MessageBox.Show("После записи будет установлена защита зоны\n на чтение по ключу А\n на запись по ключу В  \nПродолжить? ", "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Question);
					if (answer == MessageBoxResult.No)
					{
						this.checkBoxLock.IsChecked = false;
						return;
					}
				}
				else
				{
					// Without a lock the protection flag is "0". With a lock it becomes "2", but
					// only for types 1 and 4 in the switch below.
					this.Zstr = "0";
				}
				int byteCount = 0;
				byte[] data = new byte[1];
				if (this.checkBoxWdFile.IsChecked == true)
				{
					try
					{
						data = File.ReadAllBytes(this.wdFileName);
					}
					catch (Exception ex)
					{
						MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
						return;
					}
				}
				else
				{
					// Typed text is sent as Windows-1251 bytes. A file is sent byte for byte.
					data = this.win1251.GetBytes(this.textBoxWd.Text);
				}
				byteCount = data.Length;
				if (byteCount == 0)
				{
					MessageBox.Show("Размер буфера записи  в БСК нулевой ", "Запись в БСК");
					Log.DPC("Размер буфера записи нулевой ");
				}
				else
				{
					// maxByteWd comes from FindeRFID: 752 for types 1 and 4, 48 for type 2, and 0
					// before any card is found, so every write is refused until a search succeeds.
					if (data.Length > this.maxByteWd)
					{
						MessageBox.Show("Превышение размера буфера записи в БСК", "Запись в БСК");
						Log.DPC("Превышение размера буфера при записи в БСК");
					}
					else
					{
						byte[] command = new byte[] { 0x1B, 0x17 };
						string cardType = "";
						switch (this.typeRF)
						{
						case 1:
							cardType = "1";
							if (this.checkBoxLock.IsChecked == true)
							{
								this.Zstr = "2";
							}
							break;
						case 2:
							cardType = "2";
							break;
						case 4:
							cardType = "4";
							if (this.checkBoxLock.IsChecked == true)
							{
								this.Zstr = "2";
							}
							break;
						}
						this.logstr = "1B 17 '" + cardType + "' '" + this.Zstr + "' '" + this.comboBoxWdFrom.Text + "'";
						Bpu.f_waitSt = true;
						Bpu.Sp.Write(command, 0, 2);
						Bpu.Sp.Write(cardType + this.Zstr + this.comboBoxWdFrom.Text);
						byte[] etx = new byte[] { 0x03 };
						// The log line adds the data as spaced hex. For example, "AB" adds " 41
						// 42".
						this.logstr = this.logstr + this.convToStrX2(data);
						Log.DPC(this.logstr);
						Bpu.Sp.Write(data, 0, data.Length);
						Bpu.Sp.Write(etx, 0, 1);
						if (!this.WaitAnswer(10))
						{
							Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
							MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
						}
						else
						{
							this.textBox1.Text = this.textBox1.Text + '\n' + Bpu.InpStrHex;
							// Same status scheme as the read. The error branch handles 241–245 and
							// 247, and 246 is not listed here.
							int status = Bpu.InpBuf[2];
							if (status <= 128)
							{
								if (status == 0)
								{
									Log.DPC("Записано " + byteCount.ToString() + " байт");
									MessageBox.Show("Записано " + byteCount.ToString() + " байт");
								}
								else if (status == 128)
								{
									Log.DPC("Ошибка спецификации команды " + this.logstr);
									MessageBox.Show("Ошибка спецификации команды\n " + this.logstr);
								}
							}
							else
							{
								switch (status)
								{
								case 241:
									Log.DPC("считыватель неработоспособен");
									MessageBox.Show("считыватель неработоспособен");
									break;
								case 242:
									Log.DPC("БСК не найдена");
									MessageBox.Show("БСК не найдена");
									break;
								case 243:
									Log.DPC("найдена неспецифицированная БСК");
									MessageBox.Show("найдена неспецифицированная БСК");
									break;
								case 244:
									Log.DPC("найдено более одной БСК ");
									MessageBox.Show("найдено более одной БСК ");
									break;
								case 245:
									Log.DPC("Ошибка доступа ");
									MessageBox.Show("Ошибка доступа");
									break;
								case 247:
									Log.DPC("Ошибка записи ");
									MessageBox.Show("Ошибка записи");
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Remembers where read results should be saved. Cancelling the dialog unchecks the box, so
		/// a later read never writes to an empty path.
		/// </summary>
		private void checkBoxRdFile_Checked(object sender, RoutedEventArgs e)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			bool? dialogResult = saveFileDialog.ShowDialog();
			if (dialogResult == true)
			{
				this.rdFileName = saveFileDialog.FileName;
			}
			else
			{
				this.checkBoxRdFile.IsChecked = false;
			}
		}

		/// <summary>
		/// Picks the source file for writes and clears the stored name first. Cancelling unchecks
		/// the box, so butWd_Click falls back to the text box.
		/// </summary>
		private void checkBoxWdFile_Checked(object sender, RoutedEventArgs e)
		{
			this.openFileDialog1.InitialDirectory = Window1.workParth;
			this.wdFileName = "";
			this.openFileDialog1.FileName = "";
			bool? dialogResult = this.openFileDialog1.ShowDialog();
			if (dialogResult == true)
			{
				try
				{
					this.wdFileName = this.openFileDialog1.FileName;
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
					this.checkBoxWdFile.IsChecked = false;
				}
			}
			else
			{
				this.checkBoxWdFile.IsChecked = false;
			}
		}

		private void checkBoxWd_Checked(object sender, RoutedEventArgs e)
		{
			this.comboBoxWdFrom.Text = "";
		}

		/// <summary>
		/// Restores the range fields from the last AdrFrom/AdrTo. The read handler also sets these
		/// to the full-card range when the box is checked.
		/// </summary>
		private void checkBoxRd_Checked(object sender, RoutedEventArgs e)
		{
			this.comboBoxRDFrom.Text = this.AdrFrom;
			this.comboBoxRDTo.Text = this.AdrTo;
		}

		/// <summary>
		/// Stores a key in the device with 1B 18. Type "A" or "B" is rewritten in the combo itself
		/// to "EA" or "EB" before the length check, so the change stays even if the key is then
		/// refused.
		/// </summary>
		private void buttonWdE2_Click(object sender, RoutedEventArgs e)
		{
			if (!Bpu.Sp.IsOpen)
			{
				MessageBox.Show("ПОРТ ЗАКРЫТ");
			}
			else
			{
				if (this.comboBoxKeyVal.Text == "" || this.comboBoxKeyType.Text == "")
				{
					MessageBox.Show("Поле типа или значения ключа не заполнено");
				}
				else
				{
					if (this.comboBoxKeyType.Text == "A" || this.comboBoxKeyType.Text == "B")
					{
						this.comboBoxKeyType.Text = "E" + this.comboBoxKeyType.Text;
					}
					byte[] command = new byte[] { 0x1B, 0x18 };
					string key = this.comboBoxKeyVal.Text;
					if (key == "" || key.Length != 6)
					{
						MessageBox.Show("Длина ключа должна быть = 6 ");
					}
					else
					{
						Bpu.f_waitSt = true;
						// The value "FFFFFF" is not sent as text. The type text is followed by six
						// 0xFF bytes from trans_key. Any other key goes out as the type followed
						// by the key text, for example "EA123456".
						if (key == "FFFFFF")
						{
							Bpu.Sp.Write(command, 0, 2);
							Bpu.Sp.Write(this.comboBoxKeyType.Text);
							Bpu.Sp.Write(this.trans_key, 0, 6);
							this.logstr = "Запись ключа  1B 18 " + this.comboBoxKeyType.Text + "FFFFFF";
							Log.DPC(this.logstr);
						}
						else
						{
							key = this.comboBoxKeyType.Text + key;
							Bpu.Sp.Write(command, 0, 2);
							Bpu.Sp.Write(key);
							this.logstr = "Запись ключа  1B 18 " + key;
							Log.DPC(this.logstr);
						}
						if (!this.WaitAnswer(10))
						{
							Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
							MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
						}
						else
						{
							this.textBox1.Text = this.textBox1.Text + '\n' + Bpu.InpStrHex;
							int status = Bpu.InpBuf[2];
							// Status 0 confirms the write, 128 reports a format error and 241 a
							// reader fault. Any other value shows nothing.
							if (status != 0)
							{
								if (status != 128)
								{
									if (status == 241)
									{
										Log.DPC("считыватель неработоспособен");
										MessageBox.Show("считыватель неработоспособен");
									}
								}
								else
								{
									Log.DPC("Ошибка спецификации команды " + this.logstr);
									MessageBox.Show("Ошибка спецификации команды\n " + this.logstr);
								}
							}
							else
							{
								Log.DPC("Ключ записан");
								MessageBox.Show("Ключ записан");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Selects a key with 1B 15. For types A and B a six-character value is required, and new
		/// values are added to the combo, saveKeys and keys.txt. For any other type, such as EA, EB
		/// or T, only the type text is sent.
		/// </summary>
		private void buttonKeySet_Click(object sender, RoutedEventArgs e)
		{
			if (!Bpu.Sp.IsOpen)
			{
				MessageBox.Show("ПОРТ ЗАКРЫТ");
			}
			else
			{
				if (this.comboBoxKeyType.Text == "")
				{
					MessageBox.Show("Поле типа ключа не заполнено");
				}
				else
				{
					byte[] command = new byte[] { 0x1B, 0x15 };
					string key = "";
					if (this.comboBoxKeyType.Text == "A" || this.comboBoxKeyType.Text == "B")
					{
						if (this.comboBoxKeyVal.Text == "")
						{
							MessageBox.Show("Поле значения ключа не заполнено");
							return;
						}
						key = this.comboBoxKeyVal.Text;
						if (key.Length != 6)
						{
							MessageBox.Show("Длина ключа должна быть = 6");
							return;
						}
						// Compares against every saved key, so a repeated value is neither added
						// twice nor written back to the file.
						bool known = false;
						foreach (string saved in this.saveKeys)
						{
							if (saved == key)
							{
								known = true;
							}
						}
						if (!known)
						{
							this.comboBoxKeyVal.Items.Add(key);
							Array.Resize(ref this.saveKeys, this.saveKeys.Length + 1);
							this.saveKeys[this.saveKeys.Length - 1] = key;
							File.WriteAllLines(Window1.workParth + "keys.txt", this.saveKeys);
						}
					}
					Bpu.f_waitSt = true;
					key = this.comboBoxKeyType.Text + key;
					// This matches only for A or B with value FFFFFF, because other types send an
					// empty key. In that case six 0xFF bytes replace the text, as in
					// buttonWdE2_Click.
					if (key == this.comboBoxKeyType.Text + "FFFFFF")
					{
						Bpu.Sp.Write(command, 0, 2);
						Bpu.Sp.Write(this.comboBoxKeyType.Text);
						Bpu.Sp.Write(this.trans_key, 0, 6);
						this.logstr = "Установка ключа  1B 15 " + this.comboBoxKeyType.Text + "FFFFFF";
						Log.DPC(this.logstr);
					}
					else
					{
						Bpu.Sp.Write(command, 0, 2);
						Bpu.Sp.Write(key);
						this.logstr = "Установка ключа  1B 15 " + key;
						Log.DPC(this.logstr);
					}
					if (!this.WaitAnswer(10))
					{
						Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
						MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
					}
					else
					{
						this.textBox1.Text = this.textBox1.Text + '\n' + Bpu.InpStrHex;
						int status = Bpu.InpBuf[2];
						// Status 1 means the requested key is not in the device memory. It is
						// checked alongside 0, 128 and 241.
						if (status != 0)
						{
							if (status != 1)
							{
								if (status != 128)
								{
									if (status == 241)
									{
										Log.DPC("считыватель неработоспособен");
										MessageBox.Show("считыватель неработоспособен");
									}
								}
								else
								{
									Log.DPC("Ошибка спецификации команды " + this.logstr);
									MessageBox.Show("Ошибка спецификации команды\n " + this.logstr);
								}
							}
							else
							{
								Log.DPC("Ключ в памяти отсутствует ");
								MessageBox.Show("Ключ в памяти отсутствует");
							}
						}
						else
						{
							// On success the reply text is shown as the key value, unless
							// InpBuf[3] is 255. Then the combo is left unchanged and the local
							// variable is only set to "FFFFFF".
							key = Bpu.InpStr;
							Log.DPC("Ключ установлен");
							MessageBox.Show("Ключ установлен");
							if (Bpu.InpBuf[3] == 255)
							{
								key = "FFFFFF";
							}
							else
							{
								this.comboBoxKeyVal.Text = key;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Stops the lamp timer and clears the mode flag that Window_Loaded set.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{
			this.timer3.Stop();
			Bpu.f_rfidMode = false;
		}

		private void checkBoxLock_Checked(object sender, RoutedEventArgs e)
		{
		}

		private void comboBoxRDFrom_DropDownClosed(object sender, EventArgs e)
		{
		}

		private void comboBoxRDTo_DropDownClosed(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// The group hover handlers show help text in textBlock2 on enter and clear it on leave.
		/// </summary>
		private void groupBoxRd_MouseEnter(object sender, MouseEventArgs e)
		{
			this.textBlock2.Text = "ЧТЕНИЕ ПРОИЗВОДИТСЯ НАЧИНАЯ С БЛОКА №0 НАЧАЛЬНОГО СЕКТОРА БСК \n ЛИБО ДО КОНЦА БЛОКА №2 КОНЕЧНОГО СЕКТОРА БСК, ЛИБО ДО СИМВОЛА 0х03 (ETX)";
		}

		private void groupBoxRd_MouseLeave(object sender, MouseEventArgs e)
		{
			this.textBlock2.Text = "";
		}

		/// <summary>
		/// Reads with the three-byte frame 1B 16 35, which takes no range. The message box reports
		/// the length minus 5, while the log records the full reply length.
		/// </summary>
		private void button1_Click_1(object sender, RoutedEventArgs e)
		{
			if (!Bpu.Sp.IsOpen)
			{
				MessageBox.Show("ПОРТ ЗАКРЫТ");
			}
			else
			{
				Log.DPC(" Чтение ТТ 1B 16 35");
				Bpu.f_waitSt = true;
				byte[] command = new byte[] { 0x1B, 0x16, 0x35 };
				Bpu.Sp.Write(command, 0, 3);
				if (!this.WaitAnswer(10))
				{
					Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
					MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
				}
				else
				{
					this.BufByte = new byte[Bpu.BufByte.Length];
					this.InpBuf = new int[Bpu.InpBuf.Length];
					Array.Copy(Bpu.BufByte, this.BufByte, Bpu.BufByte.Length);
					Array.Copy(Bpu.InpBuf, this.InpBuf, Bpu.InpBuf.Length);
					this.InpStr = Bpu.InpStr;
					this.InpStrHex = Bpu.InpStrHex;
					this.textBox1.Text = this.textBox1.Text + '\n' + this.InpStrHex;
					int status = Bpu.InpBuf[2];
					if (status <= 128)
					{
						if (status == 0)
						{
							MessageBox.Show("Прочитано " + (this.BufByte.Length - 5).ToString() + " Байт");
							Log.DPC("Прочитано " + this.BufByte.Length.ToString() + " Байт");
							if (this.checkBoxRdFile.IsChecked == true)
							{
								// This file receives the reply without its first 3 bytes, unlike
								// the 5 dropped by the range read.
								byte[] data = new byte[this.BufByte.Length - 3];
								Array.Copy(this.BufByte, 3, data, 0, this.BufByte.Length - 3);
								File.WriteAllBytes(this.rdFileName, data);
							}
						}
						else if (status == 128)
						{
							Log.DPC("Ошибка спецификации команды " + this.logstr);
							MessageBox.Show("Ошибка спецификации команды\n " + this.logstr);
						}
					}
					else if (status != 241)
					{
						switch (status)
						{
						case 242:
							Log.DPC("БСК не найдена");
							MessageBox.Show("БСК не найдена");
							break;
						case 243:
							Log.DPC("найдена неспецифицированная БСК");
							MessageBox.Show("найдена неспецифицированная БСК");
							break;
						case 244:
							Log.DPC("найдено более одной БСК ");
							MessageBox.Show("найдено более одной БСК ");
							break;
						case 245:
							Log.DPC("Ошибка доступа ");
							MessageBox.Show("Ошибка доступа");
							break;
						case 246:
							Log.DPC("Ошибка чтения ");
							MessageBox.Show("Ошибка чтения");
							break;
						}
					}
					else
					{
						Log.DPC("считыватель неработоспособен");
						MessageBox.Show("считыватель неработоспособен");
					}
				}
			}
		}

		private void groupBoxWd_MouseEnter(object sender, MouseEventArgs e)
		{
			this.textBlock2.Text = "ЗАПИСЬ ПРОИЗВОДИТСЯ НАЧИНАЯ С БЛОКА №0 НАЧАЛЬНОГО СЕКТОРА БСК \n При установке защиты используются ключи 'EА' и 'EВ' из памяти БПУ ";
		}

		private void groupBoxWd_MouseLeave(object sender, MouseEventArgs e)
		{
			this.textBlock2.Text = "";
		}

		private void groupBoxKeys_MouseEnter(object sender, MouseEventArgs e)
		{
			this.textBlock2.Text = "Для аутентификации выбрать тип ключа и его значение, затем нажать <Установить ключ>.\nКлючи сохраняются в памяти БПУ для аутентификации и для установки защиты. Для сохранения выбрать соответствующий тип, его значение, затем нажать <Записать в память БПУ>. Далее их можно загрузить, выбрав тип 'ЕА' или 'ЕВ'  ";
		}

		private void groupBoxKeys_MouseLeave(object sender, MouseEventArgs e)
		{
			this.textBlock2.Text = "";
		}

		/// <summary>
		/// Only types A and B keep a typed value. Type "T" also disables the value box, because
		/// buttonKeySet_Click sends no value for it.
		/// </summary>
		private void comboBoxKeyType_DropDownClosed(object sender, EventArgs e)
		{
			if (this.comboBoxKeyType.Text != "A" && this.comboBoxKeyType.Text != "B")
			{
				this.comboBoxKeyVal.Text = "";
			}
			if (this.comboBoxKeyType.Text == "T")
			{
				this.comboBoxKeyVal.IsEnabled = false;
			}
			else
			{
				this.comboBoxKeyVal.IsEnabled = true;
			}
		}

		/// <summary>
		/// Searches for a card with CmdFindRF and waits up to 30 seconds. butRD is disabled first
		/// and re-enabled only when the status is 0, so a failed search blocks reads until the next
		/// successful one.
		/// </summary>
		private void FindeRFID()
		{
			this.f_mfound = true;
			this.butRD.IsEnabled = false;
			this.textBoxUid.Text = "";
			this.textBoxType.Text = "";
			if (!Bpu.Sp.IsOpen)
			{
				MessageBox.Show("ПОРТ ЗАКРЫТ");
			}
			else
			{
				Log.DPC("1B 14 -- Поиск БСК");
				Bpu.f_waitSt = true;
				Bpu.Sp.Write(this.CmdFindRF, 0, 2);
				if (!this.WaitAnswer(30))
				{
					Log.DPC("ПРИНТЕР НЕ ОТВЕЧАЕТ");
					MessageBox.Show("ПРИНТЕР НЕ ОТВЕЧАЕТ");
				}
				else
				{
					this.BufByte = new byte[Bpu.BufByte.Length];
					this.InpBuf = new int[Bpu.InpBuf.Length];
					Array.Copy(Bpu.BufByte, this.BufByte, Bpu.BufByte.Length);
					Array.Copy(Bpu.InpBuf, this.InpBuf, Bpu.InpBuf.Length);
					this.InpStr = Bpu.InpStr;
					this.InpStrHex = Bpu.InpStrHex;
					int status = this.InpBuf[2];
					if (status != 0)
					{
						switch (status)
						{
						case 241:
							Log.DPC("считыватель неработоспособен");
							MessageBox.Show("считыватель неработоспособен");
							break;
						case 242:
							Log.DPC("БСК не найдена");
							MessageBox.Show("БСК не найдена");
							break;
						case 243:
							Log.DPC("найдена неспецифицированная БСК");
							MessageBox.Show("найдена неспецифицированная БСК");
							break;
						case 244:
							Log.DPC("найдено более одной БСК ");
							MessageBox.Show("найдено более одной БСК ");
							break;
						}
					}
					else
					{
						this.butRD.IsEnabled = true;
						this.butWd.IsEnabled = true;
						string typeName = "";
						// Byte 3 of the reply selects the type: 49 gives typeRF 1 with sectors
						// 00–15 and 752 writable bytes; 50 gives typeRF 2 with sectors 04–15, 48
						// bytes and the key group disabled; 52 gives typeRF 4 with sectors 00–39
						// and 752 bytes. Any other value leaves typeRF and the lists as they were,
						// but the read and write buttons are still enabled.
						switch (this.InpBuf[3])
						{
						case 49:
						{
							typeName = "MIFARE 1K";
							MessageBox.Show("НАЙДЕНА БСК \nMIFARE 1K");
							this.typeRF = 1;
							this.comboBoxRDFrom.Items.Clear();
							this.comboBoxRDTo.Items.Clear();
							this.comboBoxWdFrom.Items.Clear();
							for (int i = 0; i < 16; i++)
							{
								// Numbers are zero-padded to two characters because these strings
								// go straight into the read and write frames. For example, 7
								// becomes "07".
								string item = i.ToString();
								if (item.Length == 1)
								{
									item = "0" + item;
								}
								this.comboBoxRDFrom.Items.Add(item);
								this.comboBoxRDTo.Items.Add(item);
								this.comboBoxWdFrom.Items.Add(item);
							}
							this.comboBoxRDFrom.Text = "00";
							this.comboBoxRDTo.Text = "15";
							this.comboBoxWdFrom.Text = "00";
							this.maxByteWd = 752;
							this.AdrFrom = "00";
							this.AdrTo = "15";
							this.groupBoxKeys.IsEnabled = true;
							this.groupBoxRd.IsEnabled = true;
							this.groupBoxWd.IsEnabled = true;
							break;
						}
						case 50:
						{
							typeName = "MIFARE Ultralight";
							MessageBox.Show("НАЙДЕНА БСК \nMIFARE Ultralight");
							this.typeRF = 2;
							this.comboBoxRDFrom.Items.Clear();
							this.comboBoxRDTo.Items.Clear();
							this.comboBoxWdFrom.Items.Clear();
							for (int j = 4; j < 16; j++)
							{
								string item = j.ToString();
								if (item.Length == 1)
								{
									item = "0" + item;
								}
								this.comboBoxRDFrom.Items.Add(item);
								this.comboBoxRDTo.Items.Add(item);
								this.comboBoxWdFrom.Items.Add(item);
							}
							this.comboBoxRDFrom.Text = "04";
							this.comboBoxRDTo.Text = "15";
							this.comboBoxWdFrom.Text = "04";
							this.maxByteWd = 48;
							this.AdrFrom = "04";
							this.AdrTo = "15";
							this.groupBoxKeys.IsEnabled = false;
							this.groupBoxRd.IsEnabled = true;
							this.groupBoxWd.IsEnabled = true;
							break;
						}
						case 52:
						{
							typeName = "MIFARE 4K";
							MessageBox.Show("НАЙДЕНА БСК \nMIFARE 4K ");
							this.typeRF = 4;
							this.groupBoxKeys.Visibility = Visibility.Visible;
							this.comboBoxRDFrom.Items.Clear();
							this.comboBoxRDTo.Items.Clear();
							this.comboBoxWdFrom.Items.Clear();
							for (int k = 0; k < 40; k++)
							{
								string item = k.ToString();
								if (item.Length == 1)
								{
									item = "0" + item;
								}
								this.comboBoxRDFrom.Items.Add(item);
								this.comboBoxRDTo.Items.Add(item);
								this.comboBoxWdFrom.Items.Add(item);
							}
							this.comboBoxRDFrom.Text = "00";
							this.comboBoxRDTo.Text = "39";
							this.comboBoxWdFrom.Text = "00";
							this.maxByteWd = 752;
							this.AdrFrom = "00";
							this.AdrTo = "39";
							this.groupBoxKeys.IsEnabled = true;
							this.groupBoxRd.IsEnabled = true;
							this.groupBoxWd.IsEnabled = true;
							break;
						}
						}
						this.textBoxType.Text = typeName;
						Log.DPC(typeName);
						// The text after the first 12 characters of the hex reply is shown as the
						// card's identifier.
						string uid = this.InpStrHex.Remove(0, 12);
						this.textBoxUid.Text = uid;
					}
				}
			}
		}

		private void button4_Click_1(object sender, RoutedEventArgs e)
		{
			this.textBoxWd.Text = "";
		}

		/// <summary>
		/// Builds a hex string with a leading space before every byte. For example, {0x0A, 0xFF}
		/// gives " 0A FF", and an empty array gives "".
		/// </summary>
		private string convToStrX2(byte[] ConvBuf)
		{
			string result = "";
			for (int i = 0; i < ConvBuf.Length; i++)
			{
				result = result + " " + ConvBuf[i].ToString("X2");
			}
			return result;
		}

		/// <summary>
		/// Splits the sector text into lines and parses each space-separated hex pair back into a
		/// byte. It then appends the line followed by its Windows-1251 text to textBox1. Bytes
		/// below 32 are replaced by 46, so control codes do not break the display.
		/// </summary>
		private void logToAscii(string sectorStr)
		{
			string[] blocks = sectorStr.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < blocks.Length; i++)
			{
				string[] hexBytes = blocks[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				byte[] block = new byte[hexBytes.Length];
				for (int j = 0; j < hexBytes.Length; j++)
				{
					block[j] = Convert.ToByte(hexBytes[j], 16);
					if (block[j] < 32)
					{
						block[j] = 46;
					}
				}
				this.textBox1.Text = this.textBox1.Text + blocks[i].Trim() + "  " + this.win1251.GetString(block) + "\n";
			}
		}

		/// <summary>
		/// Shared by the write path, which encodes typed text, and the dump view, which decodes
		/// bytes, so the data round-trips with the same code page.
		/// </summary>
		private Encoding win1251 = Encoding.GetEncoding("windows-1251");

		/// <summary>
		/// Folder for keys.txt and the starting folder of the file dialogs. The constructor creates
		/// it.
		/// </summary>
		public static string workParth = "C:\\IXVEMEX_RF\\";

		private DispatcherTimer timer3 = new DispatcherTimer();

		public static string SPN;

		public static string SPB;

		/// <summary>
		/// Holds 0 until FindeRFID recognizes a card, then 1, 2 or 4. This value is sent as the
		/// type character in read and write frames.
		/// </summary>
		private int typeRF;

		private int maxByteWd;

		private int maxByteRd;

		private int[] InpBuf;

		private byte[] BufByte;

		private string InpStrHex;

		private string InpStr;

		private string logstr = "";

		/// <summary>
		/// Six 0xFF bytes sent in place of the text "FFFFFF" by both key handlers.
		/// </summary>
		private byte[] trans_key = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

		private string rdFileName = "";

		private string wdFileName = "";

		/// <summary>
		/// Protection flag text put into the write frame: "0" without a lock, "2" with a lock for
		/// types 1 and 4.
		/// </summary>
		private string Zstr = "0";

		private OpenFileDialog openFileDialog1 = new OpenFileDialog();

		/// <summary>
		/// Sector numbers as two-digit text, sent unchanged inside the read frame and restored into
		/// the combos by checkBoxRd_Checked.
		/// </summary>
		private string AdrFrom;

		private string AdrTo;

		/// <summary>
		/// Mirror of keys.txt. Window_Loaded sets it, and buttonKeySet_Click extends it and
		/// rewrites the file.
		/// </summary>
		private string[] saveKeys;

		private byte[] CmdFindRF = new byte[] { 0x1B, 0x14 };

		private byte[] CmdRdSt = new byte[] { 0x1B, 0x12 };

		private byte[] CmdFindPort = new byte[] { 0x1B, 0x16, 0x7E };

		private byte[] CmdProp = new byte[] { 0x1B, 0x16, 0x7D };

		private byte[,] sectorsByte = new byte[16, 48];

		/// <summary>
		/// Indexed by sector number, so its 40 slots cover the highest sector, 39, offered for type
		/// 4.
		/// </summary>
		private string[] sectorsStr = new string[40];

		private bool f_mfound;
	}
}
