/// <summary>
/// JSON field names of a pop and its pop actions; the name of each value is the field.
/// </summary>
public enum POPS_FIELDS
{
	owner
}
