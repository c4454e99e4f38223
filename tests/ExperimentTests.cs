/*
 * Checks that toggling the DisableErg and Scissor experiments on a selected draw lowers that erg's
 * GPU duration in the modified version only, while its original version and the next erg stay as
 * they were. It then checks that unchecking the box, or clicking the toolbar's Revert, restores
 * the duration. The finally block reverts every modification and clears the selection, so later
 * tests in the shared "App" collection start from the unmodified frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Database;
using Database.Playback;
using DBCommon;
using Framealyzer;
using Framealyzer.Internals;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Experiments tab toggled as scripts toggle it (TestTabInterface), read back through the
    /// metrics the grid and the Details tab ask for.
    /// </summary>
    [Collection("App")]
    public class ExperimentTests
    {
        private readonly App m_app;
        /// <summary>
        /// Used only for its Select helper, which sets the active ergs and waits until the erg
        /// manager's notifications are processed.
        /// </summary>
        private readonly RenderTargetTests m_rt;

        public ExperimentTests(App app)
        {
            m_app = app;
            m_rt = new RenderTargetTests(app);
        }

        /// <summary>The GPU duration of an erg in the given version, as Main.Cutie reports it.</summary>
        private static double Duration(ID erg, VERSION version)
        {
            double value = double.NaN;
            using (var done = new ManualResetEvent(false))
            {
                // One erg and one metric are requested, so the callback reads the first value of
                // the first list and then signals the waiting thread.
                Main.Cutie.GetErgMetrics(new List<ID> { erg }, new List<ID> { Main.Cutie.TimingMetricID },
                    set => { value = set.ValueList[0].Values[0].value; done.Set(); }, version, false);
                // Fails the test after 10 seconds instead of blocking forever if the callback
                // never runs.
                Assert.True(done.WaitOne(10000));
            }
            return value;
        }

        [Fact]
        public void ExperimentsChangeTheSelectedErgsCurrentMetricUntilUncheckedOrReverted()
        {
            // ErgLines keeps only DRAW, CLEAR and COPY records in frame order, so this is the erg
            // index of the first draw.
            int draw = RenderTargetTests.ErgLines("sample.d3d11.gpa_frame").FindIndex(l => l.StartsWith("DRAW "));
            ID erg = RenderTargetTests.ErgIds(draw)[0];
            ID other = RenderTargetTests.ErgIds(draw + 1)[0];
            var tabs = new TestTabInterface(Main.Instance.InterfaceLayout);
            double original = Duration(erg, VERSION.ORIGINAL);
            // Taken before any experiment is applied, so it is the baseline that shows the
            // neighbouring erg is untouched.
            double otherOriginal = Duration(other, VERSION.MODIFIED);
            m_rt.Select(draw);
            try
            {
                tabs.ToggleExperimentCheckBox(ExperimentType.DisableErg);
                Assert.True(Duration(erg, VERSION.MODIFIED) < original);
                Assert.Equal(original, Duration(erg, VERSION.ORIGINAL));
                Assert.Equal(otherOriginal, Duration(other, VERSION.MODIFIED));

                tabs.ToggleExperimentCheckBox(ExperimentType.DisableErg);
                Assert.Equal(original, Duration(erg, VERSION.MODIFIED));

                // The toolbar's Revert ends an experiment too.
                tabs.ToggleExperimentCheckBox(ExperimentType.Scissor);
                Assert.True(Duration(erg, VERSION.MODIFIED) < original);
                var revert = (System.Windows.Forms.ToolStripButton)MetricsTests.Get(MetricsTests.Get(Main.Instance.InterfaceLayout, "m_toolBar"), "toolStripButtonRevert");
                // Polls on the UI thread for up to 100 × 100 ms (10 s) until Revert becomes
                // enabled, since clicking a disabled button does nothing.
                for (int i = 0; i < 100 && !m_app.UI(() => revert.Enabled); i++)
                    Thread.Sleep(100);
                m_app.UI(() => revert.PerformClick());
                Assert.Equal(original, Duration(erg, VERSION.MODIFIED));
            }
            finally
            {
                m_app.UI(() => Main.Cutie.RevertAllModifications());
                m_rt.Select();
            }
        }
    }
}
