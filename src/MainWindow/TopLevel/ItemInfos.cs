/*
 * These types model the rows of a WinForms list: named groups and the API calls they contain.
 * ItemInfo builds its ListViewItem lazily on first access to LVI, tags it with itself, and passes
 * Selected through to it. ClearLVI drops that item, so the next LVI access builds a new one.
 * GroupInfo collects ApiInfo entries and carries a collapse flag. ApiInfo copies a log entry's
 * call data at construction, but reads its ErgId from a shared ErgId object on every access.
 */
using System.Collections.Generic;
using DBCommon;
using Framealyzer;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace Framealyzer.MainWindow.TopLevel
{
    public class ItemInfo
    {
        private ListViewItem m_lvi = null;

        /// <summary>
        /// After this, Selected reads false and ignores writes until LVI builds a new item, so any
        /// previous selection is not carried over.
        /// </summary>
        public void ClearLVI()
        {
            m_lvi = null;
        }

        public string Name
        {
            get;
            protected set;
        }

        /// <summary>
        /// Only the length of this array is read: LVI adds that many new subitems to each item it
        /// builds.
        /// </summary>
        private static ListViewItem.ListViewSubItem[] m_dummySubItems = new ListViewItem.ListViewSubItem[] {
                new ListViewItem.ListViewSubItem(),
                new ListViewItem.ListViewSubItem(),
                new ListViewItem.ListViewSubItem(),
                new ListViewItem.ListViewSubItem()
            };

        public bool Selected
        {
            get
            {
                // Before LVI has been read, no item exists, so the item counts as unselected.
                if (m_lvi == null)
                {
                    return false;
                }
                return m_lvi.Selected;
            }

            set
            {
                // A write made before the item exists is dropped, not stored for later.
                if (m_lvi != null)
                {
                    m_lvi.Selected = value;
                }
            }
        }

        public ListViewItem LVI
        {
            get
            {
                if (m_lvi == null)
                {
                    m_lvi = new ListViewItem();
                    for (int i = 0; i < m_dummySubItems.Length; i++)
                    {
                        m_lvi.SubItems.Add(new ListViewItem.ListViewSubItem());
                    }
                    // The Tag points back to this object, so code handling the list can recover
                    // the ItemInfo from a ListViewItem.
                    m_lvi.Tag = this;
                }

                return m_lvi;
            }
        }
    }

    public class GroupInfo : ItemInfo
    {
        private List<ApiInfo> m_apiInfos = new List<ApiInfo>();

        public GroupInfo(string name) 
        {
            Name = name;
        }

        /// <summary>
        /// This appends with no null or duplicate check, in call order.
        /// </summary>
        public void AddApi(ApiInfo api)
        {
            m_apiInfos.Add(api);
        }

        public bool Collapsed
        {
            get;
            set;
        }

        /// <summary>
        /// This returns the group's own list, so changes made through it change the group.
        /// </summary>
        public List<ApiInfo> APIs
        {
            get { return m_apiInfos; }
        }
    }

    public class ApiInfo : ItemInfo
    {
        /// <summary>
        /// Several ApiInfo objects may hold the same ErgId instance, so an update to its Id shows
        /// up in all of them.
        /// </summary>
        private ErgId m_ergId;

        public ApiInfo(Database.Elements.LogEntry entry, int ergIndex, ErgId ergId)
        {
            m_ergId = ergId;
            CallSubType = entry.MyLiaison.GetCallSubType();
            Id = (uint)((Database.Elements.Element)entry).Id;
            ParentId = entry.MyLiaison.GetParentId();
            ErgIndex = ergIndex;
            Name = entry.MyLiaison.GetCall(false);
            // GetParams fills this out parameter with the call's return value, which is stored as
            // RetVal.
            uint retVal;
            Params = new NameValueCollection(entry.MyLiaison.GetParams(out retVal));
            RetVal = retVal;
        }

        public CALL_SUB_TYPE CallSubType
        {
            get;
            private set;
        }

        public uint Id
        {
            get;
            private set;
        }

        public uint ParentId
        {
            get;
            private set;
        }

        public int ErgIndex
        {
            get;
            private set;
        }

        public NameValueCollection Params
        {
            get;
            private set;
        }

        public uint RetVal
        {
            get;
            private set;
        }

        /// <summary>
        /// The value is read from the shared ErgId on each access, so it shows the latest value
        /// assigned there.
        /// </summary>
        public ID ErgId
        {
            get { return m_ergId.Id; }
        }
    }
}
