/// <summary>
/// Web view orientations and the screen edges a transition can use.
/// </summary>
public enum UniWebViewOrientation
{
	Portrait = 0,
	LandScape = 1,
}

public enum UniWebViewTransitionEdge
{
	None = 0,
	Top = 1,
	Left = 2,
	Bottom = 3,
	Right = 4,
}
