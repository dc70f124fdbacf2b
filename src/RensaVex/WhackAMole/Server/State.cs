namespace RensaVex.WhackAMole.Server
{
	/// <summary>
	/// The big screen's game states: GameManager goes INIT until its room exists, then READY →
	/// PRE_START → COUNTDOWN → PLAY → GAMEOVER → READY.
	/// </summary>
	public enum State
	{
		INIT,
		READY,
		PRE_START,
		COUNTDOWN,
		PLAY,
		GAMEOVER,
	}
}
