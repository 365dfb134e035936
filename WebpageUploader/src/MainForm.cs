/*
 * Uploads a folder of webpage files to a device over the connection described by
 * Communication.cnf. The folder comes either from the first command-line argument, which hides the
 * file-picking panel and starts the upload at once, or from Browse and UPLOAD. A worker thread
 * runs download: prepareFile packs the files listed in webpage.inf into webpage.mcw, the port is
 * opened, downloadDevice checks the device name against webpage.inf, and downloadFile sends
 * webpage.mcw in numbered frames. The worker touches controls only through the delegate fields and
 * Invoke, and closing, cancelling or most message boxes abort the thread and close the connection.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;

namespace WebpageUploader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Filled by downloadDevice from the device's reply and compared with the first line of
        /// webpage.inf.
        /// </summary>
        private String deviceName;
        #region Delegates
        /// <summary>
        /// Each delegate below wraps one UI update so the worker thread can run it on the UI thread
        /// through Invoke, since WinForms controls must only be touched by the thread that created
        /// them.
        /// </summary>
        private delegate void UpdateLog(String text);
        UpdateLog updateLogInvoke;
        private delegate void UpdateLogBelt(String text);
        UpdateLogBelt updateLogBeltInvoke;
        private delegate void SetLabel(String text);
        SetLabel setLabelInvoke;
        private delegate void ShowProgress(Int32 p);
        ShowProgress showProgressInvoke;
        private delegate void ShowMessage(String text, String name, MessageBoxButtons mbb, MessageBoxIcon mbi);
        ShowMessage showMessageInvoke;
        #endregion Delegates

        System.Threading.Thread thread;

        /// <summary>
        /// Wires the delegates before anything else, because buttonUpdate_Click may be called from
        /// here and the worker thread needs them at once.
        /// </summary>
        public MainForm(String[] args)
        {
            InitializeComponent();
            updateLogInvoke = new UpdateLog(printLog);
            updateLogBeltInvoke = new UpdateLogBelt(printLogBelt);
            setLabelInvoke = new SetLabel(setLabel);
            showProgressInvoke = new ShowProgress(showProgress);
            showMessageInvoke = new ShowMessage(showMessage);
            if (args != null && args.Length > 0)
            {
                     textBoxPath.Text = args[0];
                     // Strips a leading and a trailing quote and then ensures a trailing
                     // backslash, so a path given as "C:\web" ends up as C:\web\ and file names
                     // can be appended directly.
                     if (textBoxPath.Text[0] == '"') textBoxPath.Text = textBoxPath.Text.Substring(1);
                     if (textBoxPath.Text[textBoxPath.Text.Length - 1] == '"') textBoxPath.Text = textBoxPath.Text.Substring(0, textBoxPath.Text.Length - 1);
                     if(textBoxPath.Text[textBoxPath.Text.Length-1] != '\\') textBoxPath.Text += '\\';
            }
            if (textBoxPath.Text == "")
            {
                // Height includes the window frame while the panels fill the client area, so 30
                // extra pixels are added on top of the visible panels.
                this.Height = panelManual.Height + panelUpdate.Height + 30;
            }
            else
            {
                // In command-line mode only the progress panel is shown and the upload starts
                // before the form is displayed; download waits for the form to be created before
                // using Invoke.
                panelManual.Visible = false;
                this.Height = panelUpdate.Height + 30;
                buttonUpdate_Click(null, null);
            }
        }

        /// <summary>
        /// Also called directly by buttonCancel_Click and showMessage with null arguments to stop
        /// the worker and release the connection before the form is disposed.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (thread != null && thread.IsAlive) thread.Abort();
            Communication.Connection.Close();
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.Description = "Please choose application files directory";
            // Starts the dialog in the current directory; the chosen path gets a trailing
            // backslash for the same reason as a command-line path.
            folderBrowserDialog.SelectedPath = System.Environment.CurrentDirectory;
            if (folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
            {
                textBoxPath.Text = folderBrowserDialog.SelectedPath + "\\";
            }
            folderBrowserDialog.Dispose();
        }

        #region Threads&Delegates

        /// <summary>
        /// Appends text and moves the caret to the last character so the multiline box scrolls to
        /// the newest entry.
        /// </summary>
        private void printLog(String text)
        {
            textBoxLog.Text += text;
            textBoxLog.Select(textBoxLog.Text.Length - 1, 1);
            textBoxLog.ScrollToCaret();
        }

        private void printLogBelt(String text)
        {
            labelLog.Text = text;
        }

        private void setLabel(String text)
        {
            label.Text = text;
        }

        private void showProgress(int p)
        {
            progressBar.Value = p;
        }

        /// <summary>
        /// Holds the answer of the latest message box shown by showMessage.
        /// </summary>
        DialogResult dialogResult;
        /// <summary>
        /// Shows a message box on the UI thread and decides whether the form closes afterwards. It
        /// closes when a Yes/No question is not answered Yes in command-line mode, for any
        /// non-Yes/No box in command-line mode, and for any Asterisk icon;
        /// MessageBoxIcon.Information has the same value as Asterisk, so the final success message
        /// closes the form even in manual mode.
        /// </summary>
        private void showMessage(String text, String name, MessageBoxButtons mbb, MessageBoxIcon mbi)
        {
            labelLog.Text = "";
            dialogResult = MessageBox.Show(this, text, name, mbb, mbi);
            if ((mbb == MessageBoxButtons.YesNo && dialogResult != DialogResult.Yes && !panelManual.Visible) ||
                    mbi == MessageBoxIcon.Asterisk || (mbb != MessageBoxButtons.YesNo && !panelManual.Visible))
            {
                MainForm_FormClosing(null, null);
                this.Dispose(true);
            }
        }
        #endregion Threads&Delegates

        /// <summary>
        /// Reloads the configuration on every click so changes made in the settings program are
        /// picked up; a configuration that can't be read disposes the form instead of starting the
        /// worker.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            textBoxLog.Text = "";
            try
            {
                Communication.Configuration.readConfiguration(Application.StartupPath + "\\Communication.cnf");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Dispose(true);
                return;
            }
            // The upload runs on its own thread so the form stays responsive and the Cancel button
            // can abort it.
            System.Threading.ThreadStart ts = new System.Threading.ThreadStart(download);
            thread = new System.Threading.Thread(ts);
            thread.Start();
        }

        #region Com
        /// <summary>
        /// Sends a file in frames of device address, command 0x4a, a 4-byte little-endian index and
        /// up to 256 data bytes. Returns 0 on success, 1 for an empty file, 2 if the file can't be
        /// opened and 5 after three failed passes.
        /// </summary>
        private Byte downloadFile(String file)
        {
            Int32 i = 0;
            Byte r = 0;
            do
            {
                FileStream fs = null;
                FileInfo fi;
                try
                {
                    fs = new FileStream(file, FileMode.Open);
                    fi = new FileInfo(file);
                }
                catch (Exception ex)
                {
                    if (fs != null) fs.Close();
                    return 2;
                }
                if (fi.Length == 0) { fs.Close(); return 1; }
                byte[] buf = new byte[2048];
                byte[] frame = new byte[2048];

                Int32 l = 0;
                UInt32 index = 0;
                Int32 j = 0;
                // The index grows by 0x100 per frame, so it is the byte offset of the chunk: the
                // third frame carries index 0x200 and the low byte of index >> 8 is 2.
                while (l < fi.Length)
                {
                    frame[0] = Communication.Configuration.Current.DeviceAddr;
                    frame[1] = 0x4a;

                    frame[2] = (byte)index;
                    frame[3] = (byte)(index >> 8);
                    frame[4] = (byte)(index >> 16);
                    frame[5] = (byte)(index >> 24);

                    Int32 c = fs.Read(frame, 6, 256);
                    Int32 cnt = 6 + c;

                    l += c;
                    j = 0;
                    Int32 rl;
                    // Each frame is tried up to three times; a reply is accepted if its tag r is 0
                    // or matches the chunk number, it is 6 bytes long and echoes 0x4a. Success
                    // sets j to 0, which ends the loop through its condition.
                    do
                    {
                        Communication.Connection.Send(frame, cnt, (byte)(index >> 8));
                        r = 0;
                        rl = Communication.Connection.Receive(ref buf, ref r);
                        if (r == 0 || r == (Byte)(index >> 8))
                        {
                            if (rl == 6 && buf[1] == 0x4a)
                            {
                                j = 0;
                                continue;
                            }
                        }
                        j++;
                    } while (j > 0 && j < 3);
                    // Three failed tries abandon this pass; the outer loop reopens the file and
                    // resends it from the start, for up to three passes.
                    if (j >= 3)
                    {
                        i++;
                        break;
                    }
                    index += 0x100;

                    // Progress is the share of bytes sent, so 512 of 1024 bytes shows 50.
                    Invoke(showProgressInvoke, new Object[] { (Int32)((Double)l * 100 / fi.Length) });
                }
                fs.Close();
                // Only a pass that sent every byte without exhausting retries clears i and ends
                // the outer loop.
                if (l == fi.Length && j < 3) i = 0;
            } while (i > 0 && i < 3);
            if (i >= 3) return 5;
            return 0;
        }

        Byte toBCD(Byte val)
        {
            Byte val1 = (Byte)((val / 10) << 4);
            val1 |= (Byte)(val % 10);
            return val1;
        }

        /// <summary>
        /// Asks the device to identify itself, checks that it matches the webpage files and then
        /// uploads webpage.mcw. Returns true on success; every failure has already been reported
        /// through showMessage.
        /// </summary>
        private Boolean downloadDevice()
        {
            byte[] rec = new byte[2048];
            Int32 i = 0;

            rec[0] = Communication.Configuration.Current.DeviceAddr;
            rec[1] = 0x11;

            // Sends the two-byte request up to three times and accepts only an 18-byte reply that
            // echoes the device address with a second byte of at most 0x80.
            do
            {
                Communication.Connection.Send(rec, 2, 0);
                Byte r = 0;
                Int32 ri = Communication.Connection.Receive(ref rec, ref r);
                if (ri != 18 || rec[0] != Communication.Configuration.Current.DeviceAddr
                    || rec[1] > 0x80)
                {
                    i++;
                    continue;
                }
                i = 0;
            } while (i > 0 && i < 3);
            if (i > 0)
            {
                // In BACnet/IP mode the connection stays open because download may go on to the
                // next marked device and closes it itself.
                if (Communication.Configuration.Current.ComMode != Communication.ComModeType.BACnetIP) Communication.Connection.Close();
                Invoke(showMessageInvoke, new Object[] { "Can't connect to device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); return false;
            }
            deviceName = "";
            // The name is read from reply bytes 7 to 17, at most 11 characters, ending early at a
            // 0 or 0xFF byte.
            for (Int32 k = 0; k < 11; k++)
            {
                if (rec[7 + k] == 0 || rec[7 + k] == 0xff) break;
                deviceName += (Char)rec[7 + k];
            }
            if (deviceName.Length == 0)
            {
                Invoke(showMessageInvoke, new Object[] { "Device name is empty.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); return false;
            }
            try
            {
                String s = "";
                try
                {
                    StreamReader sr = new StreamReader(textBoxPath.Text + "webpage.inf");
                    String line = sr.ReadLine();
                    sr.Close();
                    for (Int32 j = 0; j < line.Length; j++)
                        s += line[j];
                }
                catch (Exception ex)
                {
                    Invoke(showMessageInvoke, new Object[] { "Can't find webpage.inf file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); return false;
                }
                // Only the first five characters of the device name and of the first line of
                // webpage.inf must match, so a device name shorter than five characters is always
                // rejected.
                if (deviceName.Length < 5 || s.Length < 5 || deviceName.Substring(0, 5) != s.Substring(0, 5))
                {
                    Invoke(showMessageInvoke, new Object[] { "Connected device is different then webpage files!\n\rConnected device name: " + deviceName + "\n\r\n\ror \"webpage.inf\" file is missing.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); return false;
                }
                Invoke(updateLogBeltInvoke, new Object[] { "Connected to " + deviceName });
                Invoke(updateLogInvoke, new Object[] { "Connected to " + deviceName + "\r\n" });

                // Devices whose name starts with ELP07, ELP09 or ELP10 keep the current interval,
                // as does Passive mode; all others get an interval of 5.
                if (deviceName.Substring(0, 5) != "ELP07" && deviceName.Substring(0, 5) != "ELP09" && deviceName.Substring(0, 5) != "ELP10"
                    && Communication.Configuration.Current.ComMode != Communication.ComModeType.Passive)
                    Communication.Connection.SetInterval(5);

                Invoke(showProgressInvoke, new Object[] { 0 });

                Invoke(setLabelInvoke, new Object[] { "Webpage uploading..." });
                Invoke(updateLogInvoke, new Object[] { "Webpage uploading...\r\n" });

                // A result of 1, an empty webpage.mcw, shows no message and counts as success
                // because only results above 1 return false.
                switch (i = downloadFile(textBoxPath.Text + "webpage.mcw"))
                {
                    case 2: Invoke(showMessageInvoke, new Object[] { "Can't find webpage.mcw file!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); break;
                    case 3: case 4: Invoke(showMessageInvoke, new Object[] { "Can't set webpage upload mode on device!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); break;
                    case 5: Invoke(showMessageInvoke, new Object[] { "Webpage upload error!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); break;
                }
                if (i > 1) return false;

            }
            catch (Exception ex)
            {
                // A ThreadAbortException comes from Cancel or closing the form, which already tell
                // the user, so it is not reported again.
                if (!(ex is System.Threading.ThreadAbortException))
                    Invoke(showMessageInvoke, new Object[] { ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error });
                return false;
            }
            return true;
        }
        #endregion Com

        #region prepare webpage files

        /// <summary>
        /// Builds webpage.mcw: one byte with the file count, then a 40-byte entry per file of a
        /// zero-padded 32-byte name plus little-endian offset and length, then the file contents in
        /// the same order.
        /// </summary>
        private void prepareFile()
        {
            System.Collections.ArrayList arL = new System.Collections.ArrayList();
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(textBoxPath.Text + "webpage.inf");
                sr.ReadLine();
                // After the skipped first line, webpage.inf is read as pairs of lines, a file name
                // and a 32-digit hex checksum; a missing or short checksum line makes Byte.Parse
                // or Substring throw, which becomes "Can't find inf file".
                while (!sr.EndOfStream)
                {
                    String fileName = sr.ReadLine();
                    Boolean equal = false;
                    try
                    {
                        FileStream flStr = File.OpenRead(textBoxPath.Text + fileName);
                        MD5 md5 = MD5.Create();
                        md5.ComputeHash(flStr);

                        flStr.Close();
                    }
                    catch (Exception ex)
                    {
                    }
                    String checkSum = sr.ReadLine();
                    Byte[] md5arr = new Byte[16];
                    for (Int32 i = 0; i < 16; i++)
                        md5arr[i] = Byte.Parse(checkSum.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                    if (equal == false)
                        arL.Add(fileName);
                }
                sr.Close();
            }
            catch (Exception ex)
            {
                if (sr != null) sr.Close();
                throw new Exception("Can't find inf file");
            }
            FileStream fsw;
            try
            {
                fsw = new FileStream(textBoxPath.Text + "webpage.mcw", FileMode.Create);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            fsw.WriteByte((Byte)arL.Count);
            // Each offset is counted from the start of its own entry. With two files of 100 and 50
            // bytes, entry 0 at byte 1 gets 80 so data starts at 81, and entry 1 at byte 41 gets
            // 80+100-40=140 so its data starts at 181, right after the first file.
            UInt32 off = (UInt32)(arL.Count * 40);
            foreach (String fileName in arL)
            {
                FileInfo fi = null;
                Int64 length;
                try
                {
                    fi = new FileInfo(textBoxPath.Text + fileName);
                    length = fi.Length;
                }
                catch (Exception ex)
                {
                    if (fsw != null) fsw.Close();
                    throw ex;
                }
                Int32 strL = fileName.Length;
                // Names longer than 32 characters are cut to 32, and each character is stored as a
                // single byte.
                if (strL > 32) strL = 32;
                Int32 k = 0;
                for (; k < strL; k++)
                    fsw.WriteByte((Byte)fileName[k]);
                for (; k < 32; k++) fsw.WriteByte(0);
                fsw.WriteByte((Byte)off);
                fsw.WriteByte((Byte)(off >> 8));
                fsw.WriteByte((Byte)(off >> 16));
                fsw.WriteByte((Byte)(off >> 24));

                fsw.WriteByte((Byte)length);
                fsw.WriteByte((Byte)(length >> 8));
                fsw.WriteByte((Byte)(length >> 16));
                fsw.WriteByte((Byte)(length >> 24));
                off += (UInt32)length;
                off -= 40;
            }
            foreach (String fileName in arL)
            {
                FileStream fs = null;
                Int32 bt;
                try
                {
                    fs = new FileStream(textBoxPath.Text + fileName, FileMode.Open, FileAccess.Read);
                    while ((bt = fs.ReadByte()) > -1)
                        fsw.WriteByte((Byte)bt);
                    fs.Close();
                }
                catch (Exception ex)
                {
                    if (fs != null) fs.Close();
                    fsw.Close();
                    throw ex;
                }
            }
            fsw.Close();
        }
        #endregion prepare webpage files

        /// <summary>
        /// Runs on the worker thread: prepares webpage.mcw, opens the port, uploads to one device
        /// or to every marked BACnet/IP device, then closes the connection.
        /// </summary>
        private void download()
        {
            while (!this.Created) ;
            //prepare files & checksum
            try
            {
                // Each step is reported both to the one-line status label and to the log box.
                Invoke(updateLogBeltInvoke, new Object[] {"Prepare downloading file..."});
                Invoke(updateLogInvoke, new Object[] { "Prepare downloading file...\r\n" });
                prepareFile();
            }
            catch (Exception ex)
            {
                Communication.Connection.Close(); Invoke(showMessageInvoke, new Object[] { ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); return;
            }
            #region Try To Open Com
            try
            {
                Invoke(updateLogBeltInvoke, new Object[] { "Try to open communication port..." });
                Invoke(updateLogInvoke, new Object[] { "Try to open communication port...\r\n" });
                if (!Communication.Connection.ComOpen(false))
                    throw new Exception("Can't open communication port");
            }
            catch (Exception ex)
            {
                Communication.Connection.Close(); Invoke(showMessageInvoke, new Object[] { ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error }); return;
            }
            Invoke(updateLogInvoke, new Object[] { "Communication port opened\r\n" });

            #endregion Try To Open Com
            Boolean r = true;
            if(Communication.Configuration.Current.ComMode == Communication.ComModeType.BACnetIP)
            {
                foreach(Communication.DeviceCom device in Communication.Configuration.Current.Devices)
                {
                    if(!device.Marked) continue;
                    Communication.Connection.SetBACnetAddress(device.Address, device.IP);
                    // r is overwritten for each marked device, so the closing message depends only
                    // on the last device's result.
                    r = downloadDevice();
                }
            }
            else
                r = downloadDevice();
            Communication.Connection.Close();


            // Failures were already shown inside downloadDevice, so only success shows a message
            // here.
            if (r) Invoke(showMessageInvoke, new Object[] { "Webpage upload finished.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information });
        }

        /// <summary>
        /// Resizes the window to the visible parts: with both panels and the log shown it is
        /// 142+126+260+30=558.
        /// </summary>
        private void checkBoxShowLogs_CheckedChanged(object sender, EventArgs e)
        {
            textBoxLog.Visible = checkBoxShowLogs.Checked;
            Int32 hp = 0;
            if (panelManual.Visible)
                hp = panelManual.Height;
            Int32 ht = 0;
            if (textBoxLog.Visible)
                ht = textBoxLog.Height;
            this.Height = hp + panelUpdate.Height + ht + 30;
        }

        private void buttonComSet_Click(object sender, EventArgs e)
        {
            try
            {
                // The settings program is expected in the application folder; a failure to start
                // it is shown without closing the form.
                System.Diagnostics.Process.Start(Application.StartupPath + "\\CommunicationSettings.exe");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stops the worker and closes the connection first, so no further frames are sent while
        /// the message is shown.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            MainForm_FormClosing(null, null);
            MessageBox.Show(this, "Webpage uploading canceled", "Message", MessageBoxButtons.OK, MessageBoxIcon.Error);
            this.Dispose(true);
        }
    }
}
