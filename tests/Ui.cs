/*
 * Lets a test drive WinForms on one thread. Ui.WaitFor pumps the message loop until a condition
 * holds. While a Ui instance lives, its timer finds visible message boxes among the open forms,
 * records each text in Messages and clicks the button that Answer picks. The WinForms timer only
 * ticks while messages are pumped, either by WaitFor or by the modal loop a message box runs
 * itself, so answering depends on one of the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Drives WinForms from a test: pumps messages until a condition holds, and answers the
    /// message boxes that open meanwhile, keeping their texts.
    /// </summary>
    public sealed class Ui : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        public Func<string, DialogResult> Answer = text => DialogResult.OK;
        readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

        public Ui()
        {
            m_timer.Interval = 100;
            m_timer.Tick += delegate { AnswerMessageBoxes(); };
            m_timer.Start();
        }

        void AnswerMessageBoxes()
        {
            // ToArray takes a snapshot, because clicking a button closes the box and changes
            // OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (form.GetType().Name != "MessageBoxForm" || !form.Visible)
                    continue;
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                string text = (string)form.GetType().GetField("msgbox_text", flags).GetValue(form);
                Messages.Add(text);
                DialogResult answer = Answer(text);
                foreach (Button button in (Button[])form.GetType().GetField("buttons", flags).GetValue(form))
                {
                    // Ampersands are removed before comparing, so a button text of "&Retry"
                    // matches DialogResult.Retry.ToString().
                    if (button != null && button.Text.Replace("&", "") == answer.ToString())
                    {
                        button.PerformClick();
                        break;
                    }
                }
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime giveUp = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > giveUp)
                    throw new TimeoutException("The condition was not met in " + seconds + " s.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested controls, and throws unless exactly one control has that name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
