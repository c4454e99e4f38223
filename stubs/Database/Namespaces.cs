// Stand-in for the frame database: namespaces that the program imports but takes nothing from.
// A namespace is only seen from another assembly when it holds a type, so each holds a marker.
namespace Database.Common { internal class Marker { } }
namespace Database.Tapes { internal class Marker { } }
namespace Database.Morphs { internal class Marker { } }
namespace Database.Skeleton { internal class Marker { } }
namespace Database.Liaisons.XmlDataFormats { internal class Marker { } }
namespace Database.Liaisons.DX1x.Structures { internal class Marker { } }
namespace Database.Liaisons.DX9.Structures { internal class Marker { } }
namespace Database.Liaisons.OGL.Structures { internal class Marker { } }
namespace Database.RenderTargetLogic.ResourceAnalyzers { internal class Marker { } }
namespace Database.RenderTargetLogic.ShaderAnalyzers { internal class Marker { } }
namespace Database.RenderTargetLogic.FlowAnalyzers { internal class Marker { } }
