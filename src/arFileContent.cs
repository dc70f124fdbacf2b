/// <summary>
/// Plain data record of public string fields and two nullable long fields, with an empty
/// constructor.
/// </summary>
public class arFileContent
{
	public string user_favoured_ar_file_content_id;
	
	public string user;
	
	public string ar_file_content;
	
	public string created_by;
	
	public string modified_by;
	
	public long? createddate;
	
	public long? lastmoddate;
	
	public arFileContent()
	{
		
	}
}
