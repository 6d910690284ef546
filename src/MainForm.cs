/*
 * Runs the agent's window. On load it points the log sink at LogText and asks AgentLogicController
 * to check the agent version. If the check passes, it starts the worker threads; if not, it shows
 * the returned explanation and closes. Log lines from any thread pass through LogText to the UI
 * thread. There AppendLine keeps a bounded queue and redraws the whole box, with highlighted lines
 * in bold. Closing shuts the workers down before the base handler runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using aqua.ProcessEngine.QTP.AgentLogic;

namespace aqua.ProcessEngine.QTP
{
    /// <summary>
    /// Main window: shows the last MaxGUILogEntries log lines and runs the workers while it is open.
    /// </summary>
    public class MainForm : Form
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(MainForm));
        private readonly RichTextBox _LogBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
        /// <summary>
        /// Text and highlight flag of each shown line, oldest first. The box is rebuilt from this
        /// queue on every new line, so it is the only record of what is shown.
        /// </summary>
        private readonly Queue<KeyValuePair<String, bool>> _Lines = new Queue<KeyValuePair<String, bool>>();
        private readonly Font _BoldFont;

        public MainForm()
        {
            Text = AgentConfiguration.WindowTitle;
            Controls.Add(_LogBox);
            _BoldFont = new Font(_LogBox.Font, FontStyle.Bold);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            AgentLogicController.InitializeLogging(LogText);
            String explanation;
            if (AgentLogicController.CheckVersion(out explanation))
            {
                _Log.Info("Agent version " + AgentLogicController.GetExecutingAssemblyVersion() + " accepted by the server.");
                AgentLogicController.InitializeWorkerThreads();
            }
            else
            {
                MessageBox.Show(explanation, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Posted rather than called, so the close runs only after OnLoad has returned.
                BeginInvoke(new Action(Close));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            AgentLogicController.ShutDownWorkerThreads();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Called from any thread. BeginInvoke, not Invoke: closing waits on the UI thread for the
        /// workers, which log while they stop.
        /// </summary>
        public void LogText(String text, bool highlight)
        {
            // BeginInvoke needs a window handle, so lines logged before the handle exists are
            // dropped.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => AppendLine(text, highlight)));
            }
        }

        private void AppendLine(String text, bool highlight)
        {
            _Lines.Enqueue(new KeyValuePair<String, bool>(text, highlight));
            // Example: with MaxGUILogEntries at 100 and a 101st line queued, the single oldest
            // line is dropped.
            while (_Lines.Count > AgentConfiguration.MaxGUILogEntries)
            {
                _Lines.Dequeue();
            }
            _LogBox.Clear();
            foreach (KeyValuePair<String, bool> line in _Lines)
            {
                // The selection sits at the end of the text, so this font applies to the text
                // appended next.
                _LogBox.SelectionFont = line.Value ? _BoldFont : _LogBox.Font;
                _LogBox.AppendText(line.Key + Environment.NewLine);
            }
        }
    }
}
