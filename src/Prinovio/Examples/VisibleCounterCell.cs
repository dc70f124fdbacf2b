/*
 * Example table cell that counts how many times it was reported visible, with public texts for its
 * row number and that count.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Prinovio.Examples
{
	public class VisibleCounterCell : TableViewCell
	{
		public Text m_rowNumberText = null;
		public Text m_visibleCountText = null;

		private int m_numTimesBecameVisible = 0;

		public void SetRowNumber(int rowNumber)
		{

		}

		public void NotifyBecameVisible()
		{
			m_numTimesBecameVisible++;
		}
	}
}
