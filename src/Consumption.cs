/*
 * Serializable pairing of a transaction with its raw JSON overview.
 */
using System;
using SimpleJSON;

[Serializable]
public class Consumption {

	public PopTransaction Transaction;
	public JSONNode PopOverview;

	public Consumption() {
	}
}
