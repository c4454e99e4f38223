// Stand-in for the frame database's enums, callbacks, progress interface and global error catcher.
// Enum members that the program spells in several ways are aliases of one value.
using System.Collections.Generic;
using DBCommon;
using Database.Elements;
using Database.Liaisons;
using GT;

namespace Database
{
    /// <summary>The capture's API family. Every D3D capture is DX (its version says which).</summary>
    public enum GRAPHICS_API
    {
        INVALID = 0,
        DX = 1,
        D3D = DX,
        DIRECTX = DX,
        GRAPHICS_API_DX = DX,
        GRAPHICS_API_DIRECTX = DX,
        GT_API_D3D = DX,
        OPENGL = 2,
        OpenGL = OPENGL,
        OGL = OPENGL,
        GRAPHICS_API_GL = OPENGL,
        GT_API_OPENGL = OPENGL,
        OPENGL_ES = 3,
        GLES = OPENGL_ES,
        D3D9 = 4,           // named by the program, never the API of a loaded capture (that is DX + DX9)
        DX9 = D3D9,
        D3D12 = 5,          // likewise (DX + DX12)
        REAL_TIME_STATE = 6,
    }

    /// <summary>D3D version or feature level, in increasing order.</summary>
    public enum GRAPHICS_DX_VERSION
    {
        ERROR = -1,
        NONE = 0,
        GRAPHICS_DX_VERSION_UNSPECIFIED = NONE,
        DX9 = 90,
        D3D9 = DX9,
        DirectX_9 = DX9,
        GRAPHICS_DX_VERSION_9c = DX9,
        GRAPHICS_DX_9_3 = 93,
        DX10 = 100,
        GRAPHICS_DX_10_0 = DX10,
        GRAPHICS_DX_VERSION_10 = DX10,
        GRAPHICS_DX_10_1 = 101,
        DX11 = 110,
        DX12 = 120,
    }

    /// <summary>GL version as major * 10 + minor (e.g. 45 for 4.5); NONE for D3D.</summary>
    public enum GRAPHICS_OGL_VERSION
    {
        NONE = 0,
    }

    /// <summary>Which results: the captured frame, or the frame with the current edits and experiments.</summary>
    public enum VERSION
    {
        ORIGINAL = 0,
        Original = ORIGINAL,
        ORIGINAL_VERSION = ORIGINAL,
        VERSION_OLD = ORIGINAL,
        VERSION_1 = ORIGINAL,
        V4_0 = ORIGINAL,
        MODIFIED = 1,
        Modified = MODIFIED,
        MODIFIED_VERSION = MODIFIED,
        CURRENT = MODIFIED,
        FINAL = MODIFIED,
        POST_MOVE = MODIFIED,
        PROFILED = MODIFIED,
        VERSION_2 = MODIFIED,
    }

    /// <summary>ALL: the whole-frame region first, then the marker regions; REAL: the marker regions only.</summary>
    public enum REGION_TYPE
    {
        ALL = 0,
        all = ALL,
        ALL_REGIONS = ALL,
        REAL = 1,
    }

    public delegate void VoidCallback();
    public delegate void LogEntriesCallback(List<LogEntry> entries);
    public delegate void RegionsCallback(List<Region> regions);
    public delegate void ResourcesCallback(List<Resource> resources);

    /// <summary>What the library reports a capture load through (the program's progress dialog).</summary>
    public interface IProgress
    {
        void SetRange(int lo, int hi);
        void SetMainText(string text);
        void SetStatusText(string text);
        bool Canceled();
        void Increment(int step);
        void Show();
        void Hide();
    }

    /// <summary>Where errors of the library's worker threads go: the handlers the program installs.</summary>
    public class GlobalExceptionCatcher
    {
        public delegate void GlobalErrorCallback(ManagedException ex);
        public delegate bool GlobalYesNoErrorCallback(ManagedException ex);

        static readonly GlobalExceptionCatcher s_instance = new GlobalExceptionCatcher();

        public static GlobalExceptionCatcher Instance { get { return s_instance; } }

        public GlobalErrorCallback ErrorCallback { get; set; }
        public GlobalYesNoErrorCallback YesNoErrorCallback { get; set; }

        /// <summary>Hands an error to the installed handler (to stderr when there is none).</summary>
        internal void Report(ManagedException ex)
        {
            GlobalErrorCallback cb = ErrorCallback;
            if (cb != null)
                cb(ex);
            else
                System.Console.Error.WriteLine(ex.GetMsg());
        }
    }
}
