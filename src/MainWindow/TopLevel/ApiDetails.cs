/*
 * Shows every logged API call of a captured frame in a virtual, owner-drawn list that can be
 * grouped by erg or by function, filtered by text and by erg or id ranges, and exported as CSV or
 * XML. Loading runs on two worker threads: one builds the erg groups from region data and sets an
 * event, and the other waits on that event, fetches the log entries, files them into erg and
 * function groups, and requests the first list build. UpdateListView rebuilds the shown rows on a
 * further worker thread and swaps them in on the UI thread. There the list view reads rows by
 * index, and the side panels recompute per-function counts and the selected call's details. Filter
 * settings come from the text box (debounced by a timer), from a pop-up FilterOptions form and
 * from the erg selection reported by the erg manager; they live in fields that each rebuild reads.
 * The form hides instead of closing, so its state lasts across showings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.IO;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Xml;

using DBCommon;
using Database;
using GT;

using Framealyzer.Internals;
using Framealyzer.Properties;


namespace Framealyzer.MainWindow.TopLevel
{
  /// <summary>
  /// Implements IControl so the erg manager can report main-window erg selection changes to this
  /// window.
  /// </summary>
  public class ApiDetails : Form, IControl
  {
    /// <summary>
    /// Chosen by a header click in the main list: ErgId lists erg groups, Func lists function
    /// groups, and Params lists function groups with each group's calls ordered by their parameter
    /// values.
    /// </summary>
    private enum APIListSorts
    {
      ErgId,
      Func,
      Params,
    }

    // Controller classes
    class ListViewEx : ListView
    {
      /// <summary>
      /// Double buffering cuts flicker while rows repaint; Ctrl+C is wired for every instance, but
      /// copying happens only when AllowCopy is set.
      /// </summary>
      public ListViewEx()
      {
        DoubleBuffered = true;
        KeyDown += new KeyEventHandler(ListViewEx_KeyDown);
      }

      private void ListViewEx_KeyDown(object sender, KeyEventArgs e)
      {
        if (e.Modifiers == Keys.Control && e.KeyCode == Keys.C)
        {
          CopySelectionToClipboard();
        }
      }

      /// <summary>
      /// Builds tab-separated text: in Details view a header row of column titles, then one row per
      /// selected item, each ending in CRLF; without FullRowSelect only the first column is taken.
      /// For a two-column stats list with one selected row Name/glDraw this gives
      /// "Item\tValue\r\nName\tglDraw\r\n".
      /// </summary>
      private void CopySelectionToClipboard()
      {
        if (AllowCopy && SelectedItems.Count > 0)
        {
          string copyText = "";

          // header
          if (View == View.Details)
          {
            string header = Columns[0].Text;
            if (FullRowSelect)
            {
              for (int i = 1; i < Columns.Count; ++i)
              {
                header += "\t" + Columns[i].Text;
              }
            }
            copyText += (header + "\r\n");
          }

          // selected elements
          foreach (ListViewItem lvi in SelectedItems)
          {
            string line = lvi.Text;
            if (FullRowSelect)
            {
              for (int i = 1; i < lvi.SubItems.Count; ++i)
              {
                line += "\t" + lvi.SubItems[i].Text;
              }
            }
            copyText += (line + "\r\n");
          }
          DataObject data = new DataObject();
          data.SetText(copyText);
          // Passing true asks the clipboard to keep the data after the application exits.
          Clipboard.SetDataObject(data, true);
        }
      }

      /// <summary>
      /// Off by default; the designer turns it on for the two statistics lists, while the API list
      /// relies on the form's own copy handler.
      /// </summary>
      [DefaultValue(false)]
      public bool AllowCopy { get; set; }
    }

    // provides comparison between two ApiInfo objects, first comparing methods,
    // then its parameters, strings then numeric, as appropriate.
    private class ApiParamComparer : IComparer<ApiInfo>
    {
      /// <summary>
      /// Walks both parameter lists in step and returns at the first differing value in string
      /// order, so "10" sorts before "9". A list that runs out is padded with empty strings, which
      /// sort first: params ("a") against ("a","b") compares "" with "b" and puts the shorter list
      /// first. Only when every parameter matches do ids decide; ids 7 and 5 give 2, so the call
      /// with id 5 comes first.
      /// </summary>
      int IComparer<ApiInfo>.Compare(ApiInfo x, ApiInfo y)
      {
        int result = 0;
        int i = 0;
        while (result == 0)
        {
          if (i >= x.Params.Count && i >= y.Params.Count)
          {
            // if there are no more parameters in either method,
            // compare method ids
            result = (int)(x.Id - y.Id);
            break;
          }

          // get the next parameter for each object - we assume that a
          // missing parameter is empty
          string xParam = i < x.Params.Count ? x.Params[i] : "";
          string yParam = i < y.Params.Count ? y.Params[i] : "";

          // sort strings
          result = string.Compare(xParam, yParam);
          if (result != 0)
          {
            break;
          }
          i++;
        }

        return result;
      }
    };

    /// <summary>
    /// Orders list view rows by one sub-item column, with the kind of each column taken from the
    /// array given at construction; the array needs an entry for every column that can be clicked.
    /// </summary>
    private class ListViewItemComparer : System.Collections.IComparer
    {
      public enum ColumnTypes
      {
        String,
        Int,
      }
      private ColumnTypes[] m_columnTypesArray;

      /// <summary>
      /// Starts on the first column in ascending order.
      /// </summary>
      public ListViewItemComparer(ColumnTypes[] ColumnTypesArray)
      {
        m_columnTypesArray = ColumnTypesArray;
        Column = 0;
        Reverse = false;
      }

      public ListViewItemComparer(ColumnTypes[] ColumnTypesArray, int Column, bool Reverse)
      {
        m_columnTypesArray = ColumnTypesArray;
        this.Column = Column;
        this.Reverse = Reverse;
      }

      /// <summary>
      /// String columns compare text; Int columns compare parsed numbers, and if either text fails
      /// to parse the two rows count as equal. Reverse negates the result. For an Int column "10"
      /// against "9" gives 1, while as a String column it gives a negative value because '1' sorts
      /// before '9'.
      /// </summary>
      int System.Collections.IComparer.Compare(object x, object y)
      {
        ListViewItem item1 = x as ListViewItem;
        ListViewItem item2 = y as ListViewItem;

        int result = 0;
        if (m_columnTypesArray[Column] == ColumnTypes.String)
        {
          result = String.Compare(item1.SubItems[Column].Text, item2.SubItems[Column].Text);
        }
        else
        {
          int int1, int2;
          if (m_columnTypesArray[Column] == ColumnTypes.Int
            && int.TryParse(item1.SubItems[Column].Text, out int1)
            && int.TryParse(item2.SubItems[Column].Text, out int2))
          {
            result = int1 - int2;
          }
        }

        return Reverse ? -result : result;
      }

      /// <summary>
      /// Index into both the sub-items and the column type array; ListView_ColumnClick changes it.
      /// </summary>
      public int Column { get; set; }

      public bool Reverse { get; set; }
    };

    /// <summary>
    /// Call count for one function name within the most recent rebuilt list, stored in m_apiStats
    /// under that name.
    /// </summary>
    public class ApiStats
    {
      public int Count;
    };

    /// pop-up that contains the filter options
    private class FilterOptions : Form
    {
      private System.ComponentModel.IContainer components;
      /// <summary>
      /// None turns range filtering off; Erg filters on erg index and Id on call id, each range
      /// inclusive at both ends.
      /// </summary>
      public enum ErgIdFilter
      {
        None,
        Erg,
        Id,
      };

      /// <summary>
      /// Read by the parent when the popup hides; with the check box clear, the radio choice is
      /// ignored.
      /// </summary>
      public ErgIdFilter ErgId
      {
        get
        {
          return ergIdfilterCheckBox.Checked ? (ergFilterRadioButton.Checked ? ErgIdFilter.Erg : ErgIdFilter.Id) : ErgIdFilter.None;
        }
      }

      /// <summary>
      /// Committed range values, kept apart from the text boxes so a half-typed entry never reaches
      /// the parent; the LostFocus handlers clamp them before storing.
      /// </summary>
      public int ErgStart { get; set; }

      public int ErgEnd { get; set; }

      public uint IdStart { get; set; }

      public uint IdEnd { get; set; }

      public bool UseMainSelection { get { return mainSelFilterCheckBox.Checked; } }

      private System.Windows.Forms.CheckBox ergIdfilterCheckBox = new System.Windows.Forms.CheckBox() {
        AutoSize = true,
        Location = new System.Drawing.Point(7, 7),
        TabIndex = 0,
        Text = "Filter &by erg/id"
      };
      private System.Windows.Forms.RadioButton ergFilterRadioButton = new System.Windows.Forms.RadioButton() {
        AutoSize = true,
        Enabled = false,
        Location = new System.Drawing.Point(14, 29),
        TabIndex = 1,
        Text = "&Erg"
      };
      private System.Windows.Forms.RadioButton idFilterRadioButton = new System.Windows.Forms.RadioButton() {
        AutoSize = true,
        Enabled = false,
        Location = new System.Drawing.Point(14, 52),
        TabIndex = 2,
        TabStop = true,
        Text = "&Id"
      };
      private System.Windows.Forms.Label startLabel = new System.Windows.Forms.Label() {
        AutoSize = true,
        Enabled = false,
        Location = new System.Drawing.Point(72, 31),
        TabIndex = 3,
        Text = "Start:"
      };
      private System.Windows.Forms.TextBox startTextBox = new System.Windows.Forms.TextBox() {
        Enabled = false,
        Location = new System.Drawing.Point(107, 28),
        Size = new System.Drawing.Size(66, 20),
        TabIndex = 4
      };
      private System.Windows.Forms.Label endLabel = new System.Windows.Forms.Label() {
        AutoSize = true,
        Enabled = false,
        Location = new System.Drawing.Point(72, 54),
        TabIndex = 5,
        Text = "End:"
      };
      private System.Windows.Forms.TextBox endTextBox = new System.Windows.Forms.TextBox() {
        Enabled = false,
        Location = new System.Drawing.Point(107, 51),
        Size = new System.Drawing.Size(66, 20),
        TabIndex = 6
      };
      private System.Windows.Forms.CheckBox mainSelFilterCheckBox = new System.Windows.Forms.CheckBox() {
        AutoSize = true,
        Location = new System.Drawing.Point(7, 78),
        TabIndex = 7,
        Text = "Filter on main selection"
      };

      /// <summary>
      /// Controls enabled and disabled together with the erg/id check box.
      /// </summary>
      private Control[] ergIdControls;
      /// <summary>
      /// Bounds given at construction; every committed start and end value is clamped into them.
      /// </summary>
      private int ergMin, ergMax;
      private uint idMin, idMax;

      /// <summary>
      /// Start and end begin at the full allowed range for both erg and id.
      /// </summary>
      public FilterOptions(int ergMin, int ergMax, ID idMin, ID idMax)
      {
        ErgStart = this.ergMin = ergMin;
        ErgEnd = this.ergMax = ergMax;
        IdStart = this.idMin = (uint)idMin;
        IdEnd = this.idMax = (uint)idMax;

        // A fixed tool window with no caption buttons and no taskbar entry, so it acts as a
        // dropdown panel.
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ControlBox = false;
        MinimizeBox = false;
        MaximizeBox = false;
        Width = 185;
        Height = 105;
        ShowInTaskbar = false;

        ergIdControls = new Control[] {
          ergFilterRadioButton,
          idFilterRadioButton,
          startLabel,
          startTextBox,
          endLabel,
          endTextBox
        };

        this.components = new System.ComponentModel.Container();
        SuspendLayout();
        this.Controls.Add(this.mainSelFilterCheckBox);
        this.Controls.Add(this.endTextBox);
        this.Controls.Add(this.endLabel);
        this.Controls.Add(this.startTextBox);
        this.Controls.Add(this.startLabel);
        this.Controls.Add(this.idFilterRadioButton);
        this.Controls.Add(this.ergFilterRadioButton);
        this.Controls.Add(this.ergIdfilterCheckBox);
        ResumeLayout(true);

        // Losing activation, for example by a click back in the main window, hides the popup; the
        // parent reads the settings in response to that visibility change.
        this.Deactivate += new System.EventHandler(this.FilterOptions_Deactivate);
        ergIdfilterCheckBox.CheckedChanged +=
          new EventHandler(ergIdfilterCheckBox_CheckedChanged);
        ergFilterRadioButton.CheckedChanged +=
          new EventHandler(ergFilterRadioButton_CheckedChanged);
        idFilterRadioButton.CheckedChanged +=
          new EventHandler(idFilterRadioButton_CheckedChanged);
        startTextBox.LostFocus +=
          new EventHandler(startTextBox_LostFocus);
        endTextBox.LostFocus +=
          new EventHandler(endTextBox_LostFocus);

        // Handlers are attached above before this check, so it fires
        // ergFilterRadioButton_CheckedChanged and fills both text boxes with the erg range.
        ergFilterRadioButton.Checked = true;
      }

      protected override void Dispose(bool disposing)
      {
        if (disposing && (components != null))
        {
          components.Dispose();
        }
        base.Dispose(disposing);
      }

      private void FilterOptions_Deactivate(object sender, EventArgs e)
      {
        Hide();
      }

      /// <summary>
      /// Every range control follows the check box, so unchecking greys out the radio buttons and
      /// the start/end fields.
      /// </summary>
      private void ergIdfilterCheckBox_CheckedChanged(object sender, EventArgs e)
      {
        foreach (Control ctrl in ergIdControls) ctrl.Enabled = ergIdfilterCheckBox.Checked;
      }

      /// <summary>
      /// Both radio buttons share the two text boxes, so switching mode reloads them from the
      /// committed values of the chosen mode; the handler of the button being unchecked does
      /// nothing.
      /// </summary>
      private void ergFilterRadioButton_CheckedChanged(object sender, EventArgs e)
      {
        if (ergFilterRadioButton.Checked)
        {
          startTextBox.Text = ErgStart.ToString();
          endTextBox.Text = ErgEnd.ToString();
        }
      }

      private void idFilterRadioButton_CheckedChanged(object sender, EventArgs e)
      {
        if (idFilterRadioButton.Checked)
        {
          startTextBox.Text = IdStart.ToString();
          endTextBox.Text = IdEnd.ToString();
        }
      }

      /// <summary>
      /// Commits a start value when focus leaves: it is clamped into the allowed range, capped at
      /// the current end, and written back to the box. With ergMin 0, ergMax 20 and ErgEnd 15,
      /// typing 30 gives min(30,20)=20, max(20,0)=20, then min(20,15)=15. Text that is not an
      /// unsigned number, such as "-3" or "abc", leaves the value unchanged and just restores the
      /// box.
      /// </summary>
      private void startTextBox_LostFocus(object sender, EventArgs e)
      {
        // Saved because rewriting Text moves the caret.
        int caretPosition = startTextBox.SelectionStart;
        uint value = 0;
        if (uint.TryParse(startTextBox.Text, out value))
        {
          if (ergFilterRadioButton.Checked)
          {
            ErgStart = Math.Max(Math.Min((int)value, ergMax), ergMin);
            ErgStart = Math.Min(ErgStart, ErgEnd);
          }
          else
          {
            IdStart = Math.Max(Math.Min(value, idMax), idMin);
            IdStart = Math.Min(IdStart, IdEnd);
          }
        }

        if (ergFilterRadioButton.Checked)
          value = (uint)ErgStart;
        else
          value = IdStart;
        startTextBox.Text = value.ToString();
        startTextBox.SelectionStart = caretPosition;
      }

      /// <summary>
      /// Mirror of the start handler: after clamping into range the value is raised to at least the
      /// current start, so start never exceeds end. With IdStart 100 and idMin 50, typing 60 stays
      /// 60 after clamping and then becomes max(100,60)=100.
      /// </summary>
      private void endTextBox_LostFocus(object sender, EventArgs e)
      {
        int caretPosition = endTextBox.SelectionStart;
        uint value = 0;
        if (uint.TryParse(endTextBox.Text, out value))
        {
          if (ergFilterRadioButton.Checked)
          {
            ErgEnd = Math.Max(Math.Min((int)value, ergMax), ergMin);
            ErgEnd = Math.Max(ErgStart, ErgEnd);
          }
          else
          {
            IdEnd = Math.Max(Math.Min(value, idMax), idMin);
            IdEnd = Math.Max(IdStart, IdEnd);
          }
        }

        if (ergFilterRadioButton.Checked)
          value = (uint)ErgEnd;
        else
          value = IdEnd;
        endTextBox.Text = value.ToString();
        endTextBox.SelectionStart = caretPosition;
      }
    }


    // Controller variables
    private ManualResetEvent m_abortProcessing = new ManualResetEvent(false);
    /// <summary>
    /// Set once the log entries are loaded and the first list build has been requested; until then
    /// visibility and erg selection changes do not rebuild.
    /// </summary>
    private bool m_bInitialized = false;
    /// <summary>
    /// Set by the erg-group thread once m_ergGroups is built; the log thread waits on it before
    /// filing calls into those groups. Nothing resets it, so later waits return at once.
    /// </summary>
    private ManualResetEvent m_groupProcessingDone = new ManualResetEvent(false);
    /// <summary>
    /// Shared by all drawing in ApiListView_DrawItem; its Alignment is reassigned before each
    /// string is drawn.
    /// </summary>
    private StringFormat m_stringFormat;

    /// <summary>
    /// Debounce timer for the filter text box, restarted on every text change.
    /// </summary>
    private System.Windows.Forms.Timer m_filterTimer = new System.Windows.Forms.Timer();
    private APIListSorts m_apiListSort = APIListSorts.ErgId;
    /// <summary>
    /// Erg groups in erg order, one per erg id plus a final group for calls after the last GLERG
    /// entry.
    /// </summary>
    private List<GroupInfo> m_ergGroups;
    /// <summary>
    /// Function groups, one per distinct call name, sorted by name.
    /// </summary>
    private List<GroupInfo> m_funcGroups;
    /// <summary>
    /// Every loaded call in log order; the All export scope copies it.
    /// </summary>
    private List<ApiInfo> m_apiInfoList;
    /// <summary>
    /// Ergs active in the main selection, replaced on each ErgSelectionChanged.
    /// </summary>
    private List<ID> m_selectedErgs = new List<ID>();
    private FilterOptions.ErgIdFilter m_filterByErgId = FilterOptions.ErgIdFilter.None;
    /// <summary>
    /// Index of the last erg group; it includes the trailing group, so it equals the number of erg
    /// ids.
    /// </summary>
    private int m_ergMax;
    private int m_ergStart;
    private int m_ergEnd;
    /// <summary>
    /// The bounds come from the first and last loaded ids; start and end hold the current id filter
    /// range.
    /// </summary>
    private ID m_idMin;
    private ID m_idMax;
    private ID m_idStart;
    private ID m_idEnd;
    private bool m_filterOnSel = false;
    private Dictionary<String, ApiStats> m_apiStats = new Dictionary<String, ApiStats>();
    /// <summary>
    /// Rows currently shown: group headers and the calls under them, in display order. A rebuild
    /// builds a new list and swaps it in rather than editing this one, because the list view reads
    /// it by index at any time.
    /// </summary>
    private List<ItemInfo> m_virtualList;
    private FilterOptions m_filterOptions;
    /// <summary>
    /// Upper-cased filter terms from the text box; null or empty means no text filtering.
    /// </summary>
    private string[] m_filterList;
    /// <summary>
    /// Location in the Normal window state, stored on closing so a maximized window restores to its
    /// earlier place.
    /// </summary>
    private Point m_lastKnownLocation;
    /// <summary>
    /// Counts list rebuild requests while one is running; 0 means idle. Guarded by
    /// m_updateListLock.
    /// </summary>
    private int m_updateListQueue;
    private readonly object m_updateListLock = new object();
    /// <summary>
    /// ensureVisibleIndex of the latest request that arrived during a running rebuild.
    /// </summary>
    private int m_queuedEnsureVisibleIndex;
    /// <summary>
    /// Draw calls counted while StatsAddApi runs over a rebuilt list; StatsRefreshFrame uses and
    /// resets it.
    /// </summary>
    private int m_drawCallCount;
    /// <summary>
    /// The call whose details the function stats list shows, or null for none.
    /// </summary>
    private ApiInfo m_statsSelectedApi;


    /// <summary>
    /// Builds controls and drawing resources only; data loading starts from the Load handler.
    /// </summary>
    public ApiDetails()
    {
      InitializeComponent();
      InitializeResources();

      /* set up online help file */
      helpProvider1.HelpNamespace = OnlineHelp.GetURLRoot() + "Viewing_API_Details.htm";
    }

    #region Window management
    // Initialize and delete

    private void InitializeResources()
    {
      // Rows are centred vertically and kept on one line, so long parameter lists are clipped to
      // the cell instead of wrapping.
      m_stringFormat = new StringFormat();
      m_stringFormat.LineAlignment = StringAlignment.Center;
      m_stringFormat.FormatFlags |= StringFormatFlags.NoWrap;

      m_filterTimer.Tick += new EventHandler(FilterTimer_Tick);
      m_filterTimer.Interval = 1000;  // 1s
    }

    /// <summary>
    /// Registers for erg selection notifications and requests erg ids and log entry ids; each
    /// callback starts a worker thread, and the log thread waits for the erg groups before grouping
    /// calls.
    /// </summary>
    private void InitializeContents()
    {
      // register with the erg manager
      Main.ErgManager.RegisterControl(null, this,
              NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing);

      // get the set of erg IDs
      Main.Cutie.GetErgIDList(new IDsCallback(ErgIdsCallback));

      // get the ids of log entries
      Main.Cutie.GetLogEntriesIDList(new IDsCallback(LogIdsCallback));
    }

    /// <summary>
    /// Restores saved placement; an empty saved point or size means nothing was saved yet, so the
    /// designer's centred default stays. StartPosition is switched to Manual so the saved location
    /// is used instead of centring.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
      if (Settings.Default.APIDetailsLocation != Point.Empty)
      {
        StartPosition = FormStartPosition.Manual;
        Location = Settings.Default.APIDetailsLocation;
      }

      if (Settings.Default.APIDetailsSize != Size.Empty)
      {
        Size = Settings.Default.APIDetailsSize;
      }

      WindowState = Settings.Default.APIDetailsMaximized ? FormWindowState.Maximized : FormWindowState.Normal;

      base.OnLoad(e);
    }

    /// <summary>
    /// Saves placement unless minimized, since a minimized window has no useful location or size.
    /// When maximized, the last Normal location is stored, so the next showing starts from the
    /// restored position and OnLoad maximizes it again.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      if (WindowState != FormWindowState.Minimized)
      {
        Settings.Default.APIDetailsMaximized = WindowState == FormWindowState.Maximized;

        if (Settings.Default.APIDetailsMaximized)
        {
          Settings.Default.APIDetailsLocation = m_lastKnownLocation;
        }
        else
        {
          Settings.Default.APIDetailsLocation = Location;
        }

        Settings.Default.APIDetailsSize = Size;

        Settings.Default.Save();
      }

      base.OnClosed(e);
    }

    protected override void OnLocationChanged(EventArgs e)
    {
      if (WindowState == FormWindowState.Normal)
      {
        m_lastKnownLocation = Location;
      }

      base.OnLocationChanged(e);
    }

    /// <summary>
    /// Escape closes, which through ApiDetails_FormClosing only hides the window; the key still
    /// goes on to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      if (Keys.Escape == keyData)
      {
        Close();
      }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Starts loading, then installs sorters on the two stats lists: the details list by its first
    /// column as text, and the frame stats list by count as a number, reversed, so the most called
    /// functions come first.
    /// </summary>
    private void ApiDetails_Load(object sender, EventArgs e)
    {
      InitializeContents();

      // pre-sort stats with count in descending order
      m_funcStatsListView.ListViewItemSorter =
              new ListViewItemComparer(new ListViewItemComparer.ColumnTypes[] {
                ListViewItemComparer.ColumnTypes.String,
                ListViewItemComparer.ColumnTypes.String });
      m_frameStatsListView.ListViewItemSorter =
              new ListViewItemComparer(new ListViewItemComparer.ColumnTypes[] {
                ListViewItemComparer.ColumnTypes.String,
                ListViewItemComparer.ColumnTypes.Int,
                ListViewItemComparer.ColumnTypes.String }, 1, true);
    }

    /// <summary>
    /// Closing is cancelled and the window hidden, so it can be shown again with its data. The
    /// abort event ends the filing loop of a log load still running, and stopping the timer drops a
    /// pending filter update.
    /// </summary>
    private void ApiDetails_FormClosing(object sender, FormClosingEventArgs e)
    {
      e.Cancel = true;
      m_abortProcessing.Set();
      m_filterTimer.Stop();
      Visible = false;
    }

    /// <summary>
    /// Releases the filter popup, which is created apart from the designer's components.
    /// </summary>
    private void ApiDetails_FormClosed(object sender, FormClosedEventArgs e)
    {
      if (m_filterOptions != null)
      {
        m_filterOptions.Dispose();
      }
    }

    /// <summary>
    /// Rebuilds on showing because erg selection changes skip the rebuild while the window is
    /// hidden.
    /// </summary>
    private void ApiDetails_VisibleChanged(object sender, EventArgs e)
    {
      if (m_bInitialized && Visible)
      {
        UpdateListView(-1);
      }
    }

    #endregion

    #region Data acquisition

    /// <summary>
    /// Builds one named group per erg on a background thread and then sets m_groupProcessingDone.
    /// The region ids and the regions are read right after each request, so the code relies on
    /// those callbacks having run by the time each request returns.
    /// </summary>
    private void ErgIdsCallback(List<ID> ids)
    {
      // erg list is ready: build up groups (worker thread)
      new Thread(new ThreadStart(() =>
      {
        // get region IDs
        List<ID> regionIds = null;
        Main.Cutie.GetRegionIDList(new IDsCallback(rgnIds => regionIds = rgnIds), REGION_TYPE.all);

        // get the regions
        List<Database.Elements.Region> regions = null;
        Main.Cutie.GetRegions(regionIds, new RegionsCallback(rgns => regions = rgns));
        string ergGroupNamingFormat = LocalizationStrings.ApiLogErgDisplayNormal_FormatString;

        // create an erg group for each erg
        m_ergGroups = new List<GroupInfo>(ids.Count + 1);
        // Each erg's region is the last one whose inclusive erg range holds the id; its name is
        // the region name, or "Unnamed Region" with the region's index, followed by the localized
        // erg format applied to the erg's index i.
        for (int i = 0; i < ids.Count; ++i)
        {
          // name erg groups after the erg and its region
          int regionIndex = regions.FindLastIndex(r => (uint)ids[i] >= (uint)r.ErgStart && (uint)ids[i] <= (uint)r.ErgEnd);
          string regionName = regions[regionIndex].MyLiaison.GetNameIfAvailable();
          string regionString = regionName != null ? regionName + ", " : String.Format("Unnamed Region {0}, ", regionIndex);
          m_ergGroups.Add(new GroupInfo(regionString + String.Format(ergGroupNamingFormat, i)));
        }
        // Extra group for calls after the last GLERG entry; LogIdsCallback files them here because
        // curErg then equals the number of ergs.
        m_ergGroups.Add(new GroupInfo(LocalizationStrings.ApiLogErgType_Unknown));
        Main.Cutie.AllDone(regionIds);

        // signal that processing is complete
        m_groupProcessingDone.Set();
      }))
      {
        // A background thread does not keep the process alive at exit.
        IsBackground = true
      }.Start();
    }

    /// <summary>
    /// Loads every log entry on a background thread, files each call under its erg group and its
    /// function group, then sorts the function groups, sizes the virtual list and requests the
    /// first build.
    /// </summary>
    private void LogIdsCallback(List<ID> ids)
    {
      // extract the IDs and fetch the log entries on a worker thread
      //  the main UI thread will ignore the incoming events until
      // they are enabled at the end of this
      new Thread(new ThreadStart(() =>
      {
        // extract min and max IDs from list
        m_idMin = m_idStart = ids[0];
        // The first and last ids are taken as minimum and maximum, so the id list is expected in
        // ascending order.
        m_idMax = m_idEnd = ids[ids.Count - 1];

        Dictionary<string, GroupInfo> groupDict = new Dictionary<string, GroupInfo>();

        // wait for erg grouping to avoid the case they get sorted at the end
        m_groupProcessingDone.WaitOne();

        // The callback below indexes m_ergGroups by curErg, so that list has to exist; the wait
        // above ensures it.
        m_apiInfoList = new List<ApiInfo>(ids.Count);
        // Runs over the fetched entries in log order. curErg starts at 0 and goes up after each
        // GLERG entry, so a GLERG call belongs to the erg it closes: entries A, GLERG, B, GLERG, C
        // give A and the first GLERG erg 0, B and the second GLERG erg 1, and C the trailing
        // group.
        LogEntriesCallback logEntryCallback = (entries) =>
        {
          int curErg = 0;
          // Every call of one erg is handed the same prevErgId object; on the erg's GLERG entry
          // that object receives the entry's id and a fresh one is started for the next erg.
          ErgId prevErgId = new ErgId();
          foreach (var entry in entries)
          {
            ApiInfo api = new ApiInfo(entry, curErg, prevErgId);
            m_apiInfoList.Add(api);

            // add to appropriate erg group
            m_ergGroups[curErg].AddApi(api);

            // add to appropriate function group
            if (groupDict.ContainsKey(api.Name))
            {
              groupDict[api.Name].AddApi(api);
            }
            else
            {
              // The first call of a name creates its function group.
              GroupInfo group = new GroupInfo(api.Name);
              group.AddApi(api);
              groupDict[group.Name] = group;
            }

            // keep track of erg indexing; assume there is only one
            // GLERG per erg processing unit
            if (entry.Type == CALL_TYPE.GLERG)
            {
              prevErgId.Id = entry.Id;
              prevErgId = new ErgId();
              curErg++;
            }

            // check for abort before continuing
            if (m_abortProcessing.WaitOne(0))
            {
              // Breaking ends only the filing loop; the rest of the thread still runs on the calls
              // filed so far.
              break;
            }
          }
        };

        // fetch log entries
        // this could be slow for large numbers of log entries
        Main.Cutie.GetLogEntries(ids, logEntryCallback);
        Main.Cutie.AllDone(ids);

        // there is one group for each erg, plus a last group for any calls
        // after the last erg (usually GLflush()). Also sort function groups
        // alphabetically
        m_ergStart = 0;
        // The erg range starts as the full range, including the trailing group.
        m_ergMax = m_ergEnd = m_ergGroups.Count - 1;
        m_funcGroups = new List<GroupInfo>(groupDict.Values.Count);
        m_funcGroups.AddRange(
          from @group in groupDict.Values
          orderby @group.Name
          select @group);
        // Capacity covers every call plus the larger group count, enough for all calls and all
        // headers of either grouping; each rebuild allocates with this capacity.
        m_virtualList = new List<ItemInfo>(m_apiInfoList.Count + Math.Max(m_ergGroups.Count, m_funcGroups.Count));

        // Called on this worker thread, so the clear inside UpdateListView goes through
        // BeginInvoke; m_bInitialized is set only after the request.
        UpdateListView(-1);
        m_bInitialized = true;
        // select the first item in the list if possible, to initialize the statistics details
        MethodInvoker asyncSetSelectFirstInList = delegate { ApiListView_SelectedIndexChanged(this, EventArgs.Empty); };
        // Posted to the UI thread, where ApiListView_SelectedIndexChanged reads m_virtualList and
        // fills the details panel.
        this.BeginInvoke(asyncSetSelectFirstInList);
      }))
      {
        IsBackground = true
      }.Start();
    }

    #endregion

    #region List maintenance

    /// <summary>
    /// Returns a sorted copy, leaving the group's own list in log order for the other views.
    /// </summary>
    IEnumerable<ApiInfo> SortApiByParams(IEnumerable<ApiInfo> Apis)
    {
      var sorted = Apis.ToList();
      sorted.Sort(new ApiParamComparer());
      return sorted;
    }

    /// <summary>
    /// Rebuilds the shown rows on a worker thread from the groups, the sort mode and the filter
    /// fields, then swaps the result in on the UI thread. It can be called from any thread.
    /// </summary>
    private void UpdateListView(int ensureVisibleIndex)
    {
      // nothing to show until the log entries are loaded
      if (m_virtualList == null)
        return;

      // only start one thread to update the list view; a request made while
      // it runs is queued and run once it is done
      lock (m_updateListLock)
      {
        // The first request takes the counter to 1 and builds; later ones only raise it and record
        // their index. If three arrive during a build the counter reaches 4, and the worker then
        // resets it to 0 and runs one more build with the last recorded index.
        if (++m_updateListQueue > 1)
        {
          m_queuedEnsureVisibleIndex = ensureVisibleIndex;
          return;
        }
      }

      // clear the list
      if (InvokeRequired)
      {
        // make sure this is done before the thread is started -
        // otherwise the virtual item query events are received, 
        // and they will sporadically crash
        MethodInvoker asyncClear = delegate { m_apiListView.VirtualListSize = 0; };
        this.BeginInvoke(asyncClear);
      }
      else
      {
        m_apiListView.VirtualListSize = 0;
      }

      new Thread(new ThreadStart(delegate
      {
        // build into a new list; the UI thread keeps using the current one until it is swapped in
        List<ItemInfo> virtualList = new List<ItemInfo>(m_virtualList.Capacity);
        m_ergGroups.ForEach(x => x.ClearLVI());
        m_funcGroups.ForEach(x => x.ClearLVI());
        m_apiInfoList.ForEach(x => x.ClearLVI());
        // Three paths: no text filter, text filter with erg grouping, and text filter with
        // function grouping, which serves both Func and Params. Each applies the erg or id range
        // and the main-selection check before anything else.
        if (m_filterList == null || m_filterList.Length == 0)
        {
          // no filter list - just make a copy of the list of erg groups
          List<GroupInfo> groups = m_apiListSort == APIListSorts.ErgId ? m_ergGroups : m_funcGroups;
          foreach (var group in groups)
          {
            virtualList.Add(group);

            // an erg may have no elements selected in the filtering options,
            // this would cause an empty erg entry to appear, which is confusing
            bool containsData = false;
            // Params sorting reorders calls inside each function group; erg and Func views keep
            // log order.
            var apis = m_apiListSort == APIListSorts.Params ? SortApiByParams(group.APIs) : group.APIs.AsEnumerable();
            foreach (var api in apis)
            {
              // filter ergs
              if (m_filterByErgId == FilterOptions.ErgIdFilter.Erg)
              {
                // Ranges are inclusive: with m_ergStart 2 and m_ergEnd 4, ErgIndex 1 and 5 are
                // skipped and 2 to 4 kept.
                if (api.ErgIndex < m_ergStart || api.ErgIndex > m_ergEnd)
                  continue;
              }
              else if (m_filterByErgId == FilterOptions.ErgIdFilter.Id)
              {
                if (api.Id < (uint)m_idStart || api.Id > (uint)m_idEnd)
                  continue;
              }

              // filter on selection
              if (m_filterOnSel && !m_selectedErgs.Contains(api.ErgId))
              {
                continue;
              }

              // filter passed
              if (!group.Collapsed)
                virtualList.Add(api);
              // A collapsed group still records matches, so its header stays listed with no rows
              // under it.
              containsData = true;
            }

            // The header added before the loop is removed again when nothing in its group passed.
            if (!containsData)
              virtualList.RemoveAt(virtualList.Count - 1);
          }
        }
        else if (m_apiListSort == APIListSorts.ErgId)
        {
          // filter ALL ergs
          foreach (var group in m_ergGroups)
          {
            virtualList.Add(group);

            bool containsData = false;
            foreach (var api in group.APIs)
            {
              // filter ergs
              if (m_filterByErgId == FilterOptions.ErgIdFilter.Erg)
              {
                if (api.ErgIndex < m_ergStart || api.ErgIndex > m_ergEnd)
                  continue;
              }
              else if (m_filterByErgId == FilterOptions.ErgIdFilter.Id)
              {
                if (api.Id < (uint)m_idStart || api.Id > (uint)m_idEnd)
                  continue;
              }

              // filter on selection
              if (m_filterOnSel && !m_selectedErgs.Contains(api.ErgId))
              {
                continue;
              }

              // filter on name or parameters, case insensitive
              string name = api.Name.ToUpper();
              // A call passes when any term is a substring of its upper-cased name or, failing
              // that, of any upper-cased parameter value; terms are alternatives, so "DRAW TEX"
              // keeps calls matching either term.
              if (m_filterList.FirstOrDefault(x => name.Contains(x)) != null)
              {
                if (!group.Collapsed)
                  virtualList.Add(api);
                containsData = true;
              }
              else
              {
                foreach (var key in api.Params.AllKeys)
                {
                  var value = api.Params[key].ToUpper();
                  if (m_filterList.FirstOrDefault(x => value.Contains(x)) != null)
                  {
                    if (!group.Collapsed)
                      virtualList.Add(api);
                    containsData = true;
                    break;
                  }
                }
              }
            }
            if (!containsData)
              virtualList.RemoveAt(virtualList.Count - 1);
          }
        }
        else
        {
          // A match on the function name admits every call of the group that passes the range and
          // selection checks; otherwise each call is tested on its parameter values alone.
          foreach (var group in m_funcGroups)
          {
            virtualList.Add(group);

            bool containsData = false;
            var groupName = group.Name.ToUpper();
            if (m_filterList.FirstOrDefault(x => groupName.Contains(x)) != null)
            {
              // Parameter ordering is applied on this name-match path.
              foreach (var api in (m_apiListSort == APIListSorts.Params ? SortApiByParams(group.APIs) : group.APIs.AsEnumerable()))
              {
                // filter ergs
                if (m_filterByErgId == FilterOptions.ErgIdFilter.Erg)
                {
                  if (api.ErgIndex < m_ergStart || api.ErgIndex > m_ergEnd)
                    continue;
                }
                else if (m_filterByErgId == FilterOptions.ErgIdFilter.Id)
                {
                  if (api.Id < (uint)m_idStart || api.Id > (uint)m_idEnd)
                    continue;
                }
                
                // filter on selection
                if (m_filterOnSel && !m_selectedErgs.Contains(api.ErgId))
                {
                  continue;
                }

                if (!group.Collapsed)
                  virtualList.Add(api);
                containsData = true;
              }
            }
            else
            {
              // filter ALL ergs
              foreach (var api in group.APIs)
              {
                // filter ergs
                if (m_filterByErgId == FilterOptions.ErgIdFilter.Erg)
                {
                  if (api.ErgIndex < m_ergStart || api.ErgIndex > m_ergEnd)
                    continue;
                }
                else if (m_filterByErgId == FilterOptions.ErgIdFilter.Id)
                {
                  if (api.Id < (uint)m_idStart || api.Id > (uint)m_idEnd)
                    continue;
                }

                // filter on selection
                if (m_filterOnSel && !m_selectedErgs.Contains(api.ErgId))
                {
                  continue;
                }

                // filter on parameters
                foreach (var key in api.Params.AllKeys)
                {
                  var value = api.Params[key].ToUpper();
                  if (m_filterList.FirstOrDefault(x => value.Contains(x)) != null)
                  {
                    if (!group.Collapsed)
                      virtualList.Add(api);
                    containsData = true;
                    break;
                  }
                }
              }
            }

            if (!containsData)
              virtualList.RemoveAt(virtualList.Count - 1);
          }
        }

        // invoke the results
        MethodInvoker asyncUpdateList = delegate
        {
          // The form may have been disposed while the worker ran.
          if (!IsDisposed)
          {
            // The new list becomes visible to ApiListView_RetrieveVirtualItem together with its
            // new size.
            m_virtualList = virtualList;
            m_apiListView.VirtualListSize = virtualList.Count;
            // Indices outside the new list, including -1 for none, are ignored.
            if (ensureVisibleIndex >= 0 && ensureVisibleIndex < virtualList.Count)
            {
              m_apiListView.EnsureVisible(ensureVisibleIndex);
            }

            // update API stats
            m_apiStats.Clear();
            // Frame statistics cover only calls in the new list, so filtered-out calls and calls
            // of collapsed groups are not counted.
            virtualList.ForEach(itemInfo =>
            {
              ApiInfo apiInfo = itemInfo as ApiInfo;
              if (apiInfo != null)
              {
                StatsAddApi(apiInfo);
              }
            });
            // Clears the details panel because the earlier selection may no longer be in the list.
            StatsSelectedApi(null);
            StatsRefreshFrame();
          }
        };
        // Posted before the requeue check below, so a follow-up build's clear is queued on the UI
        // thread after this update.
        this.BeginInvoke(asyncUpdateList);
        bool requeue;
        int queuedIndex;
        lock (m_updateListLock)
        {
          requeue = m_updateListQueue > 1;
          queuedIndex = m_queuedEnsureVisibleIndex;
          // Reset to 0 even when requeuing; the follow-up call then counts as a new first request.
          m_updateListQueue = 0;
        }
        if (requeue)
          UpdateListView(queuedIndex);
      }))
      {
        IsBackground = true
      }.Start();
    }

    /// <summary>
    /// Joins parameter values, not names, in key order with ", "; an empty collection gives an
    /// empty string. Values 4, GL_FLOAT and 0 give "4, GL_FLOAT, 0".
    /// </summary>
    private string BuildParameterString(NameValueCollection callParams)
    {
      string paramString = "";

      int param = 0;
      foreach (string paramName in callParams.AllKeys)
      {
        if (param != 0) paramString += ", ";
        paramString += callParams[paramName];
        param++;
      }
      return paramString;
    }

    private void FilterTextBox_TextChanged(object sender, EventArgs e)
    {
      //set up timer that will fire a second after last user interaction
      m_filterTimer.Stop(); //kills the currently running timer
      m_filterTimer.Start();
    }

    /// <summary>
    /// Runs a second after the last text change. Terms are split on spaces and tabs with empty
    /// entries dropped, and upper-cased to match the upper-cased names and values, so " draw  Tex"
    /// becomes DRAW and TEX; blank text yields an empty array, which turns text filtering off.
    /// </summary>
    private void FilterTimer_Tick(object sender, EventArgs e)
    {
      m_filterTimer.Stop();
      m_filterList = m_filterTextBox.Text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < m_filterList.Length; ++i)
      {
        m_filterList[i] = m_filterList[i].ToUpper();
      }

      UpdateListView(-1);
    }

    /// <summary>
    /// Headers keep default drawing; only rows are owner-drawn.
    /// </summary>
    private void ApiListView_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
    {
      e.DrawDefault = true;
    }

    /// <summary>
    /// Draws a row from the ItemInfo in the item's Tag: a group header with an expander image, its
    /// name and a line to the right edge, or a call row laid out column by column.
    /// </summary>
    private void ApiListView_DrawItem(object sender, DrawListViewItemEventArgs e)
    {
      if (e.Item.Tag is GroupInfo)
      {
        GroupInfo groupInfo = e.Item.Tag as GroupInfo;

        // (erg) group header
        e.DrawBackground();

        // (+/-) boxes
        imageList.Draw(e.Graphics, e.Bounds.Left + 4, e.Bounds.Top + 4,
          groupInfo.Collapsed ? 1 : 0);

        // group name
        Rectangle rc = e.Bounds;
        // The name starts 16 pixels in, past the expander that ApiListView_MouseClick hit-tests;
        // image 0 marks an expanded group and image 1 a collapsed one, following the image list
        // order.
        rc.X = 16;
        rc.Width -= 16;
        m_stringFormat.Alignment = StringAlignment.Near;
        e.Graphics.DrawString(groupInfo.Name, m_apiListView.Font,
          System.Drawing.SystemBrushes.Highlight, rc, m_stringFormat);

        // bisecting line
        int x0 = rc.Left + (int)e.Graphics.MeasureString(groupInfo.Name, m_apiListView.Font).Width;
        // The line sits at the row's vertical middle, from the end of the name to 5 pixels short
        // of the client width.
        int y = e.Bounds.Top + (e.Bounds.Bottom - e.Bounds.Top + 1) / 2;
        e.Graphics.DrawLine(System.Drawing.SystemPens.Highlight, x0, y,
          m_apiListView.ClientSize.Width - 5, y);

      }
      else if (e.Item.Tag is ApiInfo)
      {
        // background
        Brush foreBrush;
        // Selected rows get the highlight fill and highlight text colour; others get the normal
        // background and window text.
        if (e.Item.Selected)
        {
          e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
          foreBrush = SystemBrushes.HighlightText;
        }
        else
        {
          e.DrawBackground();
          foreBrush = SystemBrushes.WindowText;
        }
        if (e.Item.Focused)
        {
          e.DrawFocusRectangle();
        }

        // elements
        ApiInfo apiInfo = e.Item.Tag as ApiInfo;
        // Cell rectangles are laid out from the row's left edge by adding each column's width in
        // turn, so they follow horizontal scrolling and width changes.
        int x = e.Bounds.X;
        foreach (ColumnHeader column in e.Item.ListView.Columns)
        {
          Rectangle rc = e.Bounds;
          rc.X = x;
          rc.Width = column.Width;
          string text = "";

          switch (column.Index)
          {
            case 0: //"Erg":
              // The erg text is inset by 8 pixels.
              rc.X += 8;
              rc.Width -= 8;
              text = apiInfo.ErgIndex.ToString();
              m_stringFormat.Alignment = StringAlignment.Center;
              break;
            case 1: //"Id":
              text = apiInfo.Id.ToString();
              m_stringFormat.Alignment = StringAlignment.Center;
              break;
            case 2: //"Function":
              // indent and add sub-api connector
              if (apiInfo.ParentId != 0 && m_apiListSort == APIListSorts.ErgId)
              {
                // An L-shaped connector from the top of the cell to its middle marks a call with a
                // parent, and the name is shifted 14 pixels; this appears only in the erg view.
                int y = rc.Y + (rc.Height >> 1) + 1;
                Pen pen = System.Drawing.SystemPens.WindowText;
                e.Graphics.DrawLine(pen, rc.X + 4, rc.Y, rc.X + 4, y);
                e.Graphics.DrawLine(pen, rc.X + 4, y, rc.X + 12, y);
                rc.X += 14;
                rc.Width -= 14;
              }
              text = apiInfo.Name;
              m_stringFormat.Alignment = StringAlignment.Near;
              break;
            case 3: //"Parameters":
              text = BuildParameterString(apiInfo.Params);
              m_stringFormat.Alignment = StringAlignment.Near;
              break;
          }

          // Columns past the fourth draw empty text.
          e.Graphics.DrawString(text, m_apiListView.Font, foreBrush, rc, m_stringFormat);
          x += column.Width;
        }
      }
    }

    private void ApiListView_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Modifiers == Keys.Control && e.KeyCode == Keys.C)
      {
        CopySelectionToClipboard();
      }
    }

    /// <summary>
    /// Copies selected calls from m_virtualList, using each item's Selected flag rather than the
    /// list view's selection; group headers are skipped. Each line holds erg, id and name separated
    /// by tabs, child calls indented by four spaces, then one tab-separated field per parameter
    /// value: erg 2, id 57 and a child named glFoo with values 1 and 0 give "2\t57\t
    /// glFoo\t1\t0".
    /// </summary>
    private void CopySelectionToClipboard()
    {
      List<ItemInfo> selection = m_virtualList.FindAll(x => x.Selected);
      if (selection.Count > 0)
      {
        // build up clipboard text
        string copyText = "";
        foreach (ItemInfo itemInfo in selection)
        {
          ApiInfo apiInfo = itemInfo as ApiInfo;
          if (apiInfo != null)
          {
            // Placeholder {3}, the indent, comes before {2}, the name.
            string lineText = String.Format("{0}\t{1}\t{3}{2}",
              apiInfo.ErgIndex, apiInfo.Id, apiInfo.Name, apiInfo.ParentId != 0 ? "    " : "");
            foreach (string paramName in apiInfo.Params.AllKeys)
            {
              lineText += "\t" + apiInfo.Params[paramName];
            }
            copyText += lineText + "\r\n";
          }
        }

        // copy selection
        DataObject data = new DataObject();
        data.SetText(copyText);
        Clipboard.SetDataObject(data, true);
      }
    }

    /// <summary>
    /// Details are shown only when exactly one call is selected; any other selection passes null,
    /// which clears the details list.
    /// </summary>
    private void ApiListView_SelectedIndexChanged(object sender, EventArgs e)
    {
      List<ItemInfo> selection = m_virtualList.FindAll(x => x.Selected);
      // collapsing the group might leave its group header selected
      // make sure its header is skipped for API stats
      selection.FindAll(x => x is GroupInfo).ForEach(x => x.Selected = false);
      // Recounted after clearing header flags, so one call plus a header counts as a single
      // selection.
      selection = selection.FindAll(x => x.Selected);
      ApiInfo selApi = (selection.Count == 1) ? selection[0] as ApiInfo : null;
      StatsSelectedApi(selApi);
    }

    /// <summary>
    /// Columns 0 and 1 switch to erg grouping, 2 to function grouping and 3 to function grouping
    /// ordered by parameters; clicking the current mode changes nothing.
    /// </summary>
    private void ApiListView_ColumnClick(object sender, ColumnClickEventArgs e)
    {
      bool dirty = false;
      // if sorting by columns is used later, it can be applied to the reorganized list
      switch (e.Column)
      {
        case 0:
        case 1:
          // sort the list by ERG->Func
          if (m_apiListSort != APIListSorts.ErgId)
          {
            m_apiListSort = APIListSorts.ErgId;
            dirty = true;
          }
          break;

        case 2:
          // group by Func
          if (m_apiListSort != APIListSorts.Func)
          {
            m_apiListSort = APIListSorts.Func;
            dirty = true;
          }
          break;

        case 3:
          // group by Param
          if (m_apiListSort != APIListSorts.Params)
          {
            m_apiListSort = APIListSorts.Params;
            dirty = true;
          }
          break;

        default:
          break;
      }

      if (dirty)
      {
        // be sure to update
        m_apiListView.ListViewItemSorter = null;
        // With the sorter cleared, row order comes only from the rebuilt virtual list.
        UpdateListView(-1);
      }
    }

    /// <summary>
    /// Serves rows by index from m_virtualList; an index past its end leaves e.Item unset.
    /// </summary>
    private void ApiListView_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
    {
      if (e.ItemIndex < m_virtualList.Count)
        e.Item = m_virtualList[e.ItemIndex].LVI;
    }

    /// <summary>
    /// A click within the first 16 pixels of a group header row toggles that group and rebuilds,
    /// asking to keep the clicked row index in view.
    /// </summary>
    private void ApiListView_MouseClick(object sender, MouseEventArgs e)
    {
      // check for a hit onto the group +/- expander icon
      ListViewItem lvi = m_apiListView.GetItemAt(e.X, e.Y);
      if (lvi != null && lvi.Tag is GroupInfo && e.X >= 0 && e.X <= 16)
      {
        GroupInfo groupInfo = lvi.Tag as GroupInfo;
        groupInfo.Collapsed = !groupInfo.Collapsed;

        int index = lvi.Index;   // we want to keep the item in view
        UpdateListView(index);
      }
    }

    private void ApiListView_Resize(object sender, EventArgs e)
    {
      // Repaints every row, since header lines reach to the client width.
      m_apiListView.Invalidate();
    }

    /// Sorts a ListView's items, alternating ascending and descending orders on consecutive clicks
    private void ListView_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
    {
      ListView lv = sender as ListView;
      if (lv == null)
        return; // UI event?!

      ListViewItemComparer comparer = lv.ListViewItemSorter as ListViewItemComparer;
      if (comparer == null)
        return; // ListView without Comparer?!

      // Clicking the sorted column flips direction; another column starts ascending. The frame
      // stats list starts on Count reversed, so a first click on Count gives ascending counts.
      if (comparer.Column == e.Column)
      {
        // Already sorted by this column, so lets switch between ascending/descending
        comparer.Reverse = !comparer.Reverse;
      }
      else
      {
        // Not sorted by this column. Set column and start in ascending.
        comparer.Column = e.Column;
        comparer.Reverse = false;
      }

      // Updating the Sorter will initiate the list update
      lv.ListViewItemSorter = null;
      // A non-null sorter makes the list view sort again; clearing it first makes reassigning the
      // same object count as a change.
      lv.ListViewItemSorter = comparer;
    }

    #endregion

    #region API Details export

    /// <summary>
    /// Asks the export dialog for scope, format and file name, telling it whether anything is
    /// selected. All exports every loaded call, Filter the calls in the current list (not those in
    /// collapsed groups), and Selected the selected calls in list order.
    /// </summary>
    private void exportButton_Click(object sender, EventArgs e)
    {
      List<ItemInfo> selection = m_virtualList.FindAll(x => x.Selected);
      ApiDetailsExport exportDialog = new ApiDetailsExport(selection.Count > 0) { Owner = this };

      if (exportDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
      {
        try
        {
          // collect API details
          ApiInfo[] apiInfos;
          switch (exportDialog.Scope)
          {
            case ApiDetailsExport.Scopes.All:
              apiInfos = new ApiInfo[m_apiInfoList.Count];
              m_apiInfoList.CopyTo(apiInfos);
              break;
            case ApiDetailsExport.Scopes.Filter:
              List<ItemInfo> filteredElements = m_virtualList.FindAll(x => x is ApiInfo);
              apiInfos = new ApiInfo[filteredElements.Count];
              filteredElements.CopyTo(apiInfos);
              break;
            case ApiDetailsExport.Scopes.Selected:
              selection = m_virtualList.FindAll(x => x.Selected && x is ApiInfo);
              apiInfos = new ApiInfo[selection.Count];
              selection.CopyTo(apiInfos);
              break;
            default:
              apiInfos = new ApiInfo[0];
              break;
          }

          // write file
          if (exportDialog.Format == ApiDetailsExport.Formats.CSV)
          {
            // CSV rows hold erg, id, name and one field per parameter value; child names get four
            // leading spaces, and values are written without quoting.
            using (StreamWriter statsFile = new StreamWriter(exportDialog.FileName))
            {
              statsFile.WriteLine("erg,id,name,params");
              foreach (ApiInfo apiInfo in apiInfos)
              {
                string funcName = apiInfo.ParentId != 0 ? "    " + apiInfo.Name : apiInfo.Name;
                statsFile.Write("{0},{1},{2}", apiInfo.ErgIndex, apiInfo.Id, funcName);
                foreach (string paramName in apiInfo.Params.AllKeys)
                {
                  statsFile.Write(",");
                  statsFile.Write(apiInfo.Params[paramName]);
                }
                statsFile.WriteLine();
              }
            }
          }
          else if (exportDialog.Format == ApiDetailsExport.Formats.XML)
          {
            // XML nests calls under erg elements, opening a new one whenever ErgIndex differs from
            // the previous call, so a list grouped by function can yield several erg elements with
            // the same id. Each api element has an id, a parentid when nonzero, a name, params
            // with name/value pairs when present, and retval when nonzero.
            XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, IndentChars = "  " };
            using (XmlWriter statsWriter = XmlWriter.Create(exportDialog.FileName, settings))
            {
              int lastErg = -1;
              statsWriter.WriteStartElement("gpa_frame");

              statsWriter.WriteStartElement("ergs");
              foreach (ApiInfo apiInfo in apiInfos)
              {
                if (apiInfo.ErgIndex != lastErg)
                {
                  if (lastErg != -1)
                    statsWriter.WriteEndElement();
                  statsWriter.WriteStartElement("erg");
                  statsWriter.WriteAttributeString("id", apiInfo.ErgIndex.ToString());
                  lastErg = apiInfo.ErgIndex;
                }
                statsWriter.WriteStartElement("api");
                statsWriter.WriteAttributeString("id", apiInfo.Id.ToString());
                if (apiInfo.ParentId != 0)
                {
                  statsWriter.WriteAttributeString("parentid", apiInfo.ParentId.ToString());
                }

                statsWriter.WriteElementString("name", apiInfo.Name);
                if (apiInfo.Params.Count > 0)
                {
                  statsWriter.WriteStartElement("params");
                  foreach (string paramName in apiInfo.Params.AllKeys)
                  {
                    statsWriter.WriteStartElement("param");
                    statsWriter.WriteElementString("name", paramName);
                    statsWriter.WriteElementString("value", apiInfo.Params[paramName]);
                    statsWriter.WriteEndElement();
                  }
                  statsWriter.WriteEndElement();
                }

                if (apiInfo.RetVal != 0)
                {
                  statsWriter.WriteElementString("retval", apiInfo.RetVal.ToString());
                }
                statsWriter.WriteEndElement();
              }
              // These three closes end the last erg element, then ergs, then gpa_frame.
              statsWriter.WriteEndElement();

              statsWriter.WriteEndElement();
              statsWriter.WriteEndElement();
            }
          }
        }
        catch
        {
        }
      }

      // Reached after success, after cancel, or after any exception, since the catch above
      // discards errors.
      exportDialog.Dispose();
    }

    #endregion

    #region IControl Members

    /// <summary>
    /// Stores a copy of the active ergs on the UI thread even before loading ends, so filtering on
    /// selection has them later; a rebuild runs only when initialized and visible, and
    /// ApiDetails_VisibleChanged covers the hidden case.
    /// </summary>
    void IControl.ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
    {
      // run on the UI thread if needed
      MethodInvoker asyncErgSelectionChanged = delegate
      {
        m_selectedErgs = currentlyActive.ToList();
        if (!m_bInitialized)
        {
          return;
        }
        if (Visible)
        {
          UpdateListView(-1);
        }
      };

      if (InvokeRequired)
      {
        this.BeginInvoke(asyncErgSelectionChanged);
      }
      else
      {
        asyncErgSelectionChanged();
      }
    }

    /// <summary>
    /// Empty; loading starts from the Load handler instead.
    /// </summary>
    void IControl.InitializeContents()
    { }

    void IControl.DeleteContents()
    { }

    #endregion

    #region API Stats
    // Refreshes the stats depending on changes
    public void StatsSelectedApi(ApiInfo apiInfo)
    {
      // The details list is rebuilt only when the call changes; passing null clears it.
      if (m_statsSelectedApi != apiInfo)
      {
        m_statsSelectedApi = apiInfo;
        StatsRefreshFunc();
      }
    }

    /// <summary>
    /// Adds one call to the count for its name and counts it as a draw when its sub type is Draw or
    /// ClientDraw; each rebuild runs it over its calls after clearing m_apiStats.
    /// </summary>
    public void StatsAddApi(ApiInfo  apiInfo)
    {
      // update stats
      if (m_apiStats.ContainsKey(apiInfo.Name))
      {
        m_apiStats[apiInfo.Name].Count++;
      }
      else
      {
        m_apiStats[apiInfo.Name] = new ApiStats() {
          Count = 1
        };
      }

      // count the draw calls
      if (apiInfo.CallSubType == CALL_SUB_TYPE.Draw ||
          apiInfo.CallSubType == CALL_SUB_TYPE.ClientDraw)
      {
        m_drawCallCount++;
      }
    }

    /// <summary>
    /// Fills rows Erg, Id, Parent Id when nonzero, Name, Return Value when nonzero, then one row
    /// per parameter labelled with its position and name, such as "Param 0: mode".
    /// </summary>
    private void StatsRefreshFunc()
    {
      m_funcStatsListView.Items.Clear();

      if (m_statsSelectedApi != null)
      {
        int itemCount = 3;

        ListViewItem item = new ListViewItem("Erg");
        item.SubItems.Add(m_statsSelectedApi.ErgIndex.ToString());
        m_funcStatsListView.Items.Add(item);

        item = new ListViewItem("Id");
        item.SubItems.Add(m_statsSelectedApi.Id.ToString());
        m_funcStatsListView.Items.Add(item);

        if (m_statsSelectedApi.ParentId != 0)
        {
          item = new ListViewItem("Parent Id");
          item.SubItems.Add(m_statsSelectedApi.ParentId.ToString());
          m_funcStatsListView.Items.Add(item);
          itemCount++;
        }

        item = new ListViewItem("Name");
        item.SubItems.Add(m_statsSelectedApi.Name);
        m_funcStatsListView.Items.Add(item);

        if (m_statsSelectedApi.RetVal != 0)
        {
          item = new ListViewItem("Return Value");
          item.SubItems.Add(m_statsSelectedApi.RetVal.ToString());
          m_funcStatsListView.Items.Add(item);
          itemCount++;
        }

        int param = 0;
        foreach (string paramName in m_statsSelectedApi.Params.AllKeys)
        {
          item = new ListViewItem(String.Format("Param {0}: {1}", param, paramName));
          item.SubItems.Add(m_statsSelectedApi.Params[paramName]);
          m_funcStatsListView.Items.Add(item);
          param++;
          itemCount++;
        }
      }
    }

    /// <summary>
    /// One row per function with its name, its count, and the count divided by the draw calls of
    /// the same rebuild to three decimals: 12 calls with 4 draws gives "3.000", and with no draws
    /// the float division gives infinity. The draw count is reset because StatsAddApi adds to it
    /// across calls.
    /// </summary>
    public void StatsRefreshFrame()
    {
      m_frameStatsListView.Items.Clear();

      foreach (var func in m_apiStats.Keys)
      {
        var apiStats = m_apiStats[func];
        ListViewItem item = new ListViewItem(func);
        item.SubItems.Add(apiStats.Count.ToString());
        item.SubItems.Add(String.Format("{0:0.000}", ((float)apiStats.Count) / m_drawCallCount));
        m_frameStatsListView.Items.Add(item);
      }

      // remove draw count for the next refresh
      m_drawCallCount = 0;
    }
    #endregion

    #region Filter Options

    /// <summary>
    /// Creates the popup on first use with ergs from 0 to the last group and the loaded id range.
    /// Checking shows it owned by this form, below the button with its left edge 1.5 popup widths
    /// left of the button's right edge; with width 185 that is (int)277.5 = 277 pixels. Unchecking
    /// hides it and reactivates this form.
    /// </summary>
    private void filterOptCheckBox_CheckedChanged(object sender, EventArgs e)
    {
      if (m_filterOptions == null)
      {
        m_filterOptions = new FilterOptions(0, m_ergMax, m_idMin, m_idMax);
        m_filterOptions.VisibleChanged += new EventHandler(FilterOptions_VisibleChanged);
      }

      if (filterOptCheckBox.Checked)
      {
        m_filterOptions.Show(this);
        // find the screen position below the row's tail, right-aligned with
        // the button (with some padding)
        Point loc = new Point(filterOptCheckBox.Right -
            (int)((m_filterOptions.Width) * 1.5),
          filterOptCheckBox.Bottom + 1);
        loc = filterOptCheckBox.PointToScreen(loc);
        m_filterOptions.Left = loc.X;
        m_filterOptions.Top = loc.Y;
      }
      else
      {
        m_filterOptions.Hide();
        Activate();
      }
    }

    /// <summary>
    /// Keeps the button in step with the popup, which also hides itself on deactivation; the
    /// inequality guard stops a loop through filterOptCheckBox_CheckedChanged. Settings are copied
    /// and the list rebuilt only when the popup hides, so changes made in it take effect on
    /// closing.
    /// </summary>
    private void FilterOptions_VisibleChanged(object sender, EventArgs e)
    {
      if (filterOptCheckBox.Checked != m_filterOptions.Visible)
      {
        filterOptCheckBox.Checked = m_filterOptions.Visible;
        if (!m_filterOptions.Visible)
        {
          m_filterByErgId = m_filterOptions.ErgId;
          m_ergStart = m_filterOptions.ErgStart;
          m_ergEnd = m_filterOptions.ErgEnd;
          m_idStart = (ID)m_filterOptions.IdStart;
          m_idEnd = (ID)m_filterOptions.IdEnd;
          m_filterOnSel = m_filterOptions.UseMainSelection;
          UpdateListView(-1);
        }
      }
    }

    #endregion

    #region Context menu

    private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // do not show the context menu when no rows are selected
      e.Cancel = m_virtualList.FindAll(x => x.Selected).Count == 0;
    }

    /// <summary>
    /// Collects the distinct erg ids of selected calls, drops any whose value is uint.MaxValue,
    /// sorts them and makes them the main erg selection; header rows are ignored.
    /// </summary>
    private void mainWndSelMenuItem_Click(object sender, EventArgs e)
    {
      HashSet<ID> selection = new HashSet<ID>();
      foreach (var api in m_virtualList.FindAll(x => x.Selected))
      {
        if (api is ApiInfo)
          selection.Add((api as ApiInfo).ErgId);
      }

      List<ID> validSelection = selection.Where(id => id.value != uint.MaxValue).ToList();
      if (validSelection.Count > 0)
      {
        validSelection.Sort();
        Main.ErgManager.SetActive(validSelection);
      }
    }

    #endregion

    #region Windows Form Designer generated code

    /// <summary>
    /// Designer-created components such as the image list and context menu, released in Dispose.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.SplitContainer splitContainer;
    private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.Label filterLabel;
    private System.Windows.Forms.TextBox m_filterTextBox;
    private System.Windows.Forms.Button exportButton;
    private System.Windows.Forms.ImageList imageList;
    private ListViewEx m_frameStatsListView;
    private System.Windows.Forms.Label m_labelFrameStats;
    private ListViewEx m_funcStatsListView;
    private System.Windows.Forms.Label m_labelAPIStats;
    private System.Windows.Forms.ColumnHeader chFrameFunc;
    private System.Windows.Forms.ColumnHeader chFrameFuncCount;
    private System.Windows.Forms.ColumnHeader chFrameFuncRatio;
    private System.Windows.Forms.ColumnHeader chFuncItem;
    private System.Windows.Forms.ColumnHeader chFuncValue;
    /// <summary>
    /// Virtual, owner-drawn list of headers and calls; rows come from
    /// ApiListView_RetrieveVirtualItem.
    /// </summary>
    private ListViewEx m_apiListView;
    private System.Windows.Forms.ColumnHeader chErg;
    private System.Windows.Forms.ColumnHeader chId;
    private System.Windows.Forms.ColumnHeader chName;
    private System.Windows.Forms.ColumnHeader chParams;
    private System.Windows.Forms.Panel filterOptPanel;
    private System.Windows.Forms.CheckBox filterOptCheckBox;
    private System.Windows.Forms.Label ergFilterLabel;
    private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
    private System.Windows.Forms.ToolStripMenuItem mainWndSelMenuItem;
    private System.Windows.Forms.HelpProvider helpProvider1;
    private System.Windows.Forms.Label F1HelpLabel;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: a filter bar on top, the call list and the two stats lists in a split
    /// container, and the export bar at the bottom; it also wires the list, filter and form event
    /// handlers.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ApiDetails));
      this.panel1 = new System.Windows.Forms.Panel();
      this.exportButton = new System.Windows.Forms.Button();
      this.splitContainer = new System.Windows.Forms.SplitContainer();
      this.m_apiListView = new ListViewEx();
      this.chErg = new System.Windows.Forms.ColumnHeader();
      this.chId = new System.Windows.Forms.ColumnHeader();
      this.chName = new System.Windows.Forms.ColumnHeader();
      this.chParams = new System.Windows.Forms.ColumnHeader();
      this.m_frameStatsListView = new ListViewEx();
      this.chFrameFunc = new System.Windows.Forms.ColumnHeader();
      this.chFrameFuncCount = new System.Windows.Forms.ColumnHeader();
      this.chFrameFuncRatio = new System.Windows.Forms.ColumnHeader();
      this.m_labelFrameStats = new System.Windows.Forms.Label();
      this.m_funcStatsListView = new ListViewEx();
      this.chFuncItem = new System.Windows.Forms.ColumnHeader();
      this.chFuncValue = new System.Windows.Forms.ColumnHeader();
      this.m_labelAPIStats = new System.Windows.Forms.Label();
      this.panel2 = new System.Windows.Forms.Panel();
      this.m_filterTextBox = new System.Windows.Forms.TextBox();
      this.filterOptPanel = new System.Windows.Forms.Panel();
      this.ergFilterLabel = new System.Windows.Forms.Label();
      this.filterOptCheckBox = new System.Windows.Forms.CheckBox();
      this.filterLabel = new System.Windows.Forms.Label();
      this.imageList = new System.Windows.Forms.ImageList(this.components);
      this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.mainWndSelMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.helpProvider1 = new System.Windows.Forms.HelpProvider();
      this.F1HelpLabel = new System.Windows.Forms.Label();
      this.panel1.SuspendLayout();
      this.splitContainer.Panel1.SuspendLayout();
      this.splitContainer.Panel2.SuspendLayout();
      this.splitContainer.SuspendLayout();
      this.panel2.SuspendLayout();
      this.filterOptPanel.SuspendLayout();
      this.contextMenuStrip.SuspendLayout();
      this.SuspendLayout();
      // 
      // panel1
      // 
      this.panel1.Controls.Add(this.exportButton);
      this.panel1.Controls.Add(this.F1HelpLabel);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.panel1.Location = new System.Drawing.Point(0, 525);
      this.panel1.Name = "panel1";
      this.panel1.Padding = new System.Windows.Forms.Padding(7);
      this.panel1.Size = new System.Drawing.Size(984, 37);
      this.panel1.TabIndex = 2;
      // 
      // exportButton
      // 
      this.exportButton.Dock = System.Windows.Forms.DockStyle.Right;
      this.exportButton.Location = new System.Drawing.Point(902, 7);
      this.exportButton.Name = "exportButton";
      this.exportButton.Size = new System.Drawing.Size(75, 23);
      this.exportButton.TabIndex = 0;
      this.exportButton.Text = "E&xport...";
      this.exportButton.UseVisualStyleBackColor = true;
      this.exportButton.Click += new System.EventHandler(this.exportButton_Click);
      // 
      // splitContainer
      // 
      this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
      this.splitContainer.Location = new System.Drawing.Point(0, 51);
      this.splitContainer.Name = "splitContainer";
      this.splitContainer.Panel1.Controls.Add(this.m_apiListView);
      this.splitContainer.Panel1.Padding = new System.Windows.Forms.Padding(7, 0, 0, 0);
      this.splitContainer.Panel2.Controls.Add(this.m_frameStatsListView);
      this.splitContainer.Panel2.Controls.Add(this.m_labelFrameStats);
      this.splitContainer.Panel2.Controls.Add(this.m_funcStatsListView);
      this.splitContainer.Panel2.Controls.Add(this.m_labelAPIStats);
      this.splitContainer.Panel2.Padding = new System.Windows.Forms.Padding(0, 0, 7, 0);
      this.splitContainer.Size = new System.Drawing.Size(984, 474);
      this.splitContainer.SplitterDistance = 663;
      this.splitContainer.SplitterWidth = 7;
      this.splitContainer.TabIndex = 3;
      // 
      // m_apiListView
      // 
      this.m_apiListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.chErg,
        this.chId,
        this.chName,
        this.chParams});
      this.m_apiListView.ContextMenuStrip = this.contextMenuStrip;
      this.m_apiListView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.m_apiListView.FullRowSelect = true;
      this.m_apiListView.HideSelection = false;
      this.m_apiListView.Location = new System.Drawing.Point(7, 0);
      this.m_apiListView.Name = "m_apiListView";
      this.m_apiListView.OwnerDraw = true;
      this.m_apiListView.Size = new System.Drawing.Size(656, 474);
      this.m_apiListView.TabIndex = 0;
      this.m_apiListView.UseCompatibleStateImageBehavior = false;
      this.m_apiListView.View = System.Windows.Forms.View.Details;
      this.m_apiListView.VirtualMode = true;
      this.m_apiListView.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.ApiListView_DrawColumnHeader);
      this.m_apiListView.Resize += new System.EventHandler(this.ApiListView_Resize);
      this.m_apiListView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ApiListView_MouseClick);
      this.m_apiListView.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.ApiListView_DrawItem);
      this.m_apiListView.SelectedIndexChanged += new System.EventHandler(this.ApiListView_SelectedIndexChanged);
      this.m_apiListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ApiListView_ColumnClick);
      this.m_apiListView.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.ApiListView_RetrieveVirtualItem);
      this.m_apiListView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ApiListView_KeyDown);
      // 
      // chErg
      // 
      this.chErg.Text = "Erg";
      // 
      // chId
      // 
      this.chId.Text = "Id";
      // 
      // chName
      // 
      this.chName.Text = "Function Name";
      this.chName.Width = 300;
      // 
      // chParams
      // 
      this.chParams.Text = "Parameters";
      this.chParams.Width = 220;
      // 
      // m_frameStatsListView
      // 
      this.m_frameStatsListView.AllowCopy = true;
      this.m_frameStatsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.chFrameFunc,
        this.chFrameFuncCount,
        this.chFrameFuncRatio});
      this.m_frameStatsListView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.m_frameStatsListView.FullRowSelect = true;
      this.m_frameStatsListView.HideSelection = false;
      this.m_frameStatsListView.Location = new System.Drawing.Point(0, 225);
      this.m_frameStatsListView.Name = "m_frameStatsListView";
      this.m_frameStatsListView.Size = new System.Drawing.Size(307, 249);
      this.m_frameStatsListView.TabIndex = 3;
      this.m_frameStatsListView.UseCompatibleStateImageBehavior = false;
      this.m_frameStatsListView.View = System.Windows.Forms.View.Details;
      this.m_frameStatsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListView_ColumnClick);
      // 
      // chFrameFunc
      // 
      this.chFrameFunc.Text = "Function";
      this.chFrameFunc.Width = 160;
      // 
      // chFrameFuncCount
      // 
      this.chFrameFuncCount.Text = "Count";
      this.chFrameFuncCount.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      // 
      // chFrameFuncRatio
      // 
      this.chFrameFuncRatio.Text = "Ratio to Draw";
      this.chFrameFuncRatio.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
      this.chFrameFuncRatio.Width = 80;
      // 
      // m_labelFrameStats
      // 
      this.m_labelFrameStats.AutoSize = true;
      this.m_labelFrameStats.Dock = System.Windows.Forms.DockStyle.Top;
      this.m_labelFrameStats.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.m_labelFrameStats.Location = new System.Drawing.Point(0, 204);
      this.m_labelFrameStats.Name = "m_labelFrameStats";
      this.m_labelFrameStats.Padding = new System.Windows.Forms.Padding(0, 6, 0, 2);
      this.m_labelFrameStats.Size = new System.Drawing.Size(101, 21);
      this.m_labelFrameStats.TabIndex = 2;
      this.m_labelFrameStats.Text = "Frame API Statistics";
      // 
      // m_funcStatsListView
      // 
      this.m_funcStatsListView.AllowCopy = true;
      this.m_funcStatsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.chFuncItem,
        this.chFuncValue});
      this.m_funcStatsListView.Dock = System.Windows.Forms.DockStyle.Top;
      this.m_funcStatsListView.FullRowSelect = true;
      this.m_funcStatsListView.HideSelection = false;
      this.m_funcStatsListView.Location = new System.Drawing.Point(0, 15);
      this.m_funcStatsListView.Name = "m_funcStatsListView";
      this.m_funcStatsListView.Size = new System.Drawing.Size(307, 189);
      this.m_funcStatsListView.TabIndex = 1;
      this.m_funcStatsListView.UseCompatibleStateImageBehavior = false;
      this.m_funcStatsListView.View = System.Windows.Forms.View.Details;
      this.m_funcStatsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.ListView_ColumnClick);
      // 
      // chFuncItem
      // 
      this.chFuncItem.Text = "Item";
      this.chFuncItem.Width = 160;
      // 
      // chFuncValue
      // 
      this.chFuncValue.Text = "Value";
      this.chFuncValue.Width = 140;
      // 
      // m_labelAPIStats
      // 
      this.m_labelAPIStats.AutoSize = true;
      this.m_labelAPIStats.Dock = System.Windows.Forms.DockStyle.Top;
      this.m_labelAPIStats.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.m_labelAPIStats.Location = new System.Drawing.Point(0, 0);
      this.m_labelAPIStats.Name = "m_labelAPIStats";
      this.m_labelAPIStats.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
      this.m_labelAPIStats.Size = new System.Drawing.Size(104, 15);
      this.m_labelAPIStats.TabIndex = 0;
      this.m_labelAPIStats.Text = "Selected API Details";
      // 
      // panel2
      // 
      this.panel2.Controls.Add(this.m_filterTextBox);
      this.panel2.Controls.Add(this.filterOptPanel);
      this.panel2.Controls.Add(this.filterLabel);
      this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
      this.panel2.Location = new System.Drawing.Point(0, 0);
      this.panel2.Name = "panel2";
      this.panel2.Padding = new System.Windows.Forms.Padding(7);
      this.panel2.Size = new System.Drawing.Size(984, 51);
      this.panel2.TabIndex = 0;
      // 
      // m_filterTextBox
      // 
      this.m_filterTextBox.Dock = System.Windows.Forms.DockStyle.Top;
      this.m_filterTextBox.Location = new System.Drawing.Point(7, 22);
      this.m_filterTextBox.Name = "m_filterTextBox";
      this.m_filterTextBox.Size = new System.Drawing.Size(849, 20);
      this.m_filterTextBox.TabIndex = 1;
      this.m_filterTextBox.TextChanged += new System.EventHandler(this.FilterTextBox_TextChanged);
      // 
      // filterOptPanel
      // 
      this.filterOptPanel.Controls.Add(this.ergFilterLabel);
      this.filterOptPanel.Controls.Add(this.filterOptCheckBox);
      this.filterOptPanel.Dock = System.Windows.Forms.DockStyle.Right;
      this.filterOptPanel.Location = new System.Drawing.Point(856, 22);
      this.filterOptPanel.Name = "filterOptPanel";
      this.filterOptPanel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
      this.filterOptPanel.Size = new System.Drawing.Size(121, 22);
      this.filterOptPanel.TabIndex = 2;
      // 
      // ergFilterLabel
      // 
      this.ergFilterLabel.AutoSize = true;
      this.ergFilterLabel.Location = new System.Drawing.Point(7, 3);
      this.ergFilterLabel.Name = "ergFilterLabel";
      this.ergFilterLabel.Size = new System.Drawing.Size(90, 13);
      this.ergFilterLabel.TabIndex = 1;
      this.ergFilterLabel.Text = "Erg Filter Options:";
      // 
      // filterOptCheckBox
      // 
      this.filterOptCheckBox.Appearance = System.Windows.Forms.Appearance.Button;
      this.filterOptCheckBox.AutoSize = true;
      this.filterOptCheckBox.BackgroundImage = Resources.downGraph16;
      this.filterOptCheckBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
      this.filterOptCheckBox.Dock = System.Windows.Forms.DockStyle.Right;
      this.filterOptCheckBox.Location = new System.Drawing.Point(98, 0);
      this.filterOptCheckBox.Name = "filterOptCheckBox";
      this.filterOptCheckBox.Size = new System.Drawing.Size(23, 20);
      this.filterOptCheckBox.TabIndex = 0;
      this.filterOptCheckBox.Text = "  ";
      this.filterOptCheckBox.UseVisualStyleBackColor = true;
      this.filterOptCheckBox.CheckedChanged += new System.EventHandler(this.filterOptCheckBox_CheckedChanged);
      // 
      // filterLabel
      // 
      this.filterLabel.AutoSize = true;
      this.filterLabel.Dock = System.Windows.Forms.DockStyle.Top;
      this.filterLabel.Location = new System.Drawing.Point(7, 7);
      this.filterLabel.Name = "filterLabel";
      this.filterLabel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
      this.filterLabel.Size = new System.Drawing.Size(32, 15);
      this.filterLabel.TabIndex = 0;
      this.filterLabel.Text = "&Filter:";
      // 
      // imageList
      // 
      this.imageList.Images.Add(Resources.downGraph16);
      this.imageList.Images.Add(Resources.rightGraph16);
      this.imageList.TransparentColor = System.Drawing.Color.Transparent;
      this.imageList.Images.SetKeyName(0, "down-graph-16.png");
      this.imageList.Images.SetKeyName(1, "right-graph-16.png");
      // 
      // contextMenuStrip
      // 
      this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mainWndSelMenuItem});
      this.contextMenuStrip.Name = "contextMenuStrip";
      this.contextMenuStrip.Size = new System.Drawing.Size(218, 48);
      this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
      // 
      // mainWndSelMenuItem
      // 
      this.mainWndSelMenuItem.Name = "mainWndSelMenuItem";
      this.mainWndSelMenuItem.Size = new System.Drawing.Size(217, 22);
      this.mainWndSelMenuItem.Text = "Set erg(s) as main selection";
      this.mainWndSelMenuItem.Click += new System.EventHandler(this.mainWndSelMenuItem_Click);
      // 
      // F1HelpLabel
      // 
      this.F1HelpLabel.AutoSize = true;
      this.F1HelpLabel.Location = new System.Drawing.Point(4, 8);
      this.F1HelpLabel.Name = "F1HelpLabel";
      this.F1HelpLabel.Size = new System.Drawing.Size(122, 13);
      this.F1HelpLabel.TabIndex = 4;
      this.F1HelpLabel.Text = "Press F1 for more details.";
      this.F1HelpLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
      // 
      // ApiDetails
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(984, 562);
      this.Controls.Add(this.splitContainer);
      this.Controls.Add(this.panel1);
      this.Controls.Add(this.panel2);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MinimumSize = new System.Drawing.Size(640, 400);
      this.Name = "ApiDetails";
      this.helpProvider1.SetShowHelp(this, true);
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "API Details";
      this.Load += new System.EventHandler(this.ApiDetails_Load);
      this.VisibleChanged += new System.EventHandler(this.ApiDetails_VisibleChanged);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ApiDetails_FormClosed);
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ApiDetails_FormClosing);
      this.panel1.ResumeLayout(false);
      this.splitContainer.Panel1.ResumeLayout(false);
      this.splitContainer.Panel2.ResumeLayout(false);
      this.splitContainer.Panel2.PerformLayout();
      this.splitContainer.ResumeLayout(false);
      this.panel2.ResumeLayout(false);
      this.panel2.PerformLayout();
      this.filterOptPanel.ResumeLayout(false);
      this.filterOptPanel.PerformLayout();
      this.contextMenuStrip.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    #endregion
  }
}
