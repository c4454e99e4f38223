using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Database.Elements;
using Database.Playback.Regions;
using DBCommon;
using Framealyzer.Internals;

namespace Framealyzer.MainWindow.Tabs
{
    /// <summary>
    /// The Experiments tab: one check box per rendering override (2x2 textures, 1x1 scissor, simple
    /// pixel shader, don't draw). Clicking a box sets or clears that override on the state blocks
    /// of the selected ergs; the frame database then replays and measures them again, so metrics
    /// and views show the change. Each box shows the selection's state: checked when every selected
    /// erg has the override, grayed when only some have it. The toolbar's Revert clears them all.
    /// </summary>
    public class Experiments : UserControl, IControl
    {
        /// <summary>
        /// One override with its check box and the name scripts use for it.
        /// </summary>
        private class Experiment
        {
            public string ScriptName;
            public RENDERING_OVERRIDES Override;
            public CheckBox Box;
        }

        private readonly List<Experiment> m_experiments;
        private readonly object m_lock = new object();
        private Dictionary<ID, StateBlock> m_stateBlocks = new Dictionary<ID, StateBlock>();
        // The overrides this tab has set, per erg; forgotten on revert.
        private Dictionary<ID, RENDERING_OVERRIDES> m_applied = new Dictionary<ID, RENDERING_OVERRIDES>();
        private List<ID> m_selection = new List<ID>();

        private FlowLayoutPanel panelExperiments;
        private CheckBox checkTextures;
        private CheckBox checkScissor;
        private CheckBox checkSimpleShader;
        private CheckBox checkDontDraw;

        public Experiments()
        {
            InitializeComponent();

            m_experiments = new List<Experiment>()
            {
                new Experiment() { ScriptName = "2x2Tex", Override = RENDERING_OVERRIDES.REPLACED_TEXTURE, Box = checkTextures },
                new Experiment() { ScriptName = "ScissorRect", Override = RENDERING_OVERRIDES.MODIFIED_SCISSOR, Box = checkScissor },
                new Experiment() { ScriptName = "TrivialPixelShader", Override = RENDERING_OVERRIDES.REPLACED_PIXEL_SHADER, Box = checkSimpleShader },
                new Experiment() { ScriptName = "DontDraw", Override = RENDERING_OVERRIDES.DRAW_NOTHING, Box = checkDontDraw },
            };
            foreach (Experiment experiment in m_experiments)
            {
                // The boxes only show state; a click is turned into a toggle here.
                experiment.Box.AutoCheck = false;
                experiment.Box.Tag = experiment;
                experiment.Box.Click += ExperimentClicked;
            }
            RefreshCheckBoxes();

            Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);
        }

        /// <summary>
        /// Pairs the ergs with state and the state blocks by position, as the database lists them.
        /// </summary>
        public void InitializeContents()
        {
            List<Erg> ergs = Main.Cutie.GetErgsWithState();
            List<StateBlock> blocks = Main.Cutie.GetStateBlocks();
            var stateBlocks = new Dictionary<ID, StateBlock>();
            for (int i = 0; i < ergs.Count && i < blocks.Count; ++i)
            {
                stateBlocks[ergs[i].Id] = blocks[i];
            }

            lock (m_lock)
            {
                m_stateBlocks = stateBlocks;
                m_applied.Clear();
            }
            Main.Cutie.RegisterOnRevertHandler(OnRevertHandler);
            RefreshCheckBoxes();
        }

        public void DeleteContents()
        {
            lock (m_lock)
            {
                m_stateBlocks = new Dictionary<ID, StateBlock>();
                m_applied.Clear();
            }
            m_selection = new List<ID>();
        }

        public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
        {
            m_selection = currentlyActive ?? new List<ID>();
            RefreshCheckBoxes();
        }

        /// <summary>
        /// Toggles the experiment that scripts call "2x2Tex", "ScissorRect", "TrivialPixelShader"
        /// or "DontDraw" on the selected ergs, as a click on its box does. Safe from any thread.
        /// </summary>
        public void ChangeExperimentState(string name)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(ChangeExperimentState), name);
                return;
            }
            Toggle(m_experiments.First(experiment => experiment.ScriptName == name));
        }

        private void ExperimentClicked(object sender, EventArgs e)
        {
            Toggle((Experiment)((CheckBox)sender).Tag);
        }

        /// <summary>
        /// Sets the override on every selected erg with state unless all of them have it already;
        /// then it is cleared on all of them.
        /// </summary>
        private void Toggle(Experiment experiment)
        {
            lock (m_lock)
            {
                List<ID> ergs = m_selection.Where(erg => m_stateBlocks.ContainsKey(erg)).ToList();
                if (ergs.Count == 0)
                {
                    return;
                }

                bool apply = !ergs.All(erg => HasOverride(erg, experiment.Override));
                foreach (ID erg in ergs)
                {
                    RENDERING_OVERRIDES applied;
                    m_applied.TryGetValue(erg, out applied);
                    m_applied[erg] = apply ? applied | experiment.Override : applied & ~experiment.Override;
                    m_stateBlocks[erg].MyLiaison.SetOverride(experiment.Override, apply);
                }
            }
            RefreshCheckBoxes();
        }

        private bool HasOverride(ID erg, RENDERING_OVERRIDES what)
        {
            RENDERING_OVERRIDES applied;
            return m_applied.TryGetValue(erg, out applied) && (applied & what) != 0;
        }

        /// <summary>
        /// The revert has already undone the overrides in the database; only the record and the
        /// boxes are cleared here. May be called on the database's thread.
        /// </summary>
        private void OnRevertHandler(object sender, EventArgs e)
        {
            lock (m_lock)
            {
                m_applied.Clear();
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshCheckBoxes));
            }
            else
            {
                RefreshCheckBoxes();
            }
        }

        /// <summary>
        /// Boxes are enabled only while some selected erg has state to override.
        /// </summary>
        private void RefreshCheckBoxes()
        {
            lock (m_lock)
            {
                List<ID> ergs = m_selection.Where(erg => m_stateBlocks.ContainsKey(erg)).ToList();
                foreach (Experiment experiment in m_experiments)
                {
                    int count = ergs.Count(erg => HasOverride(erg, experiment.Override));
                    experiment.Box.Enabled = ergs.Count > 0;
                    experiment.Box.CheckState = count == 0 ? CheckState.Unchecked :
                        count == ergs.Count ? CheckState.Checked : CheckState.Indeterminate;
                }
            }
        }

        private void InitializeComponent()
        {
            this.panelExperiments = new System.Windows.Forms.FlowLayoutPanel();
            this.checkTextures = new System.Windows.Forms.CheckBox();
            this.checkScissor = new System.Windows.Forms.CheckBox();
            this.checkSimpleShader = new System.Windows.Forms.CheckBox();
            this.checkDontDraw = new System.Windows.Forms.CheckBox();
            this.panelExperiments.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelExperiments
            // 
            this.panelExperiments.Controls.Add(this.checkTextures);
            this.panelExperiments.Controls.Add(this.checkScissor);
            this.panelExperiments.Controls.Add(this.checkSimpleShader);
            this.panelExperiments.Controls.Add(this.checkDontDraw);
            this.panelExperiments.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelExperiments.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.panelExperiments.Name = "panelExperiments";
            this.panelExperiments.Padding = new System.Windows.Forms.Padding(6);
            this.panelExperiments.TabIndex = 0;
            // 
            // checkTextures
            // 
            this.checkTextures.AutoSize = true;
            this.checkTextures.Name = "checkTextures";
            this.checkTextures.TabIndex = 0;
            this.checkTextures.Text = LocalizationStrings.Experiment_2x2Textures;
            this.checkTextures.UseVisualStyleBackColor = true;
            // 
            // checkScissor
            // 
            this.checkScissor.AutoSize = true;
            this.checkScissor.Name = "checkScissor";
            this.checkScissor.TabIndex = 1;
            this.checkScissor.Text = LocalizationStrings.Experiment_1x1Scissor;
            this.checkScissor.UseVisualStyleBackColor = true;
            // 
            // checkSimpleShader
            // 
            this.checkSimpleShader.AutoSize = true;
            this.checkSimpleShader.Name = "checkSimpleShader";
            this.checkSimpleShader.TabIndex = 2;
            this.checkSimpleShader.Text = LocalizationStrings.Experiment_SimpleShader;
            this.checkSimpleShader.UseVisualStyleBackColor = true;
            // 
            // checkDontDraw
            // 
            this.checkDontDraw.AutoSize = true;
            this.checkDontDraw.Name = "checkDontDraw";
            this.checkDontDraw.TabIndex = 3;
            this.checkDontDraw.Text = LocalizationStrings.Experiment_DontDraw;
            this.checkDontDraw.UseVisualStyleBackColor = true;
            // 
            // Experiments
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelExperiments);
            this.Name = "Experiments";
            this.Size = new System.Drawing.Size(352, 374);
            this.panelExperiments.ResumeLayout(false);
            this.panelExperiments.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
