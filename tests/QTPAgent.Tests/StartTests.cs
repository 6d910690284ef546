/*
 * Checks that MainForm takes its title from AgentConfiguration.WindowTitle and shows only the
 * newest MaxGUILogEntries log lines; the harness supplies a complete configuration around it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using aqua.ProcessEngine.QTP;
using aqua.ProcessEngine.QTP.AgentLogic;
using log4net;
using Xunit;

namespace QTPAgent.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowShowsTheLastLogLinesUnderItsTitle()
        {
            using (new AgentServerHarness())
            {
                AgentConfiguration.WindowTitle = "agent window";
                // Both settings are made before MainForm is created.
                AgentConfiguration.MaxGUILogEntries = 3;
                using (MainForm form = new MainForm())
                {
                    form.Show();
                    ILog log = LogManager.GetLogger(typeof(StartTests));
                    for (int i = 1; i <= 5; i++)
                        log.Warn("line " + i);
                    // Relies on the log box being the form's first control.
                    RichTextBox box = (RichTextBox)form.Controls[0];
                    // DoEvents pumps pending messages so log updates queued for the UI thread are
                    // applied before the box is read.
                    AgentServerHarness.WaitFor(() => { Application.DoEvents(); return box.Lines.Contains("line 5"); }, 10);
                    // Empty lines, such as one after a trailing line break, are not counted.
                    string[] lines = box.Lines.Where(l => l.Length > 0).ToArray();
                    form.Close();

                    Assert.Equal("agent window", form.Text);
                    Assert.Equal(3, lines.Length);
                    Assert.DoesNotContain("line 2", lines);
                }
            }
        }
    }
}
