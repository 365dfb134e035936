// Stand-in for the maker's settings program (not here). It edits Communication.cnf beside itself
// through the Communication library: Name=Value arguments set those properties and save the
// file (Device=ADDRESS,IP,MARKED, once a device, replaces the device list); without arguments a
// window with a PropertyGrid on the settings and a Save button.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Communication;

namespace CommunicationSettings
{
    static class Program
    {
        /// <summary>
        /// The folder of this program. The uploader starts it as "folder\CommunicationSettings.exe",
        /// which Mono runs with the folder above as the application base.
        /// </summary>
        static readonly String folder = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));

        [STAThread]
        static void Main(String[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                Assembly.LoadFrom(Path.Combine(folder, new AssemblyName(e.Name).Name + ".dll"));
            Settings(args);
        }

        static void Settings(String[] args)
        {
            String file = Path.Combine(folder, "Communication.cnf");
            try
            {
                Configuration.readConfiguration(file);
            }
            catch (Exception)
            {
                // No file yet: readConfiguration has set the defaults.
            }
            if (args.Length == 0)
            {
                Form form = new Form { Text = "Communication settings", Height = 450 };
                Button save = new Button { Text = "Save", Dock = DockStyle.Bottom };
                save.Click += (sender, e) => Configuration.writeConfiguration(file);
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = Configuration.Current });
                form.Controls.Add(save);
                Application.Run(form);
                return;
            }
            Boolean devicesGiven = false;
            foreach (String arg in args)
            {
                String[] nameValue = arg.Split(new Char[] { '=' }, 2);
                if (nameValue[0] == "Device")
                {
                    if (!devicesGiven) Configuration.Current.Devices.Clear();
                    devicesGiven = true;
                    String[] part = nameValue[1].Split(',');
                    Configuration.Current.Devices.Add(new DeviceCom { Address = Byte.Parse(part[0]), IP = part[1], Marked = Boolean.Parse(part[2]) });
                    continue;
                }
                PropertyInfo property = typeof(CurrentConfiguration).GetProperty(nameValue[0]);
                property.SetValue(Configuration.Current, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(nameValue[1]));
            }
            Configuration.writeConfiguration(file);
        }
    }
}
