/*
 * Runs the program's entry point in-process against a container list written to a fresh temporary
 * folder, then checks the text of the message box it shows and whether a request file is left
 * behind. xUnit builds a new instance for each test, so each test gets its own random folder, and
 * Dispose deletes that folder with everything in it. Run sets CODEMETER_CONTAINERS and
 * XDG_DESKTOP_DIR before it calls the entry point, because the stub and the program read these
 * process-wide variables during that call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GenerateLicenseActivationRequest.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string RequestName = "Dark Energy For Adobe License Activation Request.WibuCmRaC";

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteStore()
        {
            // The CFAP container comes first, so that a trial taken for it would overwrite its request.
            string store = Path.Combine(folder, "containers.txt");
            File.WriteAllText(store, "130 1000002 CFAP 1 5000196:600 5000196:601\n130 1000001 CFAT 1 5000196:600 5000196:601\n");
            return store;
        }

        // Starts the program through its entry point and returns what its message box said.
        private static string Run(string store, string desktop)
        {
            Environment.SetEnvironmentVariable("CODEMETER_CONTAINERS", store);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            string text = null;
            // A WinForms timer only ticks while a message loop runs, which here is the modal loop
            // of the message box. Each tick takes the last open form, reads its private
            // msgbox_text field if it has one, and closes it so that the entry point can return.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault();
                FieldInfo field = box?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    text = (string)field.GetValue(box);
                    box.Close();
                }
            };
            timer.Start();
            // If no message box ever appears, text stays null and the StartsWith checks fail.
            Assembly.Load("GenerateLicenseActivationRequest").EntryPoint.Invoke(null, new object[] { new string[0] });
            timer.Stop();
            return text;
        }

        [Fact]
        public void WritesRequestOfActLicenseToDesktop()
        {
            string desktop = Directory.CreateDirectory(Path.Combine(folder, "Desktop")).FullName;
            string text = Run(WriteStore(), desktop);
            Assert.StartsWith("A license activation request has been placed on your desktop.", text);
            string request = File.ReadAllText(Path.Combine(desktop, RequestName));
            // 1000002 is the serial of the CFAP line and 1000001 is the serial of the CFAT line.
            Assert.Contains("1000002", request);
            Assert.DoesNotContain("1000001", request);
        }

        [Fact]
        public void TellsWhyWithoutDesktop()
        {
            // This folder is never created, so the desktop the program is pointed at does not
            // exist.
            string desktop = Path.Combine(folder, "Desktop");
            string text = Run(WriteStore(), desktop);
            Assert.StartsWith("Failed to generate License Activation Request: ", text);
            // The request must be missing from the missing desktop and also from the current
            // directory.
            Assert.False(File.Exists(Path.Combine(desktop, RequestName)) || File.Exists(RequestName));
        }

        [Fact]
        public void TellsWhyWithoutStore()
        {
            // none.txt is never written, so each read of the container list in the stub fails and
            // gives null.
            string text = Run(Path.Combine(folder, "none.txt"), folder);
            Assert.StartsWith("Could not access CodeMeter subsystem: ", text);
        }
    }
}
