namespace Framealyzer.Properties {
    
    
    /// <summary>
    ///   The program's user settings: window placement and the views' options, kept across runs.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point MainLocation {
            get {
                return ((global::System.Drawing.Point)(this["MainLocation"]));
            }
            set {
                this["MainLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1280, 900")]
        public global::System.Drawing.Size MainSize {
            get {
                return ((global::System.Drawing.Size)(this["MainSize"]));
            }
            set {
                this["MainSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MainMaximized {
            get {
                return ((bool)(this["MainMaximized"]));
            }
            set {
                this["MainMaximized"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool APIDetailsOpen {
            get {
                return ((bool)(this["APIDetailsOpen"]));
            }
            set {
                this["APIDetailsOpen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point APIDetailsLocation {
            get {
                return ((global::System.Drawing.Point)(this["APIDetailsLocation"]));
            }
            set {
                this["APIDetailsLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("900, 600")]
        public global::System.Drawing.Size APIDetailsSize {
            get {
                return ((global::System.Drawing.Size)(this["APIDetailsSize"]));
            }
            set {
                this["APIDetailsSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool APIDetailsMaximized {
            get {
                return ((bool)(this["APIDetailsMaximized"]));
            }
            set {
                this["APIDetailsMaximized"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DefaultLocalFilePath {
            get {
                return ((string)(this["DefaultLocalFilePath"]));
            }
            set {
                this["DefaultLocalFilePath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousFileOpenPath {
            get {
                return ((string)(this["PreviousFileOpenPath"]));
            }
            set {
                this["PreviousFileOpenPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool bOpenLocal {
            get {
                return ((bool)(this["bOpenLocal"]));
            }
            set {
                this["bOpenLocal"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("forget")]
        public string FileOpenMethod {
            get {
                return ((string)(this["FileOpenMethod"]));
            }
            set {
                this["FileOpenMethod"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowMetricValuesRange {
            get {
                return ((bool)(this["ShowMetricValuesRange"]));
            }
            set {
                this["ShowMetricValuesRange"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DanceSelection {
            get {
                return ((string)(this["DanceSelection"]));
            }
            set {
                this["DanceSelection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DancingKingXMetric {
            get {
                return ((string)(this["DancingKingXMetric"]));
            }
            set {
                this["DancingKingXMetric"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DancingKingYMetric {
            get {
                return ((string)(this["DancingKingYMetric"]));
            }
            set {
                this["DancingKingYMetric"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint DancingKingPrevGPU {
            get {
                return ((uint)(this["DancingKingPrevGPU"]));
            }
            set {
                this["DancingKingPrevGPU"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DancingQueenXMetric {
            get {
                return ((string)(this["DancingQueenXMetric"]));
            }
            set {
                this["DancingQueenXMetric"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DancingQueenYMetric {
            get {
                return ((string)(this["DancingQueenYMetric"]));
            }
            set {
                this["DancingQueenYMetric"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint DancingQueenPrevGPU {
            get {
                return ((uint)(this["DancingQueenPrevGPU"]));
            }
            set {
                this["DancingQueenPrevGPU"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1")]
        public int ErgGridView {
            get {
                return ((int)(this["ErgGridView"]));
            }
            set {
                this["ErgGridView"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ErgViewMetric {
            get {
                return ((string)(this["ErgViewMetric"]));
            }
            set {
                this["ErgViewMetric"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousCsvPath {
            get {
                return ((string)(this["PreviousCsvPath"]));
            }
            set {
                this["PreviousCsvPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int GeometryTabCoordinateSystem {
            get {
                return ((int)(this["GeometryTabCoordinateSystem"]));
            }
            set {
                this["GeometryTabCoordinateSystem"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int GeometryTabVisualizationMode {
            get {
                return ((int)(this["GeometryTabVisualizationMode"]));
            }
            set {
                this["GeometryTabVisualizationMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int GeometryTabCulling {
            get {
                return ((int)(this["GeometryTabCulling"]));
            }
            set {
                this["GeometryTabCulling"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool GeometryTabShowDataViewer {
            get {
                return ((bool)(this["GeometryTabShowDataViewer"]));
            }
            set {
                this["GeometryTabShowDataViewer"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point LargeLocation {
            get {
                return ((global::System.Drawing.Point)(this["LargeLocation"]));
            }
            set {
                this["LargeLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LargeMaximized {
            get {
                return ((bool)(this["LargeMaximized"]));
            }
            set {
                this["LargeMaximized"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LargeOpen {
            get {
                return ((bool)(this["LargeOpen"]));
            }
            set {
                this["LargeOpen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::Framealyzer.MainWindow.TopLevel.WorkingViewOptionsSet WorkingViewOptions {
            get {
                return ((global::Framealyzer.MainWindow.TopLevel.WorkingViewOptionsSet)(this["WorkingViewOptions"]));
            }
            set {
                this["WorkingViewOptions"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::Framealyzer.MainWindow.TopLevel.WorkingViewOptionsSet WorkingViewOptionsExternal {
            get {
                return ((global::Framealyzer.MainWindow.TopLevel.WorkingViewOptionsSet)(this["WorkingViewOptionsExternal"]));
            }
            set {
                this["WorkingViewOptionsExternal"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::Framealyzer.Internals.StageSettings StageSettings {
            get {
                return ((global::Framealyzer.Internals.StageSettings)(this["StageSettings"]));
            }
            set {
                this["StageSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int ShaderCodeFormatType {
            get {
                return ((int)(this["ShaderCodeFormatType"]));
            }
            set {
                this["ShaderCodeFormatType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousShaderFileOpenPath {
            get {
                return ((string)(this["PreviousShaderFileOpenPath"]));
            }
            set {
                this["PreviousShaderFileOpenPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousShaderIncludePath {
            get {
                return ((string)(this["PreviousShaderIncludePath"]));
            }
            set {
                this["PreviousShaderIncludePath"] = value;
            }
        }
    }
}
