using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using Communication;
using NUnit.Framework;
using WebpageUploader;

namespace Tests
{
    public class UploaderTests : Harness
    {
        /// <summary>
        /// The single message box a good upload ends with; comparing whole lists also proves that
        /// no error box came first.
        /// </summary>
        static readonly String[] finished = { "Information: Webpage upload finished." };

        [Test]
        public void UploadStartedByAQuotedFolderArgument()
        {
            Int32 port = NextPort();
            String image = Device("tcp-listen", "127.0.0.1:" + port);
            Configure(new CurrentConfiguration { Port = port });
            String site = Site("ELP12");
            // Starts true so the assertion fails if the tick never ran; each tick overwrites it,
            // so the last seen state counts.
            Boolean manualShown = true;
            Assert.That(Drive(new[] { "\"" + site + "\"" }, form => manualShown = Get<Panel>(form, "panelManual").Visible), Is.EqualTo(finished));
            Assert.That(manualShown, Is.False);
            // The device wrote each 0x4a block at its offset, so an equal file means every block
            // arrived in order and none was lost or repeated.
            FileAssert.AreEqual(Path.Combine(site, "webpage.mcw"), image);
        }

        /// <summary>
        /// The path typed and UPLOAD pressed, over each link mode.
        /// </summary>
        [TestCase(ComModeType.TCPUDP, TCPUDPModeType.TCP_Client, "tcp-listen")]
        [TestCase(ComModeType.Serial, TCPUDPModeType.TCP_Client, "serial")]
        [TestCase(ComModeType.TCPUDP, TCPUDPModeType.TCP_Server, "tcp-connect")]
        [TestCase(ComModeType.TCPUDP, TCPUDPModeType.UDP, "udp")]
        [TestCase(ComModeType.Passive, TCPUDPModeType.TCP_Client, "tcp-connect")]
        public void UploadFromTheWindow(ComModeType mode, TCPUDPModeType tcpudp, String deviceMode)
        {
            // For Serial the TCPUDPMode is ignored, and so it is for Passive, which ComOpen treats
            // like TCP_Server by listening on Port.
            Int32 port = NextPort();
            CurrentConfiguration configuration = new CurrentConfiguration { ComMode = mode, TCPUDPMode = tcpudp, Port = port, BaudRate = 115200 };
            String where = "127.0.0.1:" + port;
            if (mode == ComModeType.Serial)
            {
                // The PC opens the pty end ttyA and the device opens ttyB, both at 115200 baud.
                configuration.PortName = Cable();
                where = work + "/ttyB:115200";
            }
            // The device starts before the form; in tcp-connect mode it retries every 100 ms until
            // the PC's listener is up.
            String image = Device(deviceMode, where);
            Configure(configuration);
            String site = Site("ELP12");
            Assert.That(Drive(null, Upload(site)), Is.EqualTo(finished));
            FileAssert.AreEqual(Path.Combine(site, "webpage.mcw"), image);
        }

        /// <summary>
        /// A standard Modbus frame with its CRC is a reply; the same with one CRC bit wrong is not.
        /// </summary>
        [Test]
        public void SerialReplyNeedsItsCrc()
        {
            Configuration.Current = new CurrentConfiguration { ComMode = ComModeType.Serial, PortName = Cable(), BaudRate = 115200 };
            Assert.That(Connection.ComOpen(true));
            try
            {
                using (FileStream device = new FileStream(work + "/ttyB", FileMode.Open, FileAccess.Write))
                {
                    Byte[] buf = new Byte[2048];
                    // Starts at 9 so the later assertion shows that Receive set it to 0 on the
                    // serial link.
                    Byte tag = 9;
                    // The last two bytes are the CRC-16 0x0A84 of the first six, low byte first,
                    // so Receive strips them and returns 6.
                    device.Write(new Byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, 0, 8);
                    device.Flush();
                    Assert.That(Connection.Receive(ref buf, ref tag), Is.EqualTo(6));
                    Assert.That(buf.Take(6), Is.EqualTo(new Byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }));
                    Assert.That(tag, Is.EqualTo(0));
                    // 0x0B instead of 0x0A flips one CRC bit; Receive reads until 50 ms of
                    // silence, the check fails and it returns 0.
                    device.Write(new Byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0B }, 0, 8);
                    device.Flush();
                    Assert.That(Connection.Receive(ref buf, ref tag), Is.EqualTo(0));
                }
            }
            finally
            {
                // The serial port is static state in Connection and would stay open into later
                // tests otherwise.
                Connection.Close();
            }
        }

        /// <summary>
        /// A marked device that doesn't answer, first, leaves the link open for the others.
        /// </summary>
        [Test]
        public void BACnetUploadsToEachMarkedDevice()
        {
            String[] images =
            {
                Device("bacnet", "127.0.0.2:5"), Device("bacnet", "127.0.0.3:6"), Device("bacnet", "127.0.0.4:7")
            };
            CurrentConfiguration configuration = new CurrentConfiguration { ComMode = ComModeType.BACnetIP, Network = 12 };
            configuration.Devices.Add(new DeviceCom { Marked = true, Address = 8, IP = "127.0.0.5" });
            configuration.Devices.Add(new DeviceCom { Marked = true, Address = 5, IP = "127.0.0.2" });
            configuration.Devices.Add(new DeviceCom { Marked = true, Address = 6, IP = "127.0.0.3" });
            configuration.Devices.Add(new DeviceCom { Marked = false, Address = 7, IP = "127.0.0.4" });
            Configure(configuration);
            String site = Site("ELP12");
            Assert.That(Drive(null, Upload(site)), Is.EqualTo(new[] { "Error: Can't connect to device!" }.Concat(finished)));
            FileAssert.AreEqual(Path.Combine(site, "webpage.mcw"), images[0]);
            FileAssert.AreEqual(Path.Combine(site, "webpage.mcw"), images[1]);
            // Device 7 is unmarked, so no frame with offset 0 ever reaches it and its image file
            // is never created.
            FileAssert.DoesNotExist(images[2]);
        }

        /// <summary>
        /// Two files of 100 and 50 bytes, the second with a name longer than 32 characters.
        /// </summary>
        [Test]
        public void ImageLayout()
        {
            String longName = new String('n', 40);
            Byte[] a = Enumerable.Repeat((Byte)'a', 100).ToArray(), b = Enumerable.Repeat((Byte)'b', 50).ToArray();
            File.WriteAllBytes(Path.Combine(work, "a.htm"), a);
            File.WriteAllBytes(Path.Combine(work, longName), b);
            // The hashes are dummy strings of zeros and f, and prepareFile still builds the image
            // from them.
            File.WriteAllText(Path.Combine(work, "webpage.inf"), "ELP12\r\na.htm\r\n" + new String('0', 32) + "\r\n" + longName + "\r\n" + new String('f', 32) + "\r\n");
            using (MainForm form = new MainForm(null))
            {
                // A trailing backslash, as Browse gives it; prepareFile takes its folder from this
                // text box.
                Get<TextBox>(form, "textBoxPath").Text = work + "\\";
                typeof(MainForm).GetMethod("prepareFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            }
            // The count, then per file 32 name bytes, the offset from its header and the length,
            // then the data.
            MemoryStream expected = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(expected);
            // Each entry is 40 bytes: 32 name bytes, then a little-endian offset and length.
            // BinaryWriter writes these ASCII chars one byte each.
            writer.Write((Byte)2);
            writer.Write("a.htm".PadRight(32, '\0').ToCharArray());
            // The offset is counted from the entry's own start: a's entry is at byte 1 and its
            // data at 81, so 80.
            writer.Write(80u);
            writer.Write(100u);
            writer.Write(longName.Substring(0, 32).ToCharArray());
            // b's entry is at byte 41 and its data at 81 + 100 = 181, so 140; the 40-character
            // name is cut to 32.
            writer.Write(140u);
            writer.Write(50u);
            writer.Write(a);
            writer.Write(b);
            Assert.That(File.ReadAllBytes(Path.Combine(work, "webpage.mcw")), Is.EqualTo(expected.ToArray()));
        }

        [Test]
        public void ConfigurationWriteReadDelete()
        {
            String file = Path.Combine(work, "Communication.cnf");
            Configuration.Current = new CurrentConfiguration { ComMode = ComModeType.BACnetIP, Port = 6001, Network = 300 };
            Configuration.Current.Devices.Add(new DeviceCom { Marked = true, Address = 9, IP = "127.0.0.9" });
            Configuration.writeConfiguration(file);
            // Cleared so that the values checked next can only have come from the file.
            Configuration.Current = null;
            Configuration.readConfiguration(file);
            Assert.That(Configuration.Current.ComMode, Is.EqualTo(ComModeType.BACnetIP));
            Assert.That(Configuration.Current.Port, Is.EqualTo(6001));
            Assert.That(Configuration.Current.Network, Is.EqualTo(300));
            Assert.That(Configuration.Current.Devices.Single().IP, Is.EqualTo("127.0.0.9"));
            Configuration.deleteConfiguration(file);
            FileAssert.DoesNotExist(file);
            Assert.Throws<FileNotFoundException>(() => Configuration.readConfiguration(file));
            // After a failed read, Current still holds the defaults rather than the last file's
            // values.
            Assert.That(Configuration.Current.Port, Is.EqualTo(new CurrentConfiguration().Port));
            // A file that holds another type is refused before that type is made.
            using (FileStream stream = File.Create(file)) new BinaryFormatter().Serialize(stream, new Hashtable());
            // The file is valid BinaryFormatter data of the wrong type, which readConfiguration
            // refuses with SerializationException.
            Assert.Throws<SerializationException>(() => Configuration.readConfiguration(file));
        }

        [Test]
        public void ShowLogs()
        {
            Configure(new CurrentConfiguration());
            MainForm shown = null;
            Int32 before = 0, after = 0;
            // work holds no webpage.inf, so the upload stops at the first step.
            Action<MainForm> upload = Upload(work);
            Assert.That(Drive(null, form =>
            {
                if (shown == null)
                {
                    shown = form;
                    before = form.Height;
                    // Ticking the box grows the form at once, by exactly the log's height.
                    Get<CheckBox>(form, "checkBoxShowLogs").Checked = true;
                    after = form.Height;
                }
                upload(form);
            }), Is.EqualTo(new[] { "Error: Can't find inf file" }));
            // 298 and 558 as designed; Mono scales the panels to its font before the form shows.
            TextBox log = Get<TextBox>(shown, "textBoxLog");
            Assert.That(before, Is.EqualTo(Get<Panel>(shown, "panelManual").Height + Get<Panel>(shown, "panelUpdate").Height + 30));
            Assert.That(after - before, Is.EqualTo(log.Height));
            Assert.That(log.Visible);
            // Only the first log line appears, so the inf check fails before the link is opened.
            Assert.That(log.Text, Is.EqualTo("Prepare downloading file...\r\n"));
        }

        /// <summary>
        /// Cancel, or closing the window, while the device doesn't answer stops the worker and
        /// closes the link.
        /// </summary>
        [TestCase("buttonCancel", "Message: Webpage uploading canceled")]
        [TestCase(null, null)]
        public void CancelOrCloseStopsTheUpload(String button, String message)
        {
            Int32 port = NextPort();
            // Accepts the TCP connection through the backlog but never answers, so the worker
            // waits on replies.
            TcpListener silent = new TcpListener(IPAddress.Loopback, port);
            silent.Start();
            Configure(new CurrentConfiguration { Port = port });
            Action<MainForm> upload = Upload(Site("ELP12"));
            Thread worker = null;
            List<String> messages = Drive(null, form =>
            {
                upload(form);
                // Acts once, and only after the log shows the link is open, so the cancel or close
                // lands mid-upload.
                if (worker != null || !Get<TextBox>(form, "textBoxLog").Text.Contains("Communication port opened")) return;
                worker = Get<Thread>(form, "thread");
                if (button != null) Click(form, button);
                else form.Close();
            });
            Assert.That(messages, Is.EqualTo(message == null ? new String[0] : new[] { message }));
            // The worker must end within 1 s of the cancel or close, not after retrying on its
            // own.
            Assert.That(worker.Join(1000), "the worker stops");
            Socket link = silent.AcceptSocket();
            link.ReceiveTimeout = 1000;
            while (link.Receive(new Byte[100]) > 0) ;
            silent.Stop();
        }

        [Test]
        public void SettingsButtonStartsTheSettingsProgram()
        {
            Int32 pid = 0;
            Boolean clicked = false;
            Drive(null, form =>
            {
                if (!clicked) Click(form, "buttonComSet");
                clicked = true;
                // The process is found by its command line under /proc, so this test runs only
                // where /proc exists.
                foreach (String process in Directory.GetDirectories("/proc"))
                {
                    if (File.Exists(process + "/cmdline") && File.ReadAllText(process + "/cmdline").Contains("CommunicationSettings.exe"))
                    {
                        pid = Int32.Parse(Path.GetFileName(process));
                        form.Close();
                    }
                }
            });
            // A pid of 0 means no process with that command line was seen before the form closed.
            Assert.That(pid, Is.Not.EqualTo(0));
            System.Diagnostics.Process.GetProcessById(pid).Kill();
        }

        [TestCase("ELP12-Test", "Communication.cnf", "Error: Could not find file")]
        [TestCase("ELP12-Test", "webpage.inf", "Error: Can't find inf file")]
        [TestCase(null, null, "Error: Can't connect to device!")]
        [TestCase("ELP09-Test", null, "Error: Connected device is different then webpage files!")]
        [TestCase("", null, "Error: Device name is empty.")]
        public void UploadErrors(String deviceName, String missing, String message)
        {
            Int32 port = NextPort();
            TcpListener silent = new TcpListener(IPAddress.Loopback, port);
            // With no device name there is only the silent listener, which accepts the connection
            // and never replies.
            if (deviceName == null) silent.Start();
            else Device("tcp-listen", "127.0.0.1:" + port, deviceName);
            Configure(new CurrentConfiguration { Port = port });
            String site = Site("ELP12");
            // Deleted after Configure has written it, so the uploader's own read of the file
            // fails.
            if (missing == "Communication.cnf") File.Delete(Cnf);
            if (missing == "webpage.inf") File.Delete(Path.Combine(site, missing));
            // StartsWith, because the message can go on after this text, as the missing-file one
            // does; exactly one box must appear.
            Assert.That(Drive(null, Upload(site)), Has.Count.EqualTo(1).And.All.StartsWith(message));
            silent.Stop();
        }
    }
}
