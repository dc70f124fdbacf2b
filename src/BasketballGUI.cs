using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The AR basketball game's panel. AugmentedRealityPanel.ConfigureArGame hands it the model's
/// shooter and goal area and starts the timer; every ball through the goal area scores until the
/// time is up or the score reaches maxScore, then the final panel shows.
/// </summary>
public class BasketballGUI : MonoBehaviour
{
	public Shooter shooter;
	public GoalArea goalArea;
	public float maxScore;
	public GameObject FinalPanel;
	public Image brand;
	public Image brand_finalPage;
	public Text scoreText;
	public Text timerText;

	private int score;
	private float timeLeft;
	private bool playing;

	public void startTimer(float time)
	{
		score = 0;
		goalArea.goals = 0;
		timeLeft = time;
		playing = true;
		shooter.enabled = true;
		FinalPanel.SetActive(false);
	}

	void Update()
	{
		if (playing)
		{
			timeLeft -= Time.deltaTime;
			if (goalArea.goals != score)
			{
				score = goalArea.goals;
				if (score >= maxScore)
				{
					EndGame();
				}
			}
			if (timeLeft <= 0)
			{
				EndGame();
			}
		}
		scoreText.text = score.ToString();
		timerText.text = Mathf.CeilToInt(Mathf.Max(timeLeft, 0)).ToString();
	}

	void EndGame()
	{
		playing = false;
		shooter.enabled = false;
		FinalPanel.SetActive(true);
	}
}
