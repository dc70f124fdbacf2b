using UnityEngine;

namespace Prinovio
{
	/// <summary>
	/// TableView requires that the cells it uses be derived from TableViewCell.
	/// The only difference between a TableViewCell and a MonoBehaviour is that
	/// TableViewCell implements a reuseIdentifier property.
	/// </summary>
	public class TableViewCell : MonoBehaviour
	{
		public virtual string reuseIdentifier
		{
			// Every instance of one subclass shares this identifier, so override it to tell
			// prefabs of the same class apart.
			get { return this.GetType().Name; }
		}

	}
}
