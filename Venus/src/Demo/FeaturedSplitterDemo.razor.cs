/*
 * Holds the state of a splitter demo, whose position starts at 50, with actions that rotate its
 * orientation or toggle the flip flag.
 */
using Venus.Controls;

namespace Venus.Demo;

public partial class FeaturedSplitterDemo
{
	private double _position = 50;
	private Splitter.SplitterOrientation _orientation;
	private bool _flip;
	private Splitter.MaximizedPane _maximized;

	/// <summary>
	/// Only Horizontal becomes Vertical; every other value becomes Horizontal.
	/// </summary>
	private void Rotate() =>
		_orientation = _orientation == Splitter.SplitterOrientation.Horizontal
			? Splitter.SplitterOrientation.Vertical
			: Splitter.SplitterOrientation.Horizontal;

	private void Swap() => _flip = !_flip;
}
