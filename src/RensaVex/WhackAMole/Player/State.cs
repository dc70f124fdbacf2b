/*
 * Player lifecycle states, from setup and joining through countdown, play and afterwards.
 */
namespace RensaVex.WhackAMole.Player
{
	public enum State
	{
		INIT = 0,
		JOINING = 1,
		READY = 2,
		COUNTDOWN = 3,
		IN_GAME = 4,
		POST_GAME = 5,
	}
}
