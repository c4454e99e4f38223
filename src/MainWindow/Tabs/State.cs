/*
 * Shows render state for the selected ergs in property grids, one tab per state component, plus
 * DirectX 9 tabs for lights, matrices, palettes and clip planes. InitializeContents builds the
 * tabs from a temporary State's components and then maps each erg that has state to its
 * StateBlock. On a selection change or a database revert, UpdateSelection runs under a lock. It
 * groups the selected ergs' components by index and collects their handles. It then posts
 * ApplyComponentStates to the UI thread to bind the grids, and the progress tracker is busy in
 * between. An edit in any grid notifies every current liaison, and DeleteContents tears everything
 * down so that it can be built again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Database;
using Database.Liaisons;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using DBCommon;
using Database.Liaisons.DX1x.Structures;
using Database.Elements;

using Framealyzer.MainWindow.Controls;
using Framealyzer.Internals;
using Database.Liaisons.DX9.Structures;
using Database.Liaisons.OGL.Structures;

namespace Framealyzer.MainWindow.Tabs
{
	/// <summary>
	/// Summary description for State.
	/// </summary>
	public class State : UserControl, IControl
	{
		#region Private Members

		/// <summary>
		/// Maps erg ID to StateBlock and is filled in ProcessStateBlocks; Dictionary.Add throws on
		/// a duplicate ID.
		/// </summary>
		private System.Collections.Generic.Dictionary<ID, StateBlock> m_states = new System.Collections.Generic.Dictionary<ID, StateBlock>();
		/// <summary>
		/// Grid i shows component i of GetComponents, and UpdateSelection and ApplyComponentStates
		/// both depend on this order.
		/// </summary>
		private System.Collections.Generic.List<PropertyGrid>        m_propertyGrids = new System.Collections.Generic.List<PropertyGrid>();
		private List<ID>                                            m_currentlyActiveErgs = new List<ID>();
		/// <summary>
		/// Liaisons of the selected ergs that had a state block; propGrid_PropertyValueChanged
		/// notifies each of them.
		/// </summary>
		private List<Database.Liaisons.State>                       m_currentStates = new List<Database.Liaisons.State>();
		private List<Erg>                                           m_ergs = null;
		private ComponentProgressTracker m_tracker = Main.MasterProgress.CreateClient();
		/// <summary>
		/// Serializes the revert handler and ErgSelectionChanged, so that only one of them rebuilds
		/// the selection at a time.
		/// </summary>
		private Object m_updateLock = new Object();
		private System.Windows.Forms.HelpProvider helpProvider1;
		private TabControl componentTabControl;
		private IContainer components;

		private MainWindow.Tabs.StateControls.Lights    m_stateLights = null;
		private StateMatrices m_stateMatrices = null;
		private Palettes m_statePalettes = null;
		private ClipPlanes m_stateClipPlanes = null;
		/// <summary>
		/// The four helper fields above are created, used and deleted only when this flag is true,
		/// and stay null otherwise.
		/// </summary>
		private bool m_bDX9 = false; //are we in dx9 mode?!

		#endregion

		#region Construction and Destruction

		public State()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			Main.ErgManager.RegisterControl( this, this, NOTIFICATIONS.Normal, GROUPSTOCALCULATE.Nothing );

			//Set the help namespace for this tab
			helpProvider1.HelpNamespace = GT.OnlineHelp.GetURLRoot() + "Tab_State.htm";

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Web Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.componentTabControl = new System.Windows.Forms.TabControl();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.SuspendLayout();
			// 
			// componentTabControl
			// 
			this.componentTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.componentTabControl.Location = new System.Drawing.Point(0, 0);
			this.componentTabControl.Name = "componentTabControl";
			this.componentTabControl.SelectedIndex = 0;
			this.helpProvider1.SetShowHelp(this.componentTabControl, true);
			this.componentTabControl.Size = new System.Drawing.Size(352, 374);
			this.componentTabControl.TabIndex = 2;
			// 
			// State
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.componentTabControl);
			this.Name = "State";
			this.Size = new System.Drawing.Size(352, 374);
			this.ResumeLayout(false);

		}
		#endregion

		#region Private Members

		/// <summary>
		/// Matches by prefix, and the first tab in order wins, so "Light" selects a tab titled
		/// "Lights". It throws if no tab matches.
		/// </summary>
		public void SelectStateSubTabByName( string tab_name )
		{
			for (int i = 0; i < componentTabControl.TabCount; i++)
			{
				TabPage tab = componentTabControl.TabPages[i] as TabPage;
				if (tab.Text.StartsWith(tab_name))
				{
					componentTabControl.SelectedIndex = i;
					return;
				}
			}

			throw new GT.ManagedException(GT.MANAGED_ERROR_CLASS.ERRTYPE_SANITY_CHECK, 
				GT.MANAGED_RETURN.RETURN_NOT_FOUND, "Cannot find sub tab with text: " + tab_name);
		}

		/// <summary>
		/// A null name expands every item. Any other name first collapses all items and then
		/// expands each item whose label equals it exactly.
		/// </summary>
		private void ExpandPropertyGridItem(string name, GridItemCollection GridItems)
		{
			if (name == null)
			{
				foreach (GridItem gridItem in GridItems)
				{
					gridItem.Expanded = true;
				}
			}
			else
			{
				foreach (GridItem gridItem in GridItems)
				{
					gridItem.Expanded = false;
				}

				foreach (GridItem gridItem in GridItems)
				{
					if (gridItem.Label == name)
					{
						gridItem.Expanded = true;
					}					
				}
			}
		}

		/// <summary>
		/// Sets a public property by name through reflection; if no such property exists,
		/// GetProperty returns null and the next line throws NullReferenceException.
		/// </summary>
		private void EditStateValue(object target, string name, object value)
		{
			Type type = target.GetType();
			PropertyInfo prop = type.GetProperty(name);
			prop.SetValue(target, value, null);
		}

		void EditShaderStates(SamplerStates      ShaderStates, 
                                    string      StateGroupName, 
                                    string      StateName, 
                                    object      value,
                                    GridItemCollection  GridColl)
		{
			Type Group1 = null;
			PropertyInfo[] Group1Props = null;
			PropertyInfo StateGroup = null;
			object stateObject = null;

			Group1 = ShaderStates.GetType();
			// With no group name given, only the first public property is considered: if its value
			// is null the method returns without editing, and otherwise its name becomes the
			// group.
			if (StateGroupName == null)
			{
				//Take the first property in Group1
				Group1Props = Group1.GetProperties();

				if (0 == Group1Props.Length)
					return;

				foreach(PropertyInfo Test in Group1Props)
				{
					stateObject = Test.GetValue(ShaderStates, null);
					if (null == stateObject)
						break;

					StateGroupName = Test.Name;
					break;
				}

				if (null == stateObject)
					return;
			}

			// The group is fetched again by name, which also handles a group name supplied by the
			// caller.
			StateGroup = Group1.GetProperty(StateGroupName);
			stateObject = StateGroup.GetValue(ShaderStates, null);

			EditStateValue(stateObject, StateName, value);

			ExpandPropertyGridItem(StateGroupName, GridColl);
		}

		#endregion

		public string GetPropertyValueDisplay(string pageName, string propertyName)
		{
			// Takes the first grid whose name contains pageName. Grid names are "propGrid" plus
			// the component name without spaces, so "Blend State" is found as "BlendState".
			PropertyGrid propGrid = m_propertyGrids.Find(
				delegate(PropertyGrid grid)
				{
					return (grid.Name.Contains(pageName));
				});

			if (propGrid != null)
			{
				object selectedObject = propGrid.SelectedObject;				
				if (selectedObject != null)
				{
					PropertyDescriptor prop = TypeDescriptor.GetProperties(selectedObject)[propertyName];
					if (prop != null)
					{
						// With several objects selected, SelectedObject returns the first of them.
						// A missing grid, object or property yields "".
						string val = prop.GetValue(selectedObject).ToString();	
						return val;
					}
				}
			}			
			return "";
		}

		#region Init Component

		private void InitializeStateComponents()
		{
			// DX9 mode applies only to the DirectX API at version 9.
			m_bDX9 = Main.Cutie.GraphicsApi == GRAPHICS_API.DIRECTX && 
					 GRAPHICS_DX_VERSION.DirectX_9 == Main.Cutie.GraphicsDXVersion;

			// Initialize a temporary State so that we can initialize the displays and then let the user switch ergs.
			Database.Liaisons.State tempState = LiaisonsBase.MisterOfficer.SudoMakeMeAState((ID)0);

			// The temporary state with ID 0 serves only to list components; each one becomes a tab
			// and a grid in the same order.
			StateComponent[] arrCompenents = tempState.GetComponents();

			// Iterate over the array so we can determine what tabs are needed etc
			foreach (StateComponent myCompone in arrCompenents)
			{
				// Create tab page
				TabPage componentTabPage = new TabPage(myCompone.GetComponentName());
				this.componentTabControl.TabPages.Add(componentTabPage);

				// Create component and bind
				PropertyGrid propGrid = new PropertyGrid();
				propGrid.Parent = componentTabPage;

				// Dock it and add the event handlers
				propGrid.Dock = DockStyle.Fill;
				propGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(propGrid_PropertyValueChanged);
				
				// GetPropertyValueDisplay finds the grid later by this name.
				propGrid.Name = "propGrid" + myCompone.GetComponentName().Replace(" ", "");
				m_propertyGrids.Add(propGrid);
			}

			// Create tab page for DX9
			if (m_bDX9)
			{
				TabPage lightsTab = new TabPage(Program.ResourceManager.GetString("TabName_Lights", Program.CultureInfo));
				componentTabControl.TabPages.Add(lightsTab);
				m_stateLights = new MainWindow.Tabs.StateControls.Lights(lightsTab);

				TabPage matricesTab = new TabPage(Program.ResourceManager.GetString("TabName_Matrices", Program.CultureInfo));
				componentTabControl.TabPages.Add(matricesTab);
				m_stateMatrices = new StateMatrices(matricesTab);

				TabPage palettesTab = new TabPage(Program.ResourceManager.GetString("TabName_Palettes", Program.CultureInfo));
				componentTabControl.TabPages.Add(palettesTab);
				m_statePalettes = new Palettes(palettesTab);

				TabPage clipPlanesTab = new TabPage(Program.ResourceManager.GetString("TabName_ClipPlanes", Program.CultureInfo));
				componentTabControl.TabPages.Add(clipPlanesTab);
				m_stateClipPlanes = new ClipPlanes(clipPlanesTab);
			}
		}

		#endregion

		#region IControl Implementation

		/// <summary>
		/// Initializes the control. Unlike Change this method is NOT guaranteed to run on the main thread (as is control creation in general).
		/// That means accessing any GUI elements must be done with great care (see Invoke etc).
		/// </summary>
		void IControl.InitializeContents()
		{
			// The grids are created first, because UpdateSelection sizes its buckets from
			// m_propertyGrids.
			InitializeStateComponents();
			
			List<Erg> ergs = Main.Cutie.GetErgs();
				
			ProcessErgs( ergs );
		}

		void IControl.DeleteContents()
		{
			// First destroy all latent controls.
			foreach( PropertyGrid grid in m_propertyGrids )
			{
				grid.Dispose();
			}

			if (m_bDX9)
			{
				// These helpers exist only in DX9 mode.
				m_stateLights.Deleting();
				m_stateMatrices.Deleting();
				m_statePalettes.Deleting();
				m_stateClipPlanes.Deleting();
			}

			m_propertyGrids.Clear();
			componentTabControl.TabPages.Clear();
			m_states.Clear();
			// Clearing m_states lets InitializeContents run again without a duplicate-key
			// exception in ProcessStateBlocks.
			m_currentStates.Clear();
		}
		#endregion

		private void ProcessErgs(List<Erg> ergs)
		{
			m_ergs = ergs;

			List<StateBlock> stateBlocks = Main.Cutie.GetStateBlocks();

			ProcessStateBlocks( stateBlocks );
		}

		public void ProcessStateBlocks( List<StateBlock> stateBlocks )
		{
			// Ergs and blocks are paired by position: ergs [A, B] with blocks [s0, s1] give A→s0
			// and B→s1. There must be at least as many blocks as ergs, or indexing throws.
			List<Erg> ergs = Main.Cutie.GetErgsWithState();
			int index = 0;
			foreach( Erg erg in ergs )
			{
				StateBlock G3DState = stateBlocks[index++];

				m_states.Add( erg.Id, G3DState );
			}

			Database.FrameDB.MrsCutie.RegisterOnRevertHandler(OnRevertHandler);
		}

		private void OnRevertHandler(object source, EventArgs args)
		{
			lock (m_updateLock)
			{
				UpdateSelection();
			}
		}

		public void ErgSelectionChanged( List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive )
		{
			lock (m_updateLock)
			{
				// The caller's list is kept by reference.
				m_currentlyActiveErgs = currentlyActive;

				UpdateSelection();
			}
		}

		private void UpdateSelection()
		{
			int num_components = m_propertyGrids.Count;
			List<ID> lightHandles = new List<ID>();
			List<ID> matrixHandles = new List<ID>();
			List<ID> paletteHandles = new List<ID>();
			List<ID> clipPlaneHandles = new List<ID>();
			
			m_currentStates.Clear();
			// The tracker stays busy until ApplyComponentStates clears it on the UI thread.
			m_tracker.Busy = true;

			if (0 == m_currentlyActiveErgs.Count)
			{
				// An empty selection posts null, which clears every grid; the object[] wrapper
				// passes one null argument rather than no arguments.
				this.BeginInvoke(new ApplyComponentStatesDelegate(ApplyComponentStates), new object[] { null });
			}
			else
			{
				//Organize all compoenents going with each other
				List<List<StateComponent>> componentToPropStates = new List<List<StateComponent>>(num_components);
				// There is one bucket per grid, so bucket i collects component i from every
				// selected erg.
				for (int i = 0; i < num_components; ++i)
				{
					componentToPropStates.Add(new List<StateComponent>());
				}

				foreach (ID erg_id in m_currentlyActiveErgs)
				{
					// Get state for the erg
					if (!m_states.ContainsKey(erg_id))
						continue;

					StateBlock erg_state = m_states[erg_id];
					Database.Liaisons.State erg_liaison = erg_state.MyLiaison;

					StateComponent[] components = erg_liaison.GetComponents();

					for (int i = 0; i < num_components; ++i)
					{
						// Null components are skipped, so a bucket can hold fewer entries than
						// there are selected ergs.
						if (null != components[i]) //may not exist if DX9
						{
							componentToPropStates[i].Add(components[i]);
						}
					}

					//Get lights
					ID lights = erg_liaison.GetLights();
					// Handles whose value is 0 are left out; for example, two ergs with light
					// handles 5 and 0 give the list [5].
					if (0 != lights.value)
						lightHandles.Add(lights);

					//Get matrices
					ID matrices = erg_liaison.GetMatrixSet();
					if (0 != matrices.value)
						matrixHandles.Add(matrices);
                   
					//Get palettes
					ID palettes = erg_liaison.GetPalettes();
					if (0 != palettes.value)
						paletteHandles.Add(palettes);

					ID clipPlanes = erg_liaison.GetClipPlanes();
					if (0 != clipPlanes.value)
						clipPlaneHandles.Add(clipPlanes);

					m_currentStates.Add(erg_liaison);
				} //end loop through selected erg's

				// The lists are built fresh on each call and handed to the UI thread, which binds
				// them asynchronously.
				this.BeginInvoke(new ApplyComponentStatesDelegate(ApplyComponentStates), componentToPropStates);

			} //end else

			//Lights, matrices, palettes and clip planes
			if (m_bDX9)
			{
				m_stateLights.LightSelectionChanged(lightHandles);
				m_stateMatrices.MatrixSelectionChanged(matrixHandles);
				m_statePalettes.PaletteSelectionChanged(paletteHandles);
				m_stateClipPlanes.ClipPlaneSelectionChanged(clipPlaneHandles);
			}
		}//end fcn

		delegate void ApplyComponentStatesDelegate(List<List<StateComponent>> componentStates);

		private void ApplyComponentStates(List<List<StateComponent>> componentStates)
		{
			for (int i = 0; i < m_propertyGrids.Count; ++i)
			{
				if (null != componentStates)
				{
					// When a grid receives several objects, it shows their shared properties and
					// applies an edit to every one of them.
					m_propertyGrids[i].SelectedObjects = componentStates[i].ToArray();
				}
				else
				{
					m_propertyGrids[i].SelectedObject = null;
				}
			}
			// Busy is cleared here in both cases, after the grids are bound.
			m_tracker.Busy = false;
		}

		private void propGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			foreach (Database.Liaisons.State liaison in m_currentStates)
			{
				// Every liaison in the current selection is notified, and then the edited grid is
				// redrawn.
				liaison.PropertyValueChanged();
			}

			((PropertyGrid)s).Refresh();
		}
	}
}
