// Namespaces that files of the program import but take nothing from.
namespace Framealyzer.Interfaces { }
namespace Framealyzer.MainWindow.Helpers { }
namespace Framealyzer.MainWindow.Anchorage { }
namespace FrameAnalyzer.Localization.Resources { }
namespace DX10ShaderReflection { }
namespace quadabex { }
namespace melteRen.Helpers { }
namespace melteRen.Dialogs { }
namespace PipelineAnalyzer.Internals { }
namespace ModelConversion { }
namespace MAPIIntermediateForm { }
namespace IMFModel { }
