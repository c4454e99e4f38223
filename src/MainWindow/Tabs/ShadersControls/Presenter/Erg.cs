/*
 * Presents one erg as a selectable item under a Shader, named from its index (index 3 gives Erg
 * 3), with settable GPU time, percent and erg-count metrics; selecting or unselecting it selects
 * or unselects the parent Shader.
 */
using DBCommon;

namespace Framealyzer.MainWindow.Tabs.ShadersControls.Presenter {
    public class Erg : IShaderMetrics, ISelectable {
        private readonly Shader _parent;

        public ID ID { get; private set; }

        public string Name { get; private set; }

        public Erg(ID id, int index, Shader parent) {
            _parent = parent;
            ID = id;
            Name = "Erg " + index;
        }

        public double GPUTime { get; set; }

        public double GPUPercent { get; set; }

        public int NumErgs { get; set; }

        public void Select() {
            _parent.Select();
        }

        public void Unselect() {
            _parent.Unselect();
        }
    }
}
