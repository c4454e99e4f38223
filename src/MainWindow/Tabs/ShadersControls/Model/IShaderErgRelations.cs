using System;
using System.Collections.Generic;
using Database;
using Database.Elements;
using Database.Liaisons;
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Model {
   /// <summary>
   /// Links ergs and shaders; results depend on SelectedErgs, except GetAllErgs, which ignores the
   /// selection.
   /// </summary>
   public interface IShaderErgRelations {
      /// <summary>
      /// Get the IDs of any selected ergs - if none are selected all ergs are
      /// selected by default and are those are returned
      /// </summary>
      IEnumerable<ID> SelectedErgs {
         // An empty selection counts as all ergs, so the getter never returns an empty set for a
         // capture with ergs.
         get;
         // Setting this changes the results of GetErgs and IsShaderModified.
         set;
      }

      /// <summary>
      /// Get the Stages and the corresponding name for each stage
      /// </summary>
      IEnumerable<Tuple<ShaderStage, string>> GetStages();

      /// <summary>
      /// Gets the shaders for a particular stage
      /// </summary>
      IEnumerable<ShaderChangePair> GetShaders(ShaderStage stage);

      /// <summary>
      /// Get the ergs for particular shader ID
      /// </summary>
      IEnumerable<Tuple<ID, int>> GetErgs(ID shader);

      /// <summary>
      /// Get all of the ergs that use this shader - regardless of what the erg selection is
      /// </summary>
      IEnumerable<ID> GetAllErgs(ID shaderID);

      /// <summary>
      /// Get the shader data for the shader-ID
      /// </summary>
      IShaderData GetShaderData(ID shaderID);

      /// <summary>
      /// Get the PC type for this capture file (helpful for some defaulting values)
      /// </summary>
      GRAPHICS_API GetGraphicsAPI();

      /// <summary>
      /// Get the DX version of the application - only valid if we are rendering DX
      /// </summary>
      GRAPHICS_DX_VERSION GetDXVersion();

      /// <summary>
      /// Get the OGL version - only valid if we are rendering OGL
      /// </summary>
      GRAPHICS_OGL_VERSION GetOGLVersion();

      /// <summary>
      /// Get the object that manages metrics
      /// </summary>
      IShaderMetrics GetShaderMetrics();

      /// <summary>
      /// Get the erg profile batch manager
      /// </summary>
      ShaderProfileErgBatch GetProfileBatchManager(ID shaderID);

      /// <summary>
      /// Get the state block for the specfied erg
      /// </summary>
      /// <param name="erg">The ID of a valid erg</param>
      StateBlock GetStateBlockForErg(ID erg);

      /// <summary>
      /// Refreshes and recomputes the necessary relations in the capture file for the ergs and shaders
      /// </summary>
      void RefreshRelations();

      /// <summary>
      /// Reverts the shdaer that was modified
      /// </summary>
      void RevertShader(ID shaderID);

      /// <summary>
      /// Returns the stage of the specified shader
      /// </summary>
      ShaderStage GetShaderStage(ID shaderID);

      /// <summary>
      /// Returns true iff this shader has been modified for the given erg selection
      /// </summary>
      bool IsShaderModified(ID shaderID);

      /// <summary>
      /// Returns true iff this shader has edits applied (intended to mean that changes
      /// are written to disk and we are using the modified and profiled version of the shader)
      /// </summary>
      bool AreShaderOverridesApplied(ID shaderID);
   }
}
