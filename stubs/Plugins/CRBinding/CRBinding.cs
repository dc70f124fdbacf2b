// Stand-in for the native address-book binding: there is no address book, so the contact is only logged.
// The binding answers as UnitySendMessage does, in the next frame, to the scene's "MessageHandler" object.
using UnityEngine;

public static class CRBinding
{
	public static void AddToContacts(string name, string company, string[] emails, string[] phones, string address, string skype, string linkedIn, string website)
	{
		Debug.Log("CRBinding: add contact " + name + " (" + company + ") emails " + string.Join(", ", emails) + " phones " + string.Join(", ", phones)
			+ " address " + address + " skype " + skype + " linkedin " + linkedIn + " website " + website);
		Host.Post(() => GameObject.Find("MessageHandler")?.GetComponent<MessageHandler>()?.OnContactAddSuccess(""));
	}
}
