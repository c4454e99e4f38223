using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using DBCommon;
using GT;
using Database;
using Database.Elements;
using Database.Liaisons;

using Main = Framealyzer.Main;
using Framealyzer.Internals;
using Framealyzer.MainWindow.Controls;
using Framealyzer.Properties;
using System.Drawing;
using System.Threading;
using System.Drawing.Imaging;

namespace Framealyzer.MainWindow.Tabs
{
	public class Texture : UserControl, IControl
	{
		private static Database.FrameDB Cutie { get { return Database.FrameDB.MrsCutie; } }
		private class TextureReference
		{
			public int count;
			public HashSet<StateBlock> states = new HashSet<StateBlock>();
			public List<ID> ergIDs = new List<ID>();
		}

		private class TextureInfo
		{
			public string type;
			public string size;
			public string format;
			public int imageIndex;
		}

		private class MipRestrictions
		{
			public Dictionary<ID, int> ergRestrictions = new Dictionary<ID, int>();
		}

		private const int THUMBNAIL_SIZE = 64;

		private const int Thumbnail_Loading = 0;
		private const int Thumbnail_DataOnly = 1;
		private const int Thumbnail_Empty = 2;

		Dictionary<ID, StateBlock> m_states = new Dictionary<ID, StateBlock>();
		Dictionary<ID, int> m_textureIdToInfoIndex = new Dictionary<ID, int>();
		Dictionary<ID, HashSet<ID>> m_texIdToErgSet = new Dictionary<ID, HashSet<ID>>();
		List<TextureInfo> m_info = new List<TextureInfo>();
		Dictionary<ID, int> m_textureIdToNodeIndex = new Dictionary<ID, int>();
		Dictionary<ID, string> m_textureTips = new Dictionary<ID, string>();
		ToolTip m_textureToolTip = new ToolTip() { AutoPopDelay = 10000, InitialDelay = 0, ReshowDelay = 0 };
		Queue<ID> m_pendingTextures = new Queue<ID>();
		Dictionary<ID, MipRestrictions> m_texRestrictions = new Dictionary<ID, MipRestrictions>();
		ImageViewer m_imageViewer;
		HexViewer m_hexViewer;
		List<ID> m_ergIDs;
		bool m_updatingMipState = true;
		bool m_uniqueMipSetting = true;

		Dictionary<ID, TextureReference> m_textureReferences;
		
		Thread m_loadingThread;
		Framealyzer.MainWindow.Controls.ComponentProgressTracker m_tracker = Main.MasterProgress.CreateClient();
		TextureLoader m_completedTextureLoad;
		bool m_dieThreadDie = false;

		SurfaceBitmap[] m_currentMips;
		List<ID> m_currentlySelected;
		SurfaceBitmap m_currentImage;
		Dictionary<ID, HexViewer.DisplayInfo> m_hexSavedDisplaySettings = new Dictionary<ID, HexViewer.DisplayInfo>();
		Dictionary<ID, bool> m_textureSavedDisplaySettings = new Dictionary<ID, bool>();
		
		ID m_hexCurrentObject = ID.Invalid;
		bool m_hexCurrentlyActive = false;

		public Texture()
		{
			this.InitializeComponent();
			this.InitializeControls();
			Main.ErgManager.RegisterControl(this, this, NOTIFICATIONS.NeedsInvoke, GROUPSTOCALCULATE.Nothing);



			helpProvider1.HelpNamespace = GT.OnlineHelp.GetURLRoot() + "Tab_Texture.htm";
		}

		void InitializeControls()
		{
            this.Dock = DockStyle.Fill;
			
			m_imageViewer = new ImageViewer("texture");
			m_imageViewer.Dock = DockStyle.Fill;
			m_imageViewer.Parent = splitContainer1.Panel2;
			m_imageViewer.AllowDDSSave = true;
			m_imageViewer.SaveTexture += new EventHandler<TextureSaveCommandEventArguments>(ImageViewerSaveTexture);

			m_hexViewer = new HexViewer(true);
			m_hexViewer.Dock = DockStyle.Fill;
			m_hexViewer.Parent = splitContainer1.Panel2;
			m_hexViewer.Visible = false;

			// Set up the ImageList
			ImageList images = new ImageList();
			Size thumbSize = images.ImageSize;
			thumbSize.Height = THUMBNAIL_SIZE;
			thumbSize.Width = THUMBNAIL_SIZE;
			images.ImageSize = thumbSize;
			images.ColorDepth = ColorDepth.Depth24Bit;

			images.Images.Add(Framealyzer.Properties.Resources.LoadingThumbnail);
			images.Images.Add(Framealyzer.Properties.Resources.DataOnlyThumbnail);
			images.Images.Add(Framealyzer.Properties.Resources.LoadingFailedThumbnail);

			TextureInfo info0 = new TextureInfo();
			string empty = "";
			info0.type = empty;
			info0.size = empty;
			info0.format = empty;
			info0.imageIndex = Thumbnail_Loading;
			m_info.Add(info0);

			this.listViewTextures.LargeImageList = images;

			string label = "hi";
			this.listViewTextures.Columns.Add(label);
			this.listViewTextures.Columns.Add(label);
			this.listViewTextures.Columns.Add(label);
			this.listViewTextures.Columns.Add(label);
			this.listViewTextures.TileSize = new System.Drawing.Size(310, THUMBNAIL_SIZE + 4);

			this.listViewSubImages.LargeImageList = images;

			this.listViewTextures.SelectedIndexChanged += new EventHandler(listViewTextures_SelectedIndexChanged);
			this.listViewTextures.MouseHover += new EventHandler(listViewTextures_MouseHover);
			this.listViewTextures.ItemMouseHover += new ListViewItemMouseHoverEventHandler(listViewTextures_ItemMouseHover);
			this.listViewSubImages.SelectedIndexChanged += new EventHandler(listViewSubImages_SelectedIndexChanged);
			this.trackMipView.ValueChanged += new EventHandler(trackMipView_ValueChanged);
			this.trackMipRestriction.ValueChanged += new EventHandler(trackMipRestriction_ValueChanged);
			this.cbBinary.CheckStateChanged += new EventHandler(cbBinary_CheckStateChanged);

			ContextMenuStrip cms = new ContextMenuStrip();
			this.listViewTextures.ContextMenuStrip = cms;

			m_loadingThread = new Thread(LoadingThread);
			m_loadingThread.Name = "Texture Tab background loader";
			m_loadingThread.IsBackground = true;
			m_loadingThread.Start();

			ResetControlStates();

			Cutie.RegisterOnRevertHandler(OnRevertHandler);
		}

		void ImageViewerSaveTexture(object sender, TextureSaveCommandEventArguments e)
		{
			// DDS saves write the native surface. Other extensions are mapped to a GDI+
			// ImageFormat.
			if (e.Extension == ".dds")
			{
				m_currentImage.SaveAsNativeFormat(e.FilePath);
			}
			else
			{
				using (FileStream fs = new FileStream(e.FilePath, FileMode.Create))
				{
					System.Drawing.Imaging.ImageFormat format = null;
					switch (e.Extension)
					{
						case ".png":
							format = System.Drawing.Imaging.ImageFormat.Png;
							break;
						case ".jpg":
							format = System.Drawing.Imaging.ImageFormat.Jpeg;
							break;
						case ".bmp":
							format = System.Drawing.Imaging.ImageFormat.Bmp;
							break;
					}

					m_currentImage.Bitmap.Save(fs, format);
				}
			}
		}

		void IControl.InitializeContents()
		{
			if (Cutie.GraphicsApi == GRAPHICS_API.OPENGL)
			{
				this.label2.Visible = false;
				this.textMipRestriction.Visible = false;
				this.trackMipRestriction.Visible = false;
			}

			this.m_imageViewer.AllowDDSSave = Cutie.CanSaveTextureAsDirectDrawSurface();

			// Get the list of all Ergs
			List<Erg> ergs = Main.Cutie.GetErgs();

			ProcessErgs(ergs);
		}

		void IControl.DeleteContents()
		{
			// Stops the loader thread and waits for it, so it ends before the tab's contents are
			// torn down.
			m_dieThreadDie = true;
			m_loadingThread.Join();
		}

		void OnRevertHandler(object source, EventArgs args)
		{
			// The revert notice may come from another thread, so the work is moved onto the UI
			// thread.
			this.Invoke(new Database.VoidCallback(ReallyRevert));
		}

		void ReallyRevert()
		{
			// A revert drops all recorded restrictions, then redisplays the selection so the
			// trackbars go back to 0.
			m_texRestrictions = new Dictionary<ID, MipRestrictions>();
			listViewTextures_SelectedIndexChanged(null, null);
		}

		void ResetControlStates()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new Database.VoidCallback(ResetControlStates));
				return;
			}

			// Holds m_updatingMipState while resetting, so the Value = 0 writes are not taken as
			// user clamps.
			m_updatingMipState = true;

			// Update the Mip Level trackbars
			this.trackMipView.Enabled = false;
			this.trackMipView.Minimum = 0;
			this.trackMipView.Maximum = 1;
			this.trackMipView.Value = 0;

			this.trackMipRestriction.Enabled = false;
			this.trackMipRestriction.Minimum = 0;
			this.trackMipRestriction.Maximum = 1;
			this.trackMipRestriction.Value = 0;

			// Blank the image
			this.textMipView.Text = "0";
			this.textMipRestriction.Text = "0";
			this.listViewSubImages.Items.Clear();
			this.m_currentImage = null;
			
			this.m_imageViewer.SetImage(null, null);

			// The hex settings of the outgoing texture are saved before the hex state is cleared,
			// so they are kept for the next time that texture is shown.
			SaveHexDisplaySettingsForCurrentTexture();
			m_hexCurrentlyActive = false;
			m_hexCurrentObject = ID.Invalid;

			this.cbBinary.Checked = false;
			this.cbBinary.Enabled = false;

			// Clear the context menu
			this.listViewTextures.ContextMenuStrip.Items.Clear();

			m_updatingMipState = false;
		}

		void ProcessErgs(List<Erg> ergs)
		{
			// Get the list of Erg IDs with states
			List<Erg> ergsWithStates = Main.Cutie.GetErgsWithState();
			m_ergIDs = new List<ID>(ergsWithStates.Count);
			foreach (Erg erg in ergsWithStates)
				m_ergIDs.Add(erg.Id);

			{
				// Get the state blocks

				List<StateBlock> stateBlocks = Main.Cutie.GetStateBlocks();
				ProcessStateBlocks(stateBlocks);
			}
		}

		/// <summary>
		/// Pairs state blocks with ergs by position: stateBlocks[i] belongs to m_ergIDs[i].
		/// ProcessErgs must fill m_ergIDs from the same ergs-with-state list first. m_states.Add
		/// throws if an erg ID appears twice.
		/// </summary>
		protected void ProcessStateBlocks(List<StateBlock> stateBlocks)
		{
			// build texture ID -> erg information
			for (int ii = 0; ii < stateBlocks.Count; ++ii)
			{
				ID erg_id = m_ergIDs[ii];
				StateBlock state = stateBlocks[ii];
				m_states.Add(erg_id, state);

				List<ID> texIDs = state.MyLiaison.GetTextureIds();
				for (int jj = 0; jj < texIDs.Count; ++jj)
				{
					ID texID = texIDs[jj];
					HashSet<ID> idSet;
					if (!m_texIdToErgSet.TryGetValue(texID, out idSet))
					{
						// Didn't find this texture ID structure; make one
						idSet = new HashSet<ID>();
						m_texIdToErgSet.Add(texID, idSet);
					}

					idSet.Add(erg_id);
				}
			}
		}

		/// <summary>
		/// Called when the selection of currently active Ergs changes.
		/// </summary>
		public void ErgSelectionChanged(List<ID> currentlyActive, List<ID> newlyActive, List<ID> newlyInactive)
		{
			// Turn off node view redrawing
			this.listViewTextures.BeginUpdate();

			// Remove all the nodes
			this.listViewTextures.Items.Clear();
			ResetControlStates();
			m_textureIdToNodeIndex.Clear();

			// The queue is shared with LoadingThread, so every access is under this lock.
			lock (m_pendingTextures)
			{
				m_pendingTextures.Clear();
			}

			// refcount the resources hooked to active ergs
			// dump results into m_textureReferences
			m_currentlySelected = currentlyActive;
			// Each use of a texture by an active erg counts once, so the count and ergIDs can hold
			// one erg more than once if it binds the texture in several places. The tooltip code
			// removes those duplicates with Distinct.
			m_textureReferences = new Dictionary<ID, TextureReference>();
			foreach (ID id in currentlyActive)
			{
				StateBlock block;
				if (m_states.TryGetValue(id, out block))
				{
					List<ID> texIDs = block.MyLiaison.GetTextureIds();
					for (int ii = 0; ii < texIDs.Count; ++ii)
					{
						ID texID = texIDs[ii];
						TextureReference tr;
						if (!m_textureReferences.TryGetValue(texID, out tr))
						{
							tr = new TextureReference();
							m_textureReferences[texID] = tr;
						}
						++tr.count;
						tr.states.Add(block);
						tr.ergIDs.Add(id);
					}
				}
			}

			// main list maps texture id->node index
			foreach (KeyValuePair<ID, TextureReference> kvp in m_textureReferences)
			{
				ID texID = kvp.Key;
				int count = kvp.Value.count;
				// A texture with no cached info gets index 0, the loading placeholder, and is
				// queued for the background loader. Cached textures show their info at once.
				int texInfoIndex = 0;
				m_textureIdToInfoIndex.TryGetValue(texID, out texInfoIndex);
				TextureInfo info = m_info[texInfoIndex];
				string useCount = string.Format(count == 1 ? LocalizationStrings.Texture_UseCount1 : LocalizationStrings.Texture_UseCountN, count);

				// The node index is the item's position in the list and stays valid only until the
				// list is rebuilt. Loader callbacks look items up through this map, so it is
				// cleared above together with the items.
				m_textureIdToNodeIndex[texID] = this.listViewTextures.Items.Count;
				
				ListViewItem item = new ListViewItem(new string[] { info.type, info.size, info.format, useCount }, info.imageIndex);
				item.Tag = texID;
				this.listViewTextures.Items.Add(item);

				if (texInfoIndex == Thumbnail_Loading)
					lock (m_pendingTextures)
						m_pendingTextures.Enqueue(texID);
			}

			if (this.listViewTextures.Items.Count != 0)
				this.listViewTextures.Items[0].Selected = true;

			this.listViewTextures.EndUpdate();

			m_textureTips.Clear();
			m_textureToolTip.SetToolTip(listViewTextures, null);
		}

		/// <summary>
		/// Called when LoadingThread finishes loading a texture.
		/// </summary>
		private void TextureLoadComplete(TextureLoader loader)
		{
			ID texID = loader.m_elementId;
			int nodeIdx;
			if (!m_textureIdToNodeIndex.TryGetValue(texID, out nodeIdx))
				return;

			ListViewItem textureNode = this.listViewTextures.Items[nodeIdx];

			bool thumbIsGood = false;
			bool sendToRawViewer = false;

			// General texture, continue loading
			if (loader.Surfaces != null)
			{
				// The first surface of the first mip sets the size, the format and whether
				// conversion worked.
				SurfaceBitmap sb = loader.Surfaces[0][0];
				Bitmap FirstMip = sb.Bitmap;

				TextureInfo info;
				if (!GetTextureInfo(texID, out info))
				{
					info.format = loader.Surfaces[0][0].GetNativeFormatName();

					switch (loader.TypeOfTexture)
					{
						case TextureLoader.TextureType.TEX_2D:
							info.size = string.Format("{0}x{1}", FirstMip.Width, FirstMip.Height);
							info.type = LocalizationStrings.Texture_Type2D;
							break;
						case TextureLoader.TextureType.CUBE_MAP:
							info.size = string.Format("{0}x{1}", FirstMip.Width, FirstMip.Height);
							info.type = LocalizationStrings.Texture_TypeCubemap;
							break;
						case TextureLoader.TextureType.VOLUME_MAP:
							// For volume maps the depth is taken from the number of surface
							// arrays. For example, 3 arrays of 16x16 give "16x16x3".
							info.size = string.Format("{0}x{1}x{2}", FirstMip.Width, FirstMip.Height, loader.Surfaces.Length);
							info.type = LocalizationStrings.Texture_TypeVolume;
							break;
					}


					// small list maps the mips of current texture to index into big list
					info.imageIndex = this.listViewTextures.LargeImageList.Images.Count;

					if (!sb.ConversionFailed)
					{
						for (int ii = 0; ii < loader.Surfaces.Length; ++ii)
						{
							Bitmap bmpMip = loader.Surfaces[ii][0].Bitmap;

							Rectangle sizeStrip = new Rectangle(0, 0, bmpMip.Width, bmpMip.Height);
							// Converting to 24bpp RGB drops alpha, to match the image list's
							// Depth24Bit colour depth.
							Bitmap bmpStripped = bmpMip.Clone(sizeStrip, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

							Image thumb = new Bitmap(THUMBNAIL_SIZE, THUMBNAIL_SIZE);
							using (Graphics gfx = System.Drawing.Graphics.FromImage(thumb))
							{
								// Images larger than the thumbnail are smoothed when shrunk.
								// Smaller ones are enlarged with nearest neighbour so single
								// texels stay sharp.
								if (bmpMip.Width > THUMBNAIL_SIZE || bmpMip.Height > THUMBNAIL_SIZE)
									gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
								else
									gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

								gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
								gfx.DrawImage(bmpStripped, 0, 0, THUMBNAIL_SIZE, THUMBNAIL_SIZE);
							}

							this.listViewTextures.LargeImageList.Images.Add(thumb);
						}
					}
					else
					{
						if (sb.RawData.Length != 0)
							info.imageIndex = Thumbnail_DataOnly;
						else
							info.imageIndex = Thumbnail_Empty;
					}

					ApplyTextureInfoToListItem(textureNode, info);
				}

				// A failed conversion or empty raw data forces the raw (binary) view and greys out
				// the Binary View checkbox, because there is no image to toggle to.
				if (sb.ConversionFailed || sb.RawData.Length == 0)
				{
					sendToRawViewer = true;
					thumbIsGood = false;
				}
				else
				{
					thumbIsGood = true;
				}

				if (textureNode.Selected)
				{
					if (sendToRawViewer)
						m_imageViewer.Visible = false;

					DisplayTheTexture(sb, loader.Surfaces, info, texID);
					bool dds_pref;
					// A Binary View choice the user saved earlier for this texture overrides the
					// default.
					if (m_textureSavedDisplaySettings.TryGetValue(texID, out dds_pref))
						sendToRawViewer = dds_pref;
				}
			}

			// If voL contained data, display in the hexViewer
			// Not written to handle multiple VoLs
			else if (loader.TypeOfTexture == TextureLoader.TextureType.VOLUME_ARRAY)
			{
				HexViewer.DisplayInfo displayInfo = new HexViewer.DisplayInfo();
				displayInfo.Stride = loader.Stride;
				displayInfo.Data = loader.BinaryData;

				TextureInfo info;
				if (!GetTextureInfo(texID, out info))
				{
					int size = displayInfo.Data.Length;
					if (displayInfo.Stride != 0)
						info.format = string.Format("{0} x {1}", displayInfo.Stride, size / displayInfo.Stride);
					else
						info.format = LocalizationStrings.Texture_SlotUnknown;

					info.size = size.ToString() + " Bytes";
					info.type = LocalizationStrings.Texture_TypeBinary;
					info.imageIndex = Thumbnail_DataOnly;

					ApplyTextureInfoToListItem(textureNode, info);
				}

				if (textureNode.Selected)
				{
					DisplayTheHexData(texID, ref displayInfo);
					sendToRawViewer = true;
					thumbIsGood = false;
				}
			}
			else
			{
				sendToRawViewer = true;
			}

			// Setting Checked raises cbBinary_CheckStateChanged, which records the choice and
			// swaps which viewer is visible.
			if (textureNode.Selected)
			{
				cbBinary.Checked = sendToRawViewer;
				cbBinary.Enabled = thumbIsGood;
			}
		}

		/// <summary>
		/// Attempts to obtain a texture info description for a given texture in the texture list.
		/// </summary>
		/// <returns>True if texteuse element contained within list; Outparam texInfo is set to either info or defaults.</returns>
		bool GetTextureInfo(ID texID, out TextureInfo texInfo)
		{
			int nodeDescriptionIndex = 0;
			if (!m_textureIdToInfoIndex.TryGetValue(texID, out nodeDescriptionIndex))
			{
				// default for nodeless textures.
				texInfo = new TextureInfo();

				// Index 0 of m_info is the placeholder added in InitializeControls, so real
				// entries start at 1. A lookup that finds nothing yields 0, which means "still
				// loading".
				nodeDescriptionIndex = m_info.Count;
				m_textureIdToInfoIndex.Add(texID, nodeDescriptionIndex);
				m_info.Add(texInfo);

				return false;
			}

			texInfo = m_info[nodeDescriptionIndex];
			return true;
		}

		/// <summary>
		/// Applies texture data from info structure into a tree node.
		/// </summary>
		static void ApplyTextureInfoToListItem(ListViewItem lvi, TextureInfo info)
		{
			lvi.ImageIndex = info.imageIndex;
			lvi.SubItems[0].Text = info.type;
			lvi.SubItems[1].Text = info.size;
			lvi.SubItems[2].Text = info.format;
		}

		/// <summary>
		/// Used to wait for tree node view to populate before attempting to highlight.
		/// </summary>
		void SelectTheFirstSubImage()
		{
			if (listViewSubImages.Items.Count > 1)
				listViewSubImages.Items[0].Selected = true;
		}

		/// <summary>
		/// Given a bitmap format description, display description text, an array of mip surfaces, and a texture set ID; display image and hook into mip track bar.
		/// </summary>
		private void DisplayTheTexture(SurfaceBitmap imageToShow, SurfaceBitmap[][] bitmaps, TextureInfo info, ID texID)
		{
			m_currentImage = imageToShow;
			Bitmap bmImageToShow = imageToShow.Bitmap;

			this.m_imageViewer.SetImage(bmImageToShow, info.format);

			m_currentMips = bitmaps[0];

			// The mip trackbars use the smallest mip count among all images, so any chosen level
			// exists in every face or slice.
			int minMipCount = bitmaps[0].Length;
			this.listViewSubImages.Clear();
			for (int ii = 0; ii < bitmaps.Length; ++ii)
			{
				ListViewItem lvi = new ListViewItem();
				lvi.ImageIndex = info.imageIndex + ii;
				lvi.Tag = bitmaps[ii];
				this.listViewSubImages.Items.Add(lvi);

				int mipCount = bitmaps[ii].Length;
				if (mipCount < minMipCount)
					minMipCount = mipCount;
			}

			// if there's more than one image, display the image picker
			if (bitmaps.Length > 1)
			{
				this.listViewTextures.Parent = splitContainer2.Panel1;
				this.splitContainer2.Show();
				// send a message to highlight the first image - requires a delayed invoke to successfully get its timing not wrong
				this.BeginInvoke(new Database.VoidCallback(SelectTheFirstSubImage));
			}
			else
			{
				this.listViewTextures.Parent = panelTextureList;
				this.splitContainer2.Hide();
			}

			List<ID> texListItems;
			TextureReference tr;
			if (m_textureReferences.TryGetValue(texID, out tr))
				texListItems = tr.ergIDs;
			else
				texListItems = new List<ID>();

			// m_updatingMipState is set while the trackbars are changed from code, so
			// trackMipRestriction_ValueChanged does not write those values back as restrictions.
			m_updatingMipState = true;
			if (minMipCount > 1)
			{
				this.trackMipView.Maximum = minMipCount - 1;
				this.trackMipView.Enabled = true;

				this.trackMipRestriction.Maximum = minMipCount - 1;

				// Shows the highest restriction among the ergs using this texture. If the ergs
				// disagree, m_uniqueMipSetting is cleared and the value box shows "##". For
				// example, ergs restricted to 0, 2, 2 give a value of 2 and a non-unique setting.
				// Ergs with no recorded restriction count as 0.
				int maxLevel = 0;
				int counter = 0;
				
				bool uniqueMip = true;
				MipRestrictions mr;
				if (m_texRestrictions.TryGetValue(texID, out mr))
				{
					foreach (ID ergId in texListItems)
					{
						int restriction = 0;
						mr.ergRestrictions.TryGetValue(ergId, out restriction);

						if (restriction != maxLevel)
						{
							if (counter != 0)
								uniqueMip = false;

							if (restriction > maxLevel)
								maxLevel = restriction;
						}

						++counter;
					}
				}

				this.m_uniqueMipSetting = uniqueMip;
				this.trackMipRestriction.Value = maxLevel;
				this.trackMipRestriction.Enabled = true;
			}
			else
			{
				this.trackMipView.Maximum = 1;
				this.trackMipView.Enabled = false;

				this.trackMipRestriction.Maximum = 1;
				this.trackMipRestriction.Enabled = false;
			}
			this.trackMipView.Value = 0;
			m_updatingMipState = false;
			{

				HexViewer.DisplayInfo displayInfo = new HexViewer.DisplayInfo();
				displayInfo.Data = this.m_currentMips[0].RawData;
				displayInfo.Display = HexViewer.DisplayType.U8;
				DisplayTheHexData(texID, ref displayInfo);
			}
		}
		/// <summary>
		/// Given a texture id and a reference to a display information for a byte array -
		/// displays the byte array in the hex text box with a display type.
		/// </summary>
		void DisplayTheHexData(ID textureID, ref HexViewer.DisplayInfo displayInfo)
		{
			// Saves the settings of the outgoing texture before m_hexCurrentObject changes, then
			// applies any saved display type and stride for the new one.
			SaveHexDisplaySettingsForCurrentTexture();
			ApplyHexDisplaySettingsForTexture(textureID, ref displayInfo);
			m_hexViewer.ShowData(displayInfo);
			m_hexCurrentObject = textureID;
			m_hexCurrentlyActive = true;
		}

		/// <summary>
		/// Before changing a different texture to display, saves settings from hex viewer for revert
		/// </summary>
		void SaveHexDisplaySettingsForCurrentTexture()
		{
			if (!m_hexCurrentlyActive)
				return;

			HexViewer.DisplayInfo displayInfo;
			// DisplayInfo is changed after it is stored, which only updates the stored entry if it
			// is a reference type.
			if (!m_hexSavedDisplaySettings.TryGetValue(m_hexCurrentObject, out displayInfo))
			{
				displayInfo = new HexViewer.DisplayInfo();
				m_hexSavedDisplaySettings[m_hexCurrentObject] = displayInfo;
			}
			displayInfo.Display = m_hexViewer.GetCurrentDisplayType();
			displayInfo.Stride = m_hexViewer.GetCurrentStride();
		}

		/// <summary>
		/// Before displaying a texture, determines if there is a stored hex view state.
		/// </summary>
		void ApplyHexDisplaySettingsForTexture(ID textureID, ref HexViewer.DisplayInfo displayInfo)
		{
			HexViewer.DisplayInfo lastDisplayInfo;
			if (m_hexSavedDisplaySettings.TryGetValue(textureID, out lastDisplayInfo))
			{
				displayInfo.Display = lastDisplayInfo.Display;
				displayInfo.Stride = lastDisplayInfo.Stride;
			}
		}

		/// <summary>
		/// When a texture name is clicked in the texture ListView, what to do.
		/// </summary>
		private void listViewTextures_SelectedIndexChanged(object sender, EventArgs e)
		{
			LoadTexture();
		}

		/// <summary>
		/// With no selection all viewers and trackbars are cleared. Otherwise the selected texture
		/// is moved to the front of the load queue, and TextureLoadComplete shows it once it is
		/// loaded and still selected.
		/// </summary>
		private void LoadTexture()
		{
			if (listViewTextures.SelectedItems.Count == 0)
			{
				ResetControlStates();
				return;
			}

			ID texID = (ID)listViewTextures.SelectedItems[0].Tag;
			// The selected texture goes to the front of the queue so it loads next, and every
			// other pending ID keeps its order behind it. It is not added twice if it was already
			// waiting.
			lock (m_pendingTextures)
			{
				// put all the other loads on the queue to be canceled; put the current one on the front of the queue
				// to re-load if needed.

				ID[] queueAsArray = new ID[m_pendingTextures.Count];
				m_pendingTextures.CopyTo(queueAsArray, 0);
				m_pendingTextures.Clear();
				m_pendingTextures.Enqueue(texID);
				foreach (ID otherID in queueAsArray)
				{
					if (otherID != texID)
						m_pendingTextures.Enqueue(otherID);
				}
			}

			listViewTextures.SelectedItems[0].EnsureVisible();

			// update texture context menu item to reflect currently selected state
			{
				ToolStripMenuItem menuItem = new ToolStripMenuItem(LocalizationStrings.Texture_SelectErgsThatUseMe);
				menuItem.Tag = texID;
				menuItem.Click += new EventHandler(menuItem_Click);

				listViewTextures.ContextMenuStrip.Items.Clear();
				listViewTextures.ContextMenuStrip.Items.Add(menuItem);
			}
		}

		void listViewTextures_MouseHover(object sender, EventArgs e)
		{
			Point pt = listViewTextures.PointToClient(Cursor.Position);
			ListViewItem item = listViewTextures.GetItemAt(pt.X, pt.Y);
			if (item == null)
			{
				m_textureToolTip.SetToolTip(listViewTextures, null);
			}
		}

		void listViewTextures_ItemMouseHover(object sender, ListViewItemMouseHoverEventArgs e)
		{
			ID texID = (ID)e.Item.Tag;
			string tip;
			if (!m_textureTips.TryGetValue(texID, out tip))
			{
				List<Erg> ergs = Main.Cutie.GetErgs();
				TextureReference tr;
				if (m_textureReferences != null && m_textureReferences.TryGetValue(texID, out tr))
				{

					int index = 0;
					foreach (ID erg_id in tr.ergIDs.Distinct())
					{
						StateBlock sb;
						if (m_states.TryGetValue(erg_id, out sb))
						{
							// The slot number shown is the count of DRAW_RAW ergs before this erg
							// in the full erg list. The tip lists at most 10 ergs and then adds
							// "...".
							UInt32 tex_stage = 0;
							foreach (Erg erg in ergs)
							{
								if (erg.Id == erg_id)
									break;
								if (erg.Type == CALL_TYPE.DRAW_RAW)
									tex_stage++;
							}

							if (index > 0)
								tip += Environment.NewLine;
							tip += string.Format(LocalizationStrings.Texture_Slot, tex_stage, TexSlotsToString(sb, texID));
							++index;

							if (index == 10)
							{
								tip += Environment.NewLine + "...";
								break;
							}
						}
					}

					if (Cutie.GraphicsApi == GRAPHICS_API.DX && Cutie.GraphicsDXVersion != GRAPHICS_DX_VERSION.ERROR)
					{
						string what = GetTexturePipelineStageBindings(texID, tr);
						tip = what + Environment.NewLine + tip;
					}

					m_textureTips[texID] = tip;
				}

			}

			if (tip != null)
			{
				// The tooltip is rebuilt on every hover so Show displays it at once, with no
				// initial delay.
				m_textureToolTip.RemoveAll();
				m_textureToolTip.Dispose();
				m_textureToolTip = new ToolTip() { AutoPopDelay = 10000, InitialDelay = 0, ReshowDelay = 0 };
				m_textureToolTip.SetToolTip(listViewTextures, tip);
				m_textureToolTip.Show(tip, listViewTextures);
			}
			else
				m_textureToolTip.SetToolTip(listViewTextures, null);
		}

		string TexSlotsToString(StateBlock sb, ID texID)
		{
			List<Database.Liaisons.State.ResourceSlots> slots = sb.MyLiaison.GetTextureSlots(texID);
			string retVal = null;

			foreach (Database.Liaisons.State.ResourceSlots resourceSlot in slots)
				foreach (string slot in resourceSlot.Slots)
					retVal += string.Format(" {0}{1}", resourceSlot.Name, (object)slot);

			return retVal ?? LocalizationStrings.Texture_SlotUnknown;
		}

		string GetTexturePipelineStageBindings(ID texID, TextureReference texRef)
		{
			List<string> pipelineStages = new List<string>(LiaisonsBase.MisterOfficer.GetShaderPipelineStages());
			int stageCount = pipelineStages.Count;

			List<int> stageCounter = new List<int>(stageCount);
			for (int ii = 0; ii < stageCount; ++ii)
				stageCounter.Add(0);

			foreach (ID erg_id in texRef.ergIDs.Distinct())
			{
				StateBlock sb;
				if (m_states.TryGetValue(erg_id, out sb))
				{
					int stage = 0;
					List<Database.Liaisons.State.ResourceSlots> slots = sb.MyLiaison.GetTextureSlots(texID);

					// Slot groups are taken in pipeline-stage order, so the n-th ResourceSlots
					// entry is counted toward the n-th stage name.
					foreach (Database.Liaisons.State.ResourceSlots resourceSlot in slots)
						stageCounter[stage++] += resourceSlot.Slots.Count;
				}
			}

			string str = "Bound to";
			for (int ii = 0; ii < stageCount; ++ii)
			{
				if (stageCounter[ii] > 0)
				{
					str += " ";
					str += pipelineStages[ii];
				}
			}

			return str;
		}

		void menuItem_Click(object sender, EventArgs e)
		{
			ID texID = (ID)((ToolStripMenuItem)sender).Tag;

			HashSet<ID> ergIDs;
			if (m_texIdToErgSet.TryGetValue(texID, out ergIDs))
			{
				List<ID> tmp = new List<ID>(ergIDs.Count);
				
				foreach (ID ergID in ergIDs)
					tmp.Add(ergID);

				Main.ErgManager.SetActive(tmp);
			}
		}

		/// <summary>
		/// Sub-image list (per mip-level) index changed - display the new current image.
		/// </summary>
		private void listViewSubImages_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (listViewSubImages.SelectedItems.Count != 0)
			{
				string desc;
				if (listViewTextures.SelectedItems.Count != 0)
					desc = listViewTextures.SelectedItems[0].SubItems[2].Text;
				else
					desc = "";

				m_currentMips = (SurfaceBitmap[])listViewSubImages.SelectedItems[0].Tag;
				int mip = trackMipView.Value;
				// The sub-image picked may have fewer mips than the current trackbar level, so the
				// level is clamped to its last mip.
				if (mip >= m_currentMips.Length)
					mip = m_currentMips.Length - 1;

				m_currentImage = m_currentMips[mip];
				m_imageViewer.SetImage(m_currentImage.Bitmap, desc);

				if (m_currentImage != null)
				{
					byte[] undispData = m_currentImage.RawData;
					m_hexViewer.ShowNewData(undispData);
				}
			}
		}
		
		/// <summary>
		/// Updates the texture ViewMipLevel value when the trackbar is slid around.
		/// </summary>
		private void trackMipView_ValueChanged(object sender, EventArgs e)
		{
			int ViewMipLevel = trackMipView.Value;
			textMipView.Text = ViewMipLevel.ToString();

			m_currentImage = m_currentMips[ViewMipLevel];
			m_imageViewer.SetImage(m_currentImage.Bitmap);

			if (m_currentImage != null)
			{
				byte[] undispData = m_currentImage.RawData;
				if (undispData != null)
					m_hexViewer.ShowNewData(undispData);
			}
		}

		/// <summary>
		/// Updates the texture ClampToMip value when the trackbar is slid around.
		/// </summary>
		private void trackMipRestriction_ValueChanged(object sender, EventArgs e)
		{
			int mipRestriction = trackMipRestriction.Value;
			this.textMipRestriction.Text = mipRestriction.ToString();

			// Changes made from code, or with nothing selected, only update the text. A user
			// change applies the level to every state block and erg that uses the selected
			// texture, and records it so the trackbar can be restored later.
			if (m_updatingMipState || listViewTextures.SelectedItems.Count == 0)
			{
				if (!m_uniqueMipSetting)
					this.textMipRestriction.Text = "##";

				return;
			}

			ID texId = (ID)listViewTextures.SelectedItems[0].Tag;
			// we are setting this mip on a texture that has a ref count.
			TextureReference tr = m_textureReferences[texId];

			foreach (StateBlock liaison in tr.states)
				liaison.MyLiaison.SetMaxMipLevel(texId, mipRestriction);

			MipRestrictions mr = null;
			if (!m_texRestrictions.TryGetValue(texId, out mr))
			{
				mr = new MipRestrictions();
				m_texRestrictions[texId] = mr;
			}

			foreach (ID ergId in tr.ergIDs)
				mr.ergRestrictions[ergId] = mipRestriction;

			m_uniqueMipSetting = true;
		}

		private void cbBinary_CheckStateChanged(object sender, EventArgs e)
		{
			m_hexViewer.Visible = cbBinary.Checked;
			m_imageViewer.Visible = !cbBinary.Checked;
			if (listViewTextures.SelectedItems.Count > 0)
			{
				ID texID = (ID)listViewTextures.SelectedItems[0].Tag;
				m_textureSavedDisplaySettings[texID] = cbBinary.Checked;

				if (m_hexViewer.Visible)
					LoadTexture();
			}
		}

		/// <summary>
		/// Thread routine responsible for loading textures. This is meant to be a 'background' loading process
		/// that loads textures ready to be displayed when the user wants to look at said textures.
		/// </summary>
		private void LoadingThread()
		{
			// Runs on its own thread for the life of the tab and handles one load at a time:
			// asyncLoadJobRunning goes up when a load starts and down when it is cancelled or its
			// result is passed on. Results reach the UI only through BeginInvoke, so list items
			// and image lists are touched on the UI thread alone.
			TextureLoader activeTextureLoad = null;
			int asyncLoadJobRunning = 0;

			while (true)
			{
				// The loop polls every 5 ms while the tab is visible and has queued or finished
				// work, and every 250 ms otherwise, so an idle tab costs little. The tracker's
				// Busy flag follows the same test.
				if (this.Visible && (m_pendingTextures.Count != 0 || m_completedTextureLoad != null))
				{
					m_tracker.Busy = true;
					Thread.Sleep(5);
				}
				else
				{
					m_tracker.Busy = false;
					Thread.Sleep(250);
				}
				// DeleteContents sets m_dieThreadDie and then joins this thread, so the flag must
				// be checked on every pass or the join would never return.
				if (m_dieThreadDie || Main.IsExiting)
					return;

				// A cancelled load that was not abandoned goes back on the queue so it can be
				// tried again later. An abandoned one is reported to the UI so its list item can
				// show the failed thumbnail.
				if (activeTextureLoad != null && activeTextureLoad.Cancelled)
				{
					if (activeTextureLoad.Abandoned)
						this.BeginInvoke(new TextureLoaderCallback(AsyncLoadAbandoned), activeTextureLoad);
					else
					{
						lock (m_pendingTextures)
						{
							m_pendingTextures.Enqueue(activeTextureLoad.m_elementId);
						}
					}

					activeTextureLoad = null;
					--asyncLoadJobRunning;
				}

				// A new load starts only when none is running and the tab is visible, so hidden
				// tabs never start texture loads.
				if (asyncLoadJobRunning == 0 && this.Visible)
				{
					ID nextLoad = ID.Invalid;
					lock (m_pendingTextures)
					{
						if (m_pendingTextures.Count != 0)
						{
							nextLoad = m_pendingTextures.Dequeue();
						}
					}

					if (nextLoad != ID.Invalid)
					{
						++asyncLoadJobRunning;
						// AsyncLoadComplete is called with the finished loader, and it only stores
						// it in m_completedTextureLoad. The result is handled further down this
						// loop on the next pass.
						activeTextureLoad = LiaisonsBase.MisterOfficer.SudoLoadMeATexture(ID.Invalid, nextLoad, AsyncLoadComplete);
					}
				}

				if (m_completedTextureLoad != null)
				{
					bool callOnLoad = true;

					// A load counts as abandoned when any surface of any mip has a null Bitmap,
					// since TextureLoadComplete reads Bitmap on the first surface and on the top
					// surface of each mip. A null Surfaces array still goes to
					// TextureLoadComplete, which treats it as binary or raw data.
					SurfaceBitmap[][] surfaceBitmaps = m_completedTextureLoad.Surfaces;
					if (surfaceBitmaps != null)
					{
						foreach(SurfaceBitmap[] mipBitmaps in surfaceBitmaps)
						{
							if (!callOnLoad)
								break;
							foreach (SurfaceBitmap surface in mipBitmaps)
							{
								Bitmap surfaceBitmap = surface.Bitmap;
								if (surfaceBitmap == null)
								{
									callOnLoad = false;
									break;
								}
							}
						}
					}

					if (callOnLoad)
						this.BeginInvoke(new TextureLoaderCallback(TextureLoadComplete), m_completedTextureLoad);
					else
						this.BeginInvoke(new TextureLoaderCallback(AsyncLoadAbandoned), m_completedTextureLoad);

					// Clearing the field lets the next completion be stored. Only one load runs at
					// a time, so a second result cannot arrive before this point.
					m_completedTextureLoad = null;
					
					--asyncLoadJobRunning;
				}
			}
		}

		/// <summary>
		/// Runs on the loader's callback, not on the UI thread, and only hands the result to
		/// LoadingThread.
		/// </summary>
		void AsyncLoadComplete(TextureLoader loader)
		{
			m_completedTextureLoad = loader;
		}

		void AsyncLoadAbandoned(TextureLoader loader)
		{
			ID texID = loader.m_elementId;
			int nodeIdx;
			if (!m_textureIdToNodeIndex.TryGetValue(texID, out nodeIdx))
				return;

			ListViewItem textureNode = this.listViewTextures.Items[nodeIdx];
			TextureInfo info;
			if (!GetTextureInfo(texID, out info))
			{
				info = new TextureInfo();
				info.size = "Unknown size";
				info.format = "Unknown format";
				info.type = "Unknown type";
				// Index 2 is Thumbnail_Empty, the failed-load image.
				info.imageIndex = 2;
				ApplyTextureInfoToListItem(textureNode, info);
			}
		}

		#region Component Designer generated code

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.TextBox textMipRestriction;
		private System.Windows.Forms.TextBox textMipView;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TrackBar trackMipRestriction;
		private System.Windows.Forms.TrackBar trackMipView;
		private System.Windows.Forms.Panel panelTextureList;
		private System.Windows.Forms.ListView listViewTextures;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.ListView listViewSubImages;
		private System.Windows.Forms.CheckBox cbBinary;
		private System.Windows.Forms.HelpProvider helpProvider1;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.cbBinary = new System.Windows.Forms.CheckBox();
			this.panelTextureList = new System.Windows.Forms.Panel();
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.listViewTextures = new System.Windows.Forms.ListView();
			this.listViewSubImages = new System.Windows.Forms.ListView();
			this.textMipRestriction = new System.Windows.Forms.TextBox();
			this.textMipView = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.trackMipRestriction = new System.Windows.Forms.TrackBar();
			this.trackMipView = new System.Windows.Forms.TrackBar();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.panelTextureList.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.trackMipRestriction)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.trackMipView)).BeginInit();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.cbBinary);
			this.splitContainer1.Panel1.Controls.Add(this.panelTextureList);
			this.splitContainer1.Panel1.Controls.Add(this.textMipRestriction);
			this.splitContainer1.Panel1.Controls.Add(this.textMipView);
			this.splitContainer1.Panel1.Controls.Add(this.label2);
			this.splitContainer1.Panel1.Controls.Add(this.label1);
			this.splitContainer1.Panel1.Controls.Add(this.trackMipRestriction);
			this.splitContainer1.Panel1.Controls.Add(this.trackMipView);
			this.splitContainer1.Size = new System.Drawing.Size(464, 412);
			this.splitContainer1.SplitterDistance = 154;
			this.splitContainer1.TabIndex = 1;
			// 
			// cbBinary
			// 
			this.cbBinary.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbBinary.AutoSize = true;
			this.cbBinary.Location = new System.Drawing.Point(8, 253);
			this.cbBinary.Name = "cbBinary";
			this.cbBinary.Size = new System.Drawing.Size(81, 17);
			this.cbBinary.TabIndex = 13;
			this.cbBinary.Text = "Binary View";
			this.cbBinary.UseVisualStyleBackColor = true;
			// 
			// panelTextureList
			// 
			this.panelTextureList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.panelTextureList.Controls.Add(this.splitContainer2);
			this.panelTextureList.Location = new System.Drawing.Point(0, -1);
			this.panelTextureList.Name = "panelTextureList";
			this.panelTextureList.Size = new System.Drawing.Size(152, 245);
			this.panelTextureList.TabIndex = 12;
			// 
			// splitContainer2
			// 
			this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer2.Location = new System.Drawing.Point(0, 0);
			this.splitContainer2.Name = "splitContainer2";
			// 
			// splitContainer2.Panel1
			// 
			this.splitContainer2.Panel1.Controls.Add(this.listViewTextures);
			// 
			// splitContainer2.Panel2
			// 
			this.splitContainer2.Panel2.Controls.Add(this.listViewSubImages);
			this.splitContainer2.Size = new System.Drawing.Size(152, 245);
			this.splitContainer2.SplitterDistance = 91;
			this.splitContainer2.TabIndex = 0;
			// 
			// listViewTextures
			// 
			this.listViewTextures.AutoArrange = false;
			this.listViewTextures.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listViewTextures.HideSelection = false;
			this.listViewTextures.Location = new System.Drawing.Point(0, 0);
			this.listViewTextures.MultiSelect = false;
			this.listViewTextures.Name = "listViewTextures";
			this.listViewTextures.Size = new System.Drawing.Size(91, 245);
			this.listViewTextures.TabIndex = 0;
			this.listViewTextures.UseCompatibleStateImageBehavior = false;
			this.listViewTextures.View = System.Windows.Forms.View.Tile;
			// 
			// listViewSubImages
			// 
			this.listViewSubImages.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listViewSubImages.HideSelection = false;
			this.listViewSubImages.Location = new System.Drawing.Point(0, 0);
			this.listViewSubImages.MultiSelect = false;
			this.listViewSubImages.Name = "listViewSubImages";
			this.listViewSubImages.Size = new System.Drawing.Size(57, 245);
			this.listViewSubImages.TabIndex = 0;
			this.listViewSubImages.UseCompatibleStateImageBehavior = false;
			this.listViewSubImages.View = System.Windows.Forms.View.Tile;
			// 
			// textMipRestriction
			// 
			this.textMipRestriction.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.textMipRestriction.Location = new System.Drawing.Point(125, 345);
			this.textMipRestriction.Name = "textMipRestriction";
			this.textMipRestriction.ReadOnly = true;
			this.textMipRestriction.Size = new System.Drawing.Size(25, 20);
			this.textMipRestriction.TabIndex = 11;
			// 
			// textMipView
			// 
			this.textMipView.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.textMipView.Location = new System.Drawing.Point(124, 281);
			this.textMipView.Name = "textMipView";
			this.textMipView.ReadOnly = true;
			this.textMipView.Size = new System.Drawing.Size(26, 20);
			this.textMipView.TabIndex = 10;
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(3, 347);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(71, 13);
			this.label2.TabIndex = 9;
			this.label2.Text = "Clamp to Mip:";
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(4, 283);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(82, 13);
			this.label1.TabIndex = 8;
			this.label1.Text = "View Mip Level:";
			// 
			// trackMipRestriction
			// 
			this.trackMipRestriction.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.trackMipRestriction.LargeChange = 1;
			this.trackMipRestriction.Location = new System.Drawing.Point(0, 363);
			this.trackMipRestriction.Name = "trackMipRestriction";
			this.trackMipRestriction.Size = new System.Drawing.Size(152, 45);
			this.trackMipRestriction.TabIndex = 7;
			// 
			// trackMipView
			// 
			this.trackMipView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.trackMipView.LargeChange = 1;
			this.trackMipView.Location = new System.Drawing.Point(2, 299);
			this.trackMipView.Name = "trackMipView";
			this.trackMipView.Size = new System.Drawing.Size(150, 45);
			this.trackMipView.TabIndex = 6;
			// 
			// Texture
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Name = "Texture";
			this.helpProvider1.SetShowHelp(this, true);
			this.Size = new System.Drawing.Size(464, 412);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.panelTextureList.ResumeLayout(false);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
			this.splitContainer2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.trackMipRestriction)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.trackMipView)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
		
		#region Automated Tests functions
		/// <summary>
		/// This function is used for Automated Testing to click sequentially through the Clamp to Mips for a Texture.
		/// 'index' is an internal pointer to what texture we are iterating through.
		/// We do not require this function to write text to the 'TextureClampMip' text box, that will be updated automatically.
		/// The script feeds in the 'level' variable - this just changes the value in 'trackMipRestriction'.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="level"></param>
		public void ChangeClampToMipForTexture(int index, int level)
		{
			if (this.trackMipRestriction.Enabled)
			{
				// Have to hold onto this so we can run through them
				// If we spec'd a maximum clamp of 10, but the maximum is 9 because it's a 10x10 Texture, we 'overflow' and attempt to access mip level 10, which doesn't exist, so we Exception out
				int Max = this.trackMipRestriction.Maximum;
					
				// The requested level is clamped to the trackbar maximum, because setting Value
				// beyond Maximum throws.
				if (Max < level)
				{
					level = Max;
				}
				for (int i = 0; i <= level; ++i)
				{
					this.trackMipRestriction.Value = i;
					System.Threading.Thread.Sleep(550);
				}
			}
		}
		/// <summary>
		/// This function is used for Automated Testing to click sequentially through the mipmaps visually for a Texture.
		/// 'index' is an internal pointer to what texture we are iterating through.
		/// We do not require this function to write text to the 'TextureMip' text box, that will be updated automatically.
		/// The script feeds in the 'level' variable - this just changes the value in 'trackMipView' so that the picture will change.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="level"></param>
		public void ChangeViewMipLevelForTexture(int index, int level)
		{
			if (this.trackMipRestriction.Enabled)
			{
				// Have to hold onto this so we can run through them
				// If we spec'd a maximum clamp of 10, but the maximum is 9 because it's a 10x10 Texture, we 'overflow' and attempt to access mip level 10, which doesn't exist, so we Exception out
				int Max = this.trackMipRestriction.Maximum;
					
				if (Max < level)
				{
					level = Max;
				}
				for (int i = 0; i <= level; ++i)
				{
					this.trackMipView.Value = i;
					System.Threading.Thread.Sleep(350);
				}
			}
		}
		/// <summary>
		/// Running this function allows us to perform a visual check of each texture within the application - every DrawRaw call.
		/// Running through this can be useful to double-check that a texture is composed properly, and indeed, that the textures
		/// are in the correct format and so-forth.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="level"></param>
		public void ChangeMipsForTexture(int index, int level)
		{
			if (this.trackMipRestriction.Enabled)
			{
				// Have to hold onto this so we can run through them
				// If we spec'd a maximum clamp of 10, but the maximum is 9 because it's a 10x10 Texture, we 'overflow' and attempt to access mip level 10, which doesn't exist, so we Exception out
				int Max = this.trackMipRestriction.Maximum;
				if (Max < level)
				{
					level = Max;
				}
				for (int i = 0; i <= level; ++i)
				{
					this.trackMipView.Value = i;
					this.trackMipRestriction.Value = i;
					System.Threading.Thread.Sleep(550);
				}
			}
		}

		/// <summary>
		/// Selects the texture at the given index in the texture list and waits for it to be displayed.
		/// </summary>
		/// <param name="index"> 
		/// index shows which index texture have in texture listView
		/// </param>
		/// <returns> returns whether the Clamp to Mip control is visible</returns>
		public Boolean SelectTextureByIndex(int index)
		{
			if (listViewTextures.Items.Count <= index)
			{
				throw new ManagedException(MANAGED_ERROR_CLASS.TEST_ERROR, MANAGED_RETURN.TEST_ERROR_TEXTURE, "Texture with index: " + index + " absents in texture list");
			}
			listViewTextures.HideSelection = false;
			listViewTextures.Focus();
			listViewTextures.Items[index].Selected = true;
			// Gives the background loader time to show the selection before the trackbar
			// visibility is read.
			System.Threading.Thread.Sleep(1250);//Wait till rechecking is done
			if (trackMipRestriction.Visible)
			{
				return true;
			}
			else
				return false;
		}

		public Int32 TextureCount()
		{
			return listViewTextures.Items.Count;
		}

		/// <summary>
		/// This function is used for Automated testing for retrieving information of a texture from a 'texture' object.
		/// </summary>
		/// <param name="index">
		/// Index helps us choose with which node we interact at the moment
		/// </param>
		/// <returns>
		/// Returns the type, size, image format and usage count as string values.
		/// </returns>
		public String[] GetTextureInfoByIndex(int index)
		{
			if (listViewTextures.Items.Count <= index)
			{
				throw new ManagedException(MANAGED_ERROR_CLASS.TEST_ERROR, MANAGED_RETURN.TEST_ERROR_TEXTURE, "Texture with index: " + index + " absents in texture list");
			}
			if (listViewTextures.Items[index].SubItems.Count < 4)
			{
				throw new ManagedException(MANAGED_ERROR_CLASS.TEST_ERROR, MANAGED_RETURN.TEST_ERROR_TEXTURE, "Texture with index: " + index + " does not contain all necessary info");
			}
			String[] retArr = new String[4];
			retArr[0] = listViewTextures.Items[(Int32)index].SubItems[0].Text;
			retArr[1] = listViewTextures.Items[(Int32)index].SubItems[1].Text;
			retArr[2] = listViewTextures.Items[(Int32)index].SubItems[2].Text;
			retArr[3] = listViewTextures.Items[(Int32)index].SubItems[3].Text;
			return retArr;
		}
		public void ZoomInClick()
		{
			this.m_imageViewer.PressZoomInButton();
		}
		public void ZoomOutClick()
		{
			this.m_imageViewer.PressZoomOutButton();
		}

		#endregion
	}
}
