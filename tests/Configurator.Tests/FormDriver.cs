using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Configurator;
using Xunit;

// The tests share one virtual serial port and one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests
{
    /// <summary>
    /// Drives the program's main window the way a user does: it is shown, its buttons are
    /// clicked, and the modal dialogs that open are answered from a timer inside their loop.
    /// </summary>
    sealed class FormDriver : IDisposable
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public readonly PairingTool Form = new PairingTool();

        public FormDriver()
        {
            Form.Show();
            Application.DoEvents();
        }

        public T Get<T>(string field)
        {
            return (T)typeof(PairingTool).GetField(field, Members).GetValue(Form);
        }

        public string Output
        {
            get { return Get<RichTextBox>("rtb_Output").Text; }
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Connects to the dongle stand-in's port, chosen by name.
        /// </summary>
        public void Connect()
        {
            Get<ComboBox>("cbo_Devices").SelectedItem = DongleStandIn.Port;
            Click("btn_Connect");
        }

        public void Type(string box, string text)
        {
            TextBox textBox = Get<TextBox>(box);
            textBox.Focus();
            textBox.Text = text;
            Application.DoEvents();
        }

        public void Call(string method, params object[] args)
        {
            typeof(PairingTool).GetMethod(method, Members).Invoke(Form, args);
        }

        /// <summary>
        /// Clicks the button and answers each modal dialog that it opens, in order.
        /// </summary>
        public void ClickAnswering(string button, params Action<Form>[] answers)
        {
            int next = 0;
            Form answered = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != Form && f.Visible);
                if (dialog != null && dialog != answered && next < answers.Length)
                {
                    answered = dialog;
                    answers[next++](dialog);
                }
            };
            timer.Start();
            Click(button);
            timer.Stop();
            timer.Dispose();
            if (next != answers.Length)
            {
                throw new InvalidOperationException(String.Format("{0} of {1} dialogs opened", next, answers.Length));
            }
        }

        /// <summary>
        /// Keeps the window's messages flowing until the condition holds or the time is up.
        /// </summary>
        public bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Answers a file dialog by typing the path into its file name box and pressing Open.
        /// </summary>
        public static Action<Form> ChooseFile(string path)
        {
            return dialog =>
            {
                Find(dialog, c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = path;
                ((Button)Find(dialog, c => c is Button && c.Text == "Open")).PerformClick();
            };
        }

        public static Control Find(Control parent, Func<Control, bool> match)
        {
            foreach (Control child in parent.Controls)
            {
                if (match(child))
                {
                    return child;
                }
                Control found = Find(child, match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public void Dispose()
        {
            if (Get<string>("connectedDeviceName") != "")
            {
                Click("btn_Connect");
            }
            Form.Close();
            Form.Dispose();
            // The window's fonts are finalized here, while this thread is idle: libgdiplus has
            // been seen to free a font twice when the finalizer thread deletes one while this
            // thread is drawing.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
