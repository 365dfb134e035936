using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Communication;
using NUnit.Framework;
using WebpageUploader;

namespace Tests
{
    /// <summary>
    /// Joins the parts as the program does: MainForm run as Program.Main runs it, Communication.cnf
    /// beside WebpageUploader.exe, and the device stand-in as a process of its own.
    /// </summary>
    public abstract class Harness
    {
        static Int32 port = 5200;
        readonly List<Process> processes = new List<Process>();
        protected String work;

        protected static String Cnf
        {
            get { return Path.Combine(Application.StartupPath, "Communication.cnf"); }
        }

        protected static Int32 NextPort()
        {
            return ++port;
        }

        [SetUp]
        public void MakeWork()
        {
            work = Path.Combine(Path.GetTempPath(), "uploader-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
        }

        [TearDown]
        public void StopProcesses()
        {
            foreach (Process process in processes)
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit();
            }
            processes.Clear();
            Directory.Delete(work, true);
        }

        protected Process Start(String file, String arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Application.StartupPath
            });
            processes.Add(process);
            return process;
        }

        /// <summary>
        /// Starts the device stand-in and returns the path of its image file.
        /// </summary>
        protected String Device(String mode, String where, String name = "ELP12-Test")
        {
            String image = Path.Combine(work, "image" + processes.Count);
            Process device = Start("mono", "Device.exe " + mode + " " + where + " \"" + name + "\" 1 " + image);
            Assert.That(device.StandardOutput.ReadLine(), Is.EqualTo("Device ready"));
            return image;
        }

        /// <summary>
        /// A socat pty pair as the serial cable: returns the PC's end; the device's is work/ttyB.
        /// </summary>
        protected String Cable()
        {
            Start("socat", "pty,raw,echo=0,link=" + work + "/ttyA pty,raw,echo=0,link=" + work + "/ttyB");
            for (Int32 i = 0; i < 50 && !File.Exists(work + "/ttyB"); i++) Thread.Sleep(100);
            return work + "/ttyA";
        }

        protected static void Configure(CurrentConfiguration configuration)
        {
            Configuration.Current = configuration;
            Configuration.writeConfiguration(Cnf);
        }

        /// <summary>
        /// A folder of two page files and their webpage.inf for the model.
        /// </summary>
        protected String Site(String model)
        {
            String folder = Path.Combine(work, "site");
            Directory.CreateDirectory(folder);
            String inf = model + "\r\n";
            foreach (String name in new[] { "index.html", "logo.png" })
            {
                Byte[] data = new Byte[600];
                new Random().NextBytes(data);
                File.WriteAllBytes(Path.Combine(folder, name), data);
                inf += name + "\r\n" + BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "") + "\r\n";
            }
            File.WriteAllText(Path.Combine(folder, "webpage.inf"), inf);
            return folder;
        }

        protected static T Get<T>(MainForm form, String field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Clicks after the timer's tick, so that a message box the click opens is seen.
        /// </summary>
        protected static void Click(MainForm form, String button)
        {
            form.BeginInvoke(new MethodInvoker(Get<Button>(form, button).PerformClick));
        }

        /// <summary>
        /// Types the folder, as Browse would give it, and presses UPLOAD, once.
        /// </summary>
        protected static Action<MainForm> Upload(String folder)
        {
            Boolean pressed = false;
            return form =>
            {
                if (pressed) return;
                pressed = true;
                Get<TextBox>(form, "textBoxPath").Text = folder + "\\";
                Click(form, "buttonUpdate");
            };
        }

        /// <summary>
        /// Runs MainForm(args) as Program.Main does, on an STA thread. Every 100 ms, a message box
        /// that is open is read ("caption: text") and closed after tick(form) ran; else a form
        /// still open after a message, with its worker done, is closed. Returns the messages once
        /// the form is gone.
        /// </summary>
        protected static List<String> Drive(String[] args, Action<MainForm> tick)
        {
            List<String> messages = new List<String>();
            Type box = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic);
            FieldInfo text = box.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    MainForm form = new MainForm(args);
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) =>
                    {
                        if (form.IsDisposed) return;
                        if (tick != null) tick(form);
                        Boolean shown = false;
                        foreach (Form open in new ArrayList(Application.OpenForms))
                        {
                            if (open.GetType() != box) continue;
                            shown = true;
                            messages.Add(open.Text + ": " + text.GetValue(open));
                            open.Close();
                        }
                        Thread worker = Get<Thread>(form, "thread");
                        if (!shown && messages.Count > 0 && (worker == null || !worker.IsAlive)) form.Close();
                    };
                    timer.Start();
                    Application.Run(form);
                    timer.Dispose();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.That(thread.Join(60000), "the form closes");
            if (error != null) throw error;
            return messages;
        }
    }
}
