/*
 * A table cell that exposes its button and its row index.
 */
using UnityEngine;
using UnityEngine.UI;

public class UploadCell : Prinovio.TableViewCell {
	public Button button;
	public int index;
}
