/*
 * Serializable description of a store product, built from a server JSON node, with value equality
 * on method, product identifier and type so products can be compared and used as keys.
 */
using System;
using UnityEngine;
using BestHTTP;
using SimpleJSON;

[Serializable]
public class PopProduct {
	private const string kMethodApple = "apple";
	private const string kMethodGogolePlay = "google-play";

	public string ProductIdentifier;

	public string Title;

	public string FormattedPrice;

	public string Method;

	public ProductType Type;

	/// <summary>
	/// Returns null for a null node; otherwise reads payment_processor_item_id and the integer
	/// type, always sets the method to Google Play, and leaves Title and FormattedPrice unset.
	/// </summary>
	public static PopProduct FromJSONNode(JSONNode product) {
		if (product != null)
		{
			PopProduct popProduct = new PopProduct();
			popProduct.ProductIdentifier = product["payment_processor_item_id"].Value;
			popProduct.Method = kMethodGogolePlay;
			popProduct.Type = (ProductType)product["type"].AsInt;
			
			return popProduct;
		}
		
		return null;
	}

	public override bool Equals(System.Object obj) {
		if (obj == null) {
			return false;
		}

		PopProduct p = obj as PopProduct;
		if (p == null) {
			return false;
		}

		return this.Method == p.Method && this.ProductIdentifier == p.ProductIdentifier && this.Type == p.Type;
	}
	
	public override int GetHashCode() {
		// Overflow is fine, just wrap
		unchecked {
			int prime = 31;
			// Seeds the hash with the type and folds in each non-null string as hash = 31 * hash +
			// field hash; for example type 2 with only Method set gives 62 + Method.GetHashCode().
			int hash = (int)Type;
			if (Method != null) {
				hash = prime * hash + Method.GetHashCode();
			}

			if (ProductIdentifier != null) {
				hash = prime * hash + ProductIdentifier.GetHashCode();
			}
			
			if (Title != null) {
				hash = prime * hash + Title.GetHashCode();
			}
			
			if (FormattedPrice != null) {
				hash = prime * hash + FormattedPrice.GetHashCode();
			}
			
			return hash;
		}
	}
}
