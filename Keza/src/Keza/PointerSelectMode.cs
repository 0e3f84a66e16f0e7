namespace Keza
{
	public enum PointerSelectMode
	{
		Character = 0,
		Word = 1, // Pick up word and line picking swap on successive clicks...
		Line = 2, // Pick up line and word picking swap on successive clicks...
	}

}
