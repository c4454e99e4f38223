/*
 * Records the state blocks the user modifies and sends their IDs, with their resource
 * dependencies, when render targets are requested. It then hands each finished bitmap back to the
 * parent view. IAmFiddlingWith fills the shared map, and RequestRenderTargets pushes the
 * experiment and starts playback. The callback loads the images, CancelExperiment stops playback
 * and cancels the push, and RevertCustomizations turns custom rendering off.
 */
using System.Collections.Generic;
using System.Drawing;
using DBCommon;
using GT;
using Database;
using Database.Elements;
using Database.IO;
using Database.Liaisons;

namespace Framealyzer.MainWindow.TopLevel
{
	public class ExperimentHelper
	{
		/// <summary>
		/// Keyed by state block Id, so two ergs that share one state block record it only once.
		/// </summary>
		private Dictionary<ID, StateBlock> m_stateIdToBlock = new Dictionary<ID, StateBlock>();

		long t0 = 0;
		long m0 = 0;

		private WorkingView m_parent = null;

		public ExperimentHelper( WorkingView parent, Dictionary<ID, StateBlock> ergIdToState, Dictionary<WorkingView.ErgRTPair, int> renderTargetIdToResourceIndex, bool bGrayscale )
		{
			m_parent = parent;
			m_ergIdToState = ergIdToState;
			m_renderTargetIdToResourceIndex = renderTargetIdToResourceIndex;
			m_bGrayscale = bGrayscale;

			Program.mem_perf.Start( out t0, out m0 );
		}

		/// <summary>
		/// The indexer throws KeyNotFoundException when ergID has no entry in the map given to the
		/// constructor.
		/// </summary>
		public StateBlock IAmFiddlingWith( ID ergID )
		{
			var stateBlock = m_ergIdToState[ergID];

			m_stateIdToBlock[stateBlock.Id] = stateBlock;
			return stateBlock;
		}

		private List<ID> FiddledWithList
		{
			get
			{
				var states = m_stateIdToBlock.Keys;
				var idList = new List<ID>(states.Count);
				idList.AddRange(states);

				var statBlocks = m_stateIdToBlock.Values;
				foreach (var stateBlock in statBlocks)
				{
					// Dependencies are appended after all the state IDs, and duplicates across
					// blocks are kept.
					var dependencies = stateBlock.MyLiaison.GetResourceDependencies(true);
					if (dependencies != null)
					{
						idList.AddRange(dependencies);
					}
				}

				return idList;
			}
		}

		public void RequestRenderTargets(RenderTargetRequest renderTargetRequestInfo)
		{
			// The push result is kept so that CancelExperiment can cancel it later.
			m_pushResult = Main.Cutie.PushExperiment(FiddledWithList);
			m_parent.RenderTargetLoader.PlaybackToGenerateRenderTargets(renderTargetRequestInfo, new RenderTargetReadyCallback(WorkingViewRenderTargetsReadyCallback));
		}

		public void RevertCustomizations()
		{
			foreach (var block in m_stateIdToBlock.Values)
			{
				block.MyLiaison.SetCustomRenderingMode(CUSTOM_RENDERING_MODES.OFF);
			}
		}

		public void CancelExperiment(long currentTimestamp)
		{
			m_parent.RenderTargetLoader.CancelPlayback(currentTimestamp);

			if (m_pushResult != null)
			{
				m_pushResult.Cancel();
				m_pushResult = null;
			}
		}

		private void WorkingViewRenderTargetsReadyCallback(IntermediateRenderTargetLoader loaderObject, ID rtId, ID rtViewId, ID ergId, SurfaceBitmap bmp, string dimensions, bool bIsScaled)
		{
			if (m_parent.m_dying)
			{
				return;
			}

			// Both IDs being zero signals that playback has ended, so only the busy indicator is
			// cleared.
			if (rtId == (ID)0u && ergId == (ID)0u)
			{
				m_parent.SetBusyIndicator(false);
				return;
			}

			if (rtId == (ID)0u || ergId == (ID)0u)
			{
				throw new ManagedException(MANAGED_ERROR_CLASS.MEC_INTERNAL, MANAGED_RETURN.MR_UNEXPECTED, "Received an ID for an RT or erg == 0.");
			}

			Bitmap theBmp = m_bGrayscale ? bmp.BitmapLinear : bmp.Bitmap;

			int rtResourceIndex = 0;

			WorkingView.ErgRTPair iDPair = new WorkingView.ErgRTPair((uint)ergId, (uint)rtId);
			// For a missing pair, TryGetValue sets the index to 0, so the first render target
			// resource is used.
			m_renderTargetIdToResourceIndex.TryGetValue(iDPair, out rtResourceIndex);

			var rIdForIndex = m_parent.GetRenderTargetResourceID(ergId, rtResourceIndex);
			// A zero resource ID means there is nothing to load, and the bitmap is dropped.
			if (rIdForIndex != (ID)0u)
			{
				m_parent.LoadImageResult(theBmp, ergId, rIdForIndex, rtViewId, bmp.GetNativeFormatName(), dimensions, bIsScaled);
			}
		}

		private Dictionary<ID, StateBlock> m_ergIdToState;
		private Dictionary<WorkingView.ErgRTPair, int> m_renderTargetIdToResourceIndex;
		private bool m_bGrayscale;

		private ElementResult m_pushResult = null;
	}
}
