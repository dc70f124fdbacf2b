/*
 * Serializable record of a store purchase, created from a GooglePurchase, that carries the receipt
 * token, the product and order identifiers and the payment method. Two transactions compare equal
 * when their method and product identifier match.
 */
using System;
using UnityEngine;
using BestHTTP;
using SimpleJSON;

[Serializable]
public class PopTransaction {
	private const string kMethodApple = "apple";
	private const string kMethodGogolePlay = "google-play";

	public string Receipt;

	public string ProductIdentifier;

	public string TransactionIdentifier;

	public string Method;

	/// <summary>
	/// A null purchase fails the type test and yields null; otherwise the purchase token becomes
	/// the receipt and the order ID becomes the transaction identifier.
	/// </summary>
	public static PopTransaction FromGooglePurchase(GooglePurchase purchase) {
		if (purchase is GooglePurchase)
		{
			PopTransaction popTransaction = new PopTransaction();
			popTransaction.ProductIdentifier = purchase.productId;
			popTransaction.TransactionIdentifier = purchase.orderId;
			popTransaction.Receipt = purchase.purchaseToken;
			popTransaction.Method = kMethodGogolePlay;
			
			return popTransaction;
		}
		
		return null;
	}

	public override bool Equals(System.Object obj) {
		if (obj == null) {
			return false;
		}
		
		PopTransaction t = obj as PopTransaction;
		if (t == null) {
			return false;
		}
		
		return this.Method == t.Method && this.ProductIdentifier == t.ProductIdentifier;
	}
	
	public override int GetHashCode() {
		// Overflow is fine, just wrap
		unchecked {
			int prime = 31;
			// Starts at 1 and mixes in each non-null field in turn as hash = 31 * hash + field
			// hash.
			int hash = 1;
			if (Method != null) {
				hash = prime * hash + Method.GetHashCode();
			}
			
			if (ProductIdentifier != null) {
				hash = prime * hash + ProductIdentifier.GetHashCode();
			}
			
			if (TransactionIdentifier != null) {
				hash = prime * hash + TransactionIdentifier.GetHashCode();
			}
			
			if (Receipt != null) {
				hash = prime * hash + Receipt.GetHashCode();
			}
			
			return hash == 1 ? base.GetHashCode() : hash;
		}
	}
}
