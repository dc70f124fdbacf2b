/// <summary>
/// Holds one public string, textValue, with no behavior of its own.
/// </summary>
public class TagItem
{
	public string textValue;
}
