using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace VALNEVIK.Huxley.LibraryChanger.Tests
{
    /// <summary>
    /// Answers the windows that the program opens, in order, while it runs on the test's thread.
    /// Under Mono a MessageBox and the folder dialog are Forms in Application.OpenForms, and this
    /// timer ticks inside their modal loops. Forms open before it starts are left alone; a window
    /// with no answer left is closed, so a broken job fails its test instead of hanging it.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly List<Form> _answered = Application.OpenForms.Cast<Form>().ToList();
        private readonly Queue<Action<Form>> _answers;
        private readonly Timer _timer = new Timer { Interval = 50 };

        public Dialogs(params Action<Form>[] answers)
        {
            _answers = new Queue<Action<Form>>(answers);
            _timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !_answered.Contains(f));
                if (form == null)
                {
                    return;
                }

                _answered.Add(form);
                Shown.Add(form.Text + ": " + (form.GetType().GetField("msgbox_text", Private)?.GetValue(form)
                    ?? string.Join(" ", form.Controls.OfType<Label>().Select(l => l.Text))));
                (_answers.Count > 0 ? _answers.Dequeue() : f => f.Close())(form);
            };
            _timer.Start();
        }

        /// <summary>Each window answered, as "caption: text".</summary>
        public List<string> Shown { get; } = new List<string>();

        public static Action<Form> Press(string button, Action<Form> before = null) => form =>
        {
            before?.Invoke(form);
            form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        };

        public void Dispose() => _timer.Dispose();
    }
}
