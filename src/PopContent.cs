/*
 * Plain data holder with public fields and no behaviour; every field starts out null.
 */
using UnityEngine;

public class PopContent {
    
    public string ar_file_content_id;
    public string marker_name;
    public string file_name;
    public string file_type;
    public string json_attributes;
    public string[] pop_action_contents;
    public string created_by;
    public string modified_by;
    /// <summary>
    /// Nullable, so a missing value stays null instead of becoming zero.
    /// </summary>
    public long? createddate;
    public long? lastmoddate;
}
