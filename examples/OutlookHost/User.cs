using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace OutlookHost
{
    /// <summary>
    /// The user in front of the screen (Xvfb): reads every message box that shows up while it is
    /// answering, prints it, keeps its text and presses one of its buttons.
    /// </summary>
    public sealed class User : IDisposable
    {
        private readonly int button;
        private readonly Thread thread;
        private volatile bool answering = true;

        private User(int button)
        {
            this.button = button;
            thread = new Thread(Answer) { IsBackground = true };
            thread.Start();
        }

        public string LastMessage { get; private set; }

        /// <summary>
        /// Presses the message boxes' button with that number, counted from 1 (OK, or Retry and
        /// Cancel).
        /// </summary>
        public static User Answers(int button) => new User(button);

        public void Dispose()
        {
            answering = false;
            thread.Join();
        }

        private void Answer()
        {
            var text = typeof(MessageBox).GetNestedType("MessageBoxForm", System.Reflection.BindingFlags.NonPublic)
                .GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            while (answering)
            {
                Thread.Sleep(200);
                foreach (var form in Application.OpenForms.Cast<Form>().ToList().Where(f => f.Visible && f.IsHandleCreated))
                {
                    LastMessage = (string)text.GetValue(form);
                    Console.WriteLine($"message box: {form.Text}: {LastMessage}");
                    form.BeginInvoke(new Action(() => form.Controls.OfType<Button>().OrderBy(b => b.Left).ElementAt(button - 1).PerformClick()));
                    Thread.Sleep(500);
                }
            }
        }
    }
}
