/*
 * Records audio through the Main component on the main camera and shows the result. Each Record
 * tap toggles recording; when it stops, the returned file's size appears in megabytes and its path
 * is kept in LatestAudioFile. Remove asks Main to delete the audio, and both actions keep
 * CreatePanel.didRecordAudio matching whether a finished recording exists.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System;


public class CreateAudioSubPanel : MonoBehaviour {

    public Text mAudioFileSizeTextComponent;
	public CreatePanel mCreatePanel;
	private string lastAudioFile;

	public string LatestAudioFile { get { return lastAudioFile;} }

	void Start () {
	}

    /// <summary>
    /// Divides by 1024 twice; 2,621,440 bytes gives 2.5, shown as "2.50 MB".
    /// </summary>
    private static double ConvertBytesToMegabytes(long bytes)
    {
        return (bytes / 1024f) / 1024f;
    }

	public void RecordButtonTapped(){

		Debug.Log("Record audio button tapped");
		Main main = Camera.main.GetComponent<Main>();
		if (main != null) {

			string audioFilePath = main.RecordOrStopRecord ();
			// mIsRecording is read after the toggle, so true means recording has just started.
			if (main.mIsRecording == true) {
                // We are recording right now
				mCreatePanel.didRecordAudio = false;
				SetAudioFileSizeLabelText("Recording...");
			} 
			else {
				// We're not recording right now 
				// Prev state was recording so we either stopped recording or we 
				// were playing back
				mCreatePanel.didRecordAudio = true;
                // A null path leaves the label and LatestAudioFile unchanged, even though
                // didRecordAudio was already set to true.
                if ( audioFilePath != null)
                {
					lastAudioFile = audioFilePath;
                    FileInfo theAudioFile = new FileInfo(audioFilePath);
                    long numBytes = theAudioFile.Length;
                    double megabytes = ConvertBytesToMegabytes(numBytes);
					string megabyteString = String.Format("{0:0.00}" , megabytes) + " MB";
					Debug.Log("number of bytes " + numBytes );
					Debug.Log("mega bytes " + megabytes );
					Debug.Log("mega bytes string " + megabyteString );
					SetAudioFileSizeLabelText(megabyteString);
                }
			}
		}
	}

	public void SetAudioFileSizeLabelText( string text){
		if (mAudioFileSizeTextComponent != null) {
			mAudioFileSizeTextComponent.text = text;
		}
	}

	public void RemoveButtonTapped(){
		Debug.Log("Remove audio button tapped");
		Main main = Camera.main.GetComponent<Main>();
		// The flag and label are reset only when Main reports that the removal succeeded.
		if (main.RemoveAudioFromFile () == true) {
			mCreatePanel.didRecordAudio = false;
			SetAudioFileSizeLabelText("No file");
		}
	}
}
