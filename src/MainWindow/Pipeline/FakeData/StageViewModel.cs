/*
 * Mutable holder pairing a stage name with a time and a percent value.
 */
using Frames;

namespace Framealyzer.MainWindow.Pipeline.FakeData {
	public class StageViewModel {
		public string Name { get; set; }
		public float Time { get; set; }
		public float Percent { get; set; }
	}
}
