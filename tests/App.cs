/*
 * Harness for the main window. Each App makes a fresh temporary working directory and points
 * HIDAPI_STUB_DEVICE at its device.txt. Start runs MAGIC_VERSION0 on its own STA thread with
 * Application.Run, as Main does. Tests then read and drive controls only through Invoke in OnUI,
 * poll with Wait, answer modal windows with Dialog and reach private fields by reflection. Dispose
 * closes whatever is open, waits for the UI thread, and deletes the directory and the Upgrade
 * folder.
 */
using Xunit;

// The windows share the working directory and the stand-in device: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MAGIC_VERSION.Tests
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Runs the program's main window as Main does, on a UI thread of its own, in a new working
    /// directory whose device.txt is the stand-in device (HIDAPI_STUB_DEVICE).
    /// </summary>
    public sealed class App : IDisposable
    {
        /// <summary>The program's firmware folder, named as GetStmFile names it.</summary>
        public static readonly string Upgrade = Application.StartupPath + "\\Upgrade";
        /// <summary>
        /// A new GUID for each instance keeps files left by one test away from the next.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "magic-" + Guid.NewGuid().ToString("N"));
        public MAGIC_VERSION0 Form;
        public Thread UI;

        public App()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("HIDAPI_STUB_DEVICE", DeviceFile);
        }

        public string DeviceFile
        {
            get { return Path.Combine(Dir, "device.txt"); }
        }

        /// <summary>Plugs the device in; the key=value entries are separated by spaces.</summary>
        public void Device(string entries)
        {
            // Spaces become newlines, giving one key=value per line, so a value can never contain
            // a space. Rewriting or deleting this file is how a test changes the device while the
            // window runs.
            File.WriteAllText(DeviceFile, entries.Replace(' ', '\n') + "\n");
        }

        /// <summary>Writes StartupSettings.ini as InitIni reads it back.</summary>
        public void Settings(string startup, string title1 = "头盔升级工具")
        {
            // Only startup is split on spaces; title1 is appended as given, so " 新头盔 " keeps its
            // surrounding spaces.
            File.WriteAllText(Path.Combine(Dir, "StartupSettings.ini"), "[FormTitle]\nTitle0=Controller升级工具\nTitle1=" + title1
                + "\n[StartupSettings]\n" + startup.Replace(' ', '\n') + "\n");
        }

        /// <summary>Makes the given image the only .bin in Upgrade; its name requires firmware 0503.</summary>
        public static byte[] Bin(int length)
        {
            // Upgrade lies under the test binaries rather than Dir, so it outlives each App. Old
            // images are removed so the window finds only this one.
            Directory.CreateDirectory(Upgrade);
            foreach (string file in Directory.GetFiles(Upgrade, "*.bin"))
            {
                File.Delete(file);
            }
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            File.WriteAllBytes(Path.Combine(Upgrade, "Controller_APP_V05.03.bin"), data);
            return data;
        }

        public void Start()
        {
            UI = new Thread(() =>
            {
                // The form is created on this thread so that its handle, and every later Invoke,
                // belongs to the thread running the message loop.
                Form = new MAGIC_VERSION0();
                Application.Run(Form);
            });
            UI.SetApartmentState(ApartmentState.STA);
            UI.Start();
        }

        public T OnUI<T>(Func<MAGIC_VERSION0, T> read)
        {
            // Form is assigned on the UI thread, so callers first poll until it exists and has a
            // handle, which Invoke requires.
            Wait(() => Form != null && Form.IsHandleCreated, "main window");
            return (T)Form.Invoke(read, Form);
        }

        public Control Find(string name)
        {
            return OnUI(f => f.Controls.Find(name, true)[0]);
        }

        public string Text(string name)
        {
            Control control = Find(name);
            return OnUI(f => control.Text);
        }

        public void WaitText(string name, string text)
        {
            Wait(() => Text(name).Contains(text), name + " showing " + text);
        }

        public void Click(string name)
        {
            Control control = Find(name);
            // OnClick is protected and is therefore reached by reflection. Unlike
            // Button.PerformClick, this also raises Click on picture boxes.
            MethodInfo onClick = control.GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            OnUI(f => onClick.Invoke(control, new object[] { EventArgs.Empty }));
        }

        /// <summary>The middle pixel of a picture box's image.</summary>
        public Color Picture(string name)
        {
            Control control = Find(name);
            return OnUI(f => ((Bitmap)control.BackgroundImage).GetPixel(control.Width / 2, control.Height / 2));
        }

        public static Color Resource(string name)
        {
            Bitmap bitmap = (Bitmap)new ResourceManager("MAGIC_VERSION.Properties.Resources", typeof(MAGIC_VERSION0).Assembly).GetObject(name);
            return bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
        }

        public T Field<T>(string name)
        {
            object value = Form;
            foreach (string part in name.Split('.'))
            {
                // Each dotted part names a field of the previous value. For example,
                // "fromSet.IsCheckVersion" reads Form.fromSet, then its IsCheckVersion field.
                // These reads run on the test thread, not through Invoke.
                value = value.GetType().GetField(part, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(value);
            }
            return (T)value;
        }

        /// <summary>
        /// Waits for a message box or result dialog, answers it (a result dialog with its confirm
        /// button) and returns its text.
        /// </summary>
        public string Dialog(int seconds = 60)
        {
            Form dialog = null;
            Wait(() => (dialog = OpenDialog()) != null, "dialog", seconds);
            string text = (string)dialog.Invoke((Func<string>)(() =>
            {
                // A message box is told apart by a msgbox_text field. ShowMessage has none, so it
                // is answered with its btOK button and its lbResults text is returned.
                FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (message != null)
                {
                    dialog.Close();
                    return (string)message.GetValue(dialog);
                }
                ((Button)dialog.Controls["btOK"]).PerformClick();
                return dialog.Controls["lbResults"].Text;
            }));
            Wait(() => !dialog.Modal, "end of the dialog");
            return text;
        }

        private static Form OpenDialog()
        {
            try
            {
                // Enumerating OpenForms throws InvalidOperationException if the UI thread opens or
                // closes a form meanwhile; that poll then simply reports no dialog.
                foreach (Form form in Application.OpenForms)
                {
                    if (!(form is MAGIC_VERSION0) && form.IsHandleCreated && form.Visible)
                    {
                        return form;
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
            return null;
        }

        public static void Wait(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("no " + what + " in " + seconds + " s");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Each round closes a dialog if one is open, otherwise the main window, then gives the
            // thread 500 ms to end. Exceptions from a window that closes meanwhile are ignored.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (UI != null && UI.IsAlive && DateTime.Now < end)
            {
                Form open = OpenDialog() ?? Form;
                try
                {
                    if (open != null && open.IsHandleCreated)
                    {
                        open.Invoke(new Action(open.Close));
                    }
                }
                catch (Exception)
                {
                }
                UI.Join(500);
            }
            // The current directory is moved out of Dir first, because Windows refuses to delete a
            // directory that a process is using as its current directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(Dir, true);
            if (Directory.Exists(Upgrade))
            {
                Directory.Delete(Upgrade, true);
            }
        }
    }
}
