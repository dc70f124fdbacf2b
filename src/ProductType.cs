/// <summary>
/// Kinds of purchasable product, by whether they are consumed or renew.
/// </summary>
public enum ProductType
{
	Consumable = 0,
	NonConsumable = 1,
	AutoRenewingSubscription = 2,
	NonRenewingSubscription = 3,
	Unknown = 4,
}
