/*
 * A table cell that shows an answer and a check toggle. A tap flips the state, swaps the sprite
 * and reports the new state through the delegate.
 */
using UnityEngine;
using UnityEngine.UI;
using Prinovio;

public class AnswerCell : TableViewCell {

	public UnityEngine.UI.Text answerText;
	public UnityEngine.UI.Image checkButtonImage;

	public Sprite checkedSprite;
	public Sprite uncheckedSprite;

	public int row;
	public int index;

	private bool _isChecked;
	public bool isChecked{
		get{
			return _isChecked;
		}
	}

	public delegate void OnCheckButtonTapped(AnswerCell cell, bool isSelect);
	public OnCheckButtonTapped onAnswerCellCheckButtonTappedDelegate;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void SetAnswerText(string text){
		this.answerText.text = text;
		return;
	}

	public void CheckButtonTapped(){

		// The state is flipped before the delegate runs, so the listener receives the new value.
		_isChecked = !_isChecked;

		ConfigureCheckButtonImage();

		if (onAnswerCellCheckButtonTappedDelegate != null) {
			onAnswerCellCheckButtonTappedDelegate(this, _isChecked);
		}

	}

	/// <summary>
	/// Unlike a tap, this never calls the delegate, and it redraws only on a change. The cell
	/// starts unchecked, so SetIsChecked(false) leaves the prefab's sprite as it is.
	/// </summary>
	public void SetIsChecked(bool theIsChecked){
		if (theIsChecked != _isChecked) {
			_isChecked = theIsChecked;
			ConfigureCheckButtonImage();
		}
		return;
	}

	void ConfigureCheckButtonImage(){
		if (_isChecked) {
			this.checkButtonImage.sprite = checkedSprite;
		}else{
			this.checkButtonImage.sprite = uncheckedSprite;
		}
	}
}
