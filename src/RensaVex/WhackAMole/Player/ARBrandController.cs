/*
 * Runs one player's AR round: a countdown timer, a score that rises each time Vuforia finds a
 * trackable, and the result, end-game and discount panels. Static tracking events from
 * DefaultTrackableEventHandler are subscribed in Start and removed in OnDisable. Setup or TryAgain
 * starts the timer; Update counts down each frame, and UpdateCoroutine writes minutes and seconds
 * to the label five times a second. When time runs out the end-game panel opens. The skip button
 * opens a ten-row table whose cells, through the ITableViewDataSource methods, open the discount
 * page when tapped.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using Vuforia;
using Prinovio;


namespace RensaVex.WhackAMole.Player
{
    public class ARBrandController : MonoBehaviour, ITableViewDataSource
    {
        public Text ScoreText;
        public Text ResultText;
        public Text CoreText;

        private int Score = 0;
        public Button Skip;
        public GameObject ResultPanel;
        public GameObject EndGamePanal;
        public GameObject DiscountPage;
        public GameObject CoreHeader;
        public GameObject AutorHeader; 
        //Timer
        private bool stop = true;
        private float minutes;
        private float seconds;
        private float timeLeft;
        public Text timerText;

        //table view
        public TableView tableView;
        public BrandCell m_cellPrefab;

        void Start()
        {
            ResultPanel.SetActive(false);
            EndGamePanal.SetActive(false);
            CoreHeader.SetActive(false);
            DefaultTrackableEventHandler.onTrackingFoundEvent += DefaultTrackableEventHandler_onTrackingFoundEvent;
            DefaultTrackableEventHandler.onTrackingLostEvent += DefaultTrackableEventHandler_onTrackingLostEvent;

            UpdateScore();
        }
		
		//UNREGISTER EVENT
		void OnDisable()
		{
			DefaultTrackableEventHandler.onTrackingFoundEvent -= DefaultTrackableEventHandler_onTrackingFoundEvent;
			DefaultTrackableEventHandler.onTrackingLostEvent -= DefaultTrackableEventHandler_onTrackingLostEvent;
			
			// Besides unsubscribing, this sets Vuforia's world center mode to CAMERA and limits
			// tracking to one image target at a time.
			VuforiaARController.Instance.SetWorldCenterMode(VuforiaARController.WorldCenterMode.CAMERA);
			VuforiaUnity.SetHint(VuforiaUnity.VuforiaHint.HINT_MAX_SIMULTANEOUS_IMAGE_TARGETS,1);
		}

        //set up
        public void Setup(JSONNode detailJson)
        {
            JSONArray arbrands = detailJson["arbrand"].AsArray;

            // Each arbrand entry with a time value calls StartTimer; with several such entries the
            // last one sets timeLeft.
            foreach (JSONNode arbrand in arbrands)
            {
                JSONNode gameConfig = arbrand["time"];
                if(gameConfig != null)
                    StartTimer(gameConfig.AsFloat);
            }
        }

        //Start Timer
        public void StartTimer(float from)
        {
            stop = false;
            timeLeft = from;
            // minutes and seconds keep their old values until the next Update recomputes them from
            // timeLeft.
            StartCoroutine(UpdateCoroutine());
        }

        IEnumerator UpdateCoroutine()
        {
            while (!stop)
            {
                // "{1:00}" rounds seconds, so 75.4 seconds left (minutes 1, seconds 15.4) shows as
                // 1:15.
                timerText.text = string.Format("{0:0}:{1:00}", minutes, seconds);
                yield return new WaitForSeconds(0.2f);
            }
        }

        void Update()
        {
            if (!stop)
            {
                timeLeft -= Time.deltaTime;
                // At 75.4 seconds left, Floor(75.4/60) gives 1 and 75.4 % 60 gives 15.4.
                minutes = Mathf.Floor(timeLeft / 60);
                seconds = timeLeft % 60;
                // Seconds of 59.6 or more would round to "60" in the label, so they are held at
                // 59.
                if (seconds > 59) seconds = 59;
                // Minutes go negative only after timeLeft drops below 0: at -0.01, Floor(-0.01/60)
                // is -1, which ends the round.
                if (minutes < 0)
                {
                    stop = true;
                    minutes = 0;
                    seconds = 0;
                    ShowEndGamePage();
                }
            }
        }


        void DefaultTrackableEventHandler_onTrackingFoundEvent(TrackableBehaviour tb)
        {
           
            // The score rises on each found event, and the found trackable's child MoleController
            // starts moving.
            Score++;
            UpdateScore();
            tb.GetComponentInChildren<MoleController>().StartMove();

        }


        void DefaultTrackableEventHandler_onTrackingLostEvent(TrackableBehaviour tb)
        {
            // On tracking loss the child HummerController returns to its StartPosition in local
            // coordinates.
            tb.GetComponentInChildren<HummerController>(). gameObject.transform.localPosition = tb.GetComponentInChildren<HummerController>().StartPosition;
			
        }

        public void SkipButtonClicked()
        {
            ShowSelectTable();
        }


        public void TryAgain()
        {
            // With the discount page open, TryAgain only closes it; otherwise it resets the panels
            // and score and starts a new 60-second round.
            if (DiscountPage.activeSelf)
            {
                DiscountPage.SetActive(false);
            }
            else
            {
				//reset state
                ResultPanel.SetActive(false);
                EndGamePanal.SetActive(false);
                CoreHeader.SetActive(false);
                AutorHeader.SetActive(true);
                Score = 0;
                UpdateScore();
                StartTimer(60);
            }
        }
        
        private void ShowSelectTable()
        {
			//register table delegate
            tableView.dataSource = this;
            tableView.onCellVisibilityChanged.AddListener(TableViewCellVisibilityChanged);

            ResultPanel.SetActive(true);
            CoreHeader.SetActive(true);
            AutorHeader.SetActive(false);
        }


        void UpdateScore()
        {
            ScoreText.text = Score.ToString();
        }

        void ShowEndGamePage()
        {
             EndGamePanal.SetActive(true);
        }

        public int GetNumberOfRowsForTableView(TableView tableView)
        {
            // The table always has 10 rows.
            return 10;

        }


        public float GetHeightForRowInTableView(TableView tableView, int row)
        {
            // Every row takes the height of the cell prefab's RectTransform.
            return ((RectTransform)m_cellPrefab.transform).rect.height;
        }

        public TableViewCell GetCellForRowInTableView(TableView tableView, int row)
        {
            // Cells are reused by the prefab's reuseIdentifier; only when none is free is a new
            // one instantiated.
            BrandCell cell = tableView.GetReusableCell(m_cellPrefab.reuseIdentifier) as BrandCell;
            if (cell == null)
            {
                // Instantiate any cells that have not yet been created.
                cell = Instantiate(m_cellPrefab) as BrandCell;
                cell.name = "CellInstance";
                // Only newly created cells subscribe, so a reused cell keeps its single handler.
                cell.onButtonTappedDelegate += HandleOnButtonTapped;
            }

            // Set on every call because a reused cell may now show a different row.
            cell.row = row;

            return cell;
        }

        public void TableViewCellVisibilityChanged(int row, bool isVisible)
        {
            if (isVisible)
            {
                BrandCell cell = (BrandCell)tableView.GetCellAtRow(row);

            }
        }

        void HandleOnButtonTapped(BrandCell cell)
        {
            // Opens the same discount page whichever cell was tapped.
            DiscountPage.SetActive(true);
        }
    }
}
