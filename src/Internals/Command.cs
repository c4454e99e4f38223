/*
 * Defines commands that each hold a target interface and fixed arguments, perform one action
 * through RunCommand, and describe themselves as text. GetRepresentation joins CommandName and
 * Parameters into the form "Name(params)", so each subclass supplies only those two strings and
 * its action. Arguments are captured when the command is constructed. The select and deselect
 * commands read a null list as "all" and a non-null list as explicit erg indices or metric names.
 * Every RunCommand shown forwards to its interface and returns true.
 */
using System.Collections.Generic;
using System.Windows;
using static Framealyzer.MainWindow.MainLayout;

namespace Framealyzer.Internals
{
    /// <summary>
    /// Base for every command here: a subclass provides the name, the parameter text and the
    /// action, and inherits the text formatting.
    /// </summary>
    abstract class Command
    {
        public abstract string CommandName { get; }
        public abstract string Parameters { get; }
        public abstract bool RunCommand();

        public Command() { }

        /// <summary>
        /// For example, a SelectTab whose tab prints as X gives "SelectTab(Tab.X)", and a
        /// SelectErgs for indices 3 and 7 gives "Select([3,7])".
        /// </summary>
        public string GetRepresentation()
        {
            return CommandName + "(" + Parameters + ")";
        }

        /// <summary>
        /// Wraps an already comma-joined string in square brackets, so "3,7" becomes "[3,7]".
        /// </summary>
        protected string MakeList(string parameters)
        {
            return string.Format("[{0}]", parameters);
        }
    }

    class SelectTab : Command
    {
        public SelectTab(Tab tab, TestTabInterface testTabInterface)
        {
            m_tab = tab;
            m_testTabInterface = testTabInterface;
        }

        public override string CommandName { get { return "SelectTab"; } }
        /// <summary>
        /// Prefixes the enum value with its type name, so the text reads like a qualified enum
        /// member.
        /// </summary>
        public override string Parameters { get { return string.Format("{0}.{1}", "Tab", m_tab.ToString()); } }

        public override bool RunCommand()
        {
            m_testTabInterface.SelectTab(m_tab);
            return true;
        }

        private Tab m_tab;
        private TestTabInterface m_testTabInterface;
    }

    class SelectErgs : Command
    {
        public SelectErgs(List<uint> ergs, TestInterface testInterface)
        {
            m_ergs = ergs;
            m_testInterface = testInterface;
            // The parameter text is built once here from the list, while the list itself is kept
            // by reference. Later changes to the caller's list alter what RunCommand selects but
            // not the representation.
            if (m_ergs != null) m_parameters = string.Join(",", m_ergs);
            else m_parameters = "";
        }

        /// <summary>
        /// The one-argument form means "select every erg"; its empty parameter text gives
        /// "Select()".
        /// </summary>
        public SelectErgs(TestInterface testInterface)
        {
            m_ergs = null;
            m_testInterface = testInterface;
            m_parameters = "";
        }

        public override string CommandName { get { return "Select"; } }
        /// <summary>
        /// Empty text is left without brackets. An empty list also joins to "", so it prints like
        /// select-all, although RunCommand still takes the list path for it.
        /// </summary>
        public override string Parameters { get { return "" == m_parameters ? m_parameters : MakeList(m_parameters); } }

        public override bool RunCommand()
        {
            // A null list selects every erg. Otherwise the current selection is cleared first, so
            // only the listed indices end up selected.
            if (m_ergs == null)
            {
                m_testInterface.ErgSelectAll();
            }
            else
            {
                m_testInterface.ErgsUnselectAll();
                m_testInterface.ErgsSelectByIndex(m_ergs);
            }
            return true;
        }

        private List<uint> m_ergs;
        private string m_parameters;
        private TestInterface m_testInterface;
    }

    class DeselectErgs : Command
    {
        public DeselectErgs(List<uint> ergs, TestInterface testInterface)
        {
            m_ergs = ergs;
            m_testInterface = testInterface;
            // A null list leaves the parameter text empty, which is the same text the one-argument
            // constructor gives.
            if(m_ergs == null) m_parameters = "";
            else m_parameters = string.Join(",", m_ergs);
        }

        public DeselectErgs(TestInterface testInterface)
        {
            m_ergs = null;
            m_testInterface = testInterface;
            m_parameters = "";
        }

        public override string CommandName { get { return "DeselectErgs"; } }
        public override string Parameters { get { return "" == m_parameters ? m_parameters : MakeList(m_parameters); } }

        public override bool RunCommand()
        {
            // A non-null list unselects only those indices and leaves any other selected ergs
            // alone; null clears the whole selection.
            if (m_ergs != null)
            {
                m_testInterface.ErgsUnselectByIndex(m_ergs);
            }
            else
            {
                m_testInterface.ErgsUnselectAll();
            }
            return true;
        }

        private List<uint> m_ergs;
        private string m_parameters;
        private TestInterface m_testInterface;
    }

    class ToggleExperiment : Command
    {
        public ToggleExperiment(ExperimentType experiment, TestTabInterface testTabInterface)
        {
            m_experiment = experiment;
            m_testTabInterface = testTabInterface;
        }

        public override string CommandName { get { return "ToggleExperiment"; } }
        /// <summary>
        /// Uses the same qualified form as SelectTab, for example
        /// "ToggleExperiment(ExperimentType.X)".
        /// </summary>
        public override string Parameters { get { return string.Format("{0}.{1}", "ExperimentType", m_experiment.ToString()); } }

        public override bool RunCommand()
        {
            // This flips the checkbox rather than setting it, so running the same command twice
            // returns the checkbox to its earlier state.
            m_testTabInterface.ToggleExperimentCheckBox(m_experiment);
            return true;
        }

        private ExperimentType m_experiment;
        private TestTabInterface m_testTabInterface;
    }

    class Revert : Command
    {
        public Revert(TestInterface testInterface)
        {
            m_testInterface = testInterface;
        }

        public override string CommandName { get { return "Revert"; } }
        /// <summary>
        /// A single space, so the representation reads "Revert( )".
        /// </summary>
        public override string Parameters { get { return " "; } }

        public override bool RunCommand()
        {
            m_testInterface.Revert();
            return true;
        }

        private TestInterface m_testInterface;
    }

    class Connect : Command
    {
        public Connect(string address, TestInterface testInterface)
        {
            m_address = address;
            m_testInterface = testInterface;
        }

        public override string CommandName { get { return "Connect"; } }
        /// <summary>
        /// The address is placed between double quotes exactly as given, so the representation
        /// reads Connect("...").
        /// </summary>
        public override string Parameters { get { return string.Format("\"{0}\"", m_address); } }

        public override bool RunCommand()
        {
            m_testInterface.Connect(m_address);
            return true;
        }

        private string m_address;
        private TestInterface m_testInterface;
    }

    class SelectMetrics : Command
    {
        public SelectMetrics(TestInterface testInterface)
        {
            m_testInterface = testInterface;
            // A null list stands for "all metrics" in both Parameters and RunCommand.
            m_parameters = null;
        }

        public SelectMetrics(List<string> metricNames, TestInterface testInterface)
        {
            m_testInterface = testInterface;
            // The names are copied, so later changes to the caller's list affect neither the text
            // nor what RunCommand selects.
            m_parameters = new List<string>(metricNames);
        }

        public override string CommandName { get { return "SelectMetrics"; } }
        public override string Parameters
        {
            get
            {
                // Each name is quoted and the names are comma-joined without brackets, unlike the
                // erg lists. For example, names a and b give SelectMetrics("a","b").
                if (m_parameters == null) return "";

                List<string> wrappedMetrics = new List<string>();
                foreach (string metric in m_parameters)
                {
                    wrappedMetrics.Add(WrapInQuotes(metric));
                }
                return string.Join(",", wrappedMetrics);
            }
        }

        public override bool RunCommand()
        {
            // Null selects every metric; otherwise only the stored names are passed on.
            if (m_parameters == null)
                m_testInterface.MetricSelectAll();
            else
                m_testInterface.MetricsSelect(m_parameters);
            return true;
        }

        private string WrapInQuotes(string value)
        {
            return string.Format("\"{0}\"", value); 
        }

        private List<string> m_parameters;
        private TestInterface m_testInterface;
    }

    class DeselectMetrics : Command
    {
        public DeselectMetrics(TestInterface testInterface)
        {
            m_testInterface = testInterface;
            m_parameters = null;
        }

        public DeselectMetrics(List<string> metricNames, TestInterface testInterface)
        {
            m_testInterface = testInterface;
            // The names are copied, as in SelectMetrics, and null again stands for "all".
            m_parameters = new List<string>(metricNames);
        }

        public override string CommandName { get { return "DeselectMetrics"; } }
        public override string Parameters
        {
            get
            {
                if (m_parameters == null) return "";

                List<string> wrappedMetrics = new List<string>();
                foreach (string metric in m_parameters)
                {
                    wrappedMetrics.Add(WrapInQuotes(metric));
                }
                return string.Join(",", wrappedMetrics);
            }
        }

        public override bool RunCommand()
        {
            // Null unselects every metric; otherwise only the stored names are unselected.
            if (m_parameters == null)
                m_testInterface.MetricsUnselectAll();
            else
                m_testInterface.MetricsUnselect(m_parameters);
            return true;
        }

        private string WrapInQuotes(string value)
        {
            return string.Format("\"{0}\"", value); 
        }

        private List<string> m_parameters;
        private TestInterface m_testInterface;
    }
}
