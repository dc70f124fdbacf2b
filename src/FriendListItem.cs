/*
 * Turns one friend JSON record into an SPFriendItem and decides whether a friend request may be
 * offered for it. CreateFriendItem copies the type, display name, username and nested profile
 * image URL. IsAllowFriendRequest then scans the record's groups: if a group owned by this friend
 * lists the locally stored username among its user_groups, requests are disallowed. FriendListItem
 * itself is the table cell whose image, text and button fields the list controller fills in.
 */
using UnityEngine;
using Prinovio;
using UnityEngine.UI;
using SimpleJSON;
public class FriendListItem : TableViewCell
{
    public Image profileImage;
    public Image userType;
    public Text userName;
    public Button requestFriendButton;

    public Image rightButtonImage;

    public int index;
    public int row;

    public Button button;

    public static SPFriendItem CreateFriendItem(JSONNode jnode)
    {
        SPFriendItem item = new SPFriendItem();
        item.userType = jnode["type"].AsInt;
        item.name = jnode["display_name"].Value;

        // The URL sits at profile_image.file.file_url. If either object is missing,
        // profileImageUrl stays null and the cell keeps the default picture.
        JSONClass profileImageNode = jnode["profile_image"].AsObject;
        if (profileImageNode != null)
        {
            JSONClass fileNode = profileImageNode["file"].AsObject;
            if(fileNode != null)
            {
                item.profileImageUrl = fileNode["file_url"].Value;
            }
        }

        item.userId = jnode["username"].Value;

        item.isAllowFriendRequest = IsAllowFriendRequest(item.userId, jnode);

        return item;
    }

    static bool IsAllowFriendRequest(string friendId, JSONNode jnode)
    {
        string myId = PlayerPrefs.GetString("username");

        JSONNode groupsNode = jnode["groups"];
        if (groupsNode != null)
        {
            foreach (JSONNode groupNode in groupsNode.AsArray)
            {
                if (groupNode.AsObject != null)
                {
                    string groupOwner = groupNode["owner"].Value;

                    // Only groups owned by this friend count. Example: friend A owns a group whose
                    // user_groups include the stored username of user B, so for B the method
                    // returns false. A group owned by someone else that holds B is ignored.
                    if (friendId.Equals(groupOwner))
                    {
                        JSONNode userGroupsNode = groupNode["user_groups"];
                        if (userGroupsNode != null)
                        {
                            foreach (JSONNode userGroupNode in userGroupsNode.AsArray)
                            {
                                if (userGroupNode.AsObject != null)
                                {
                                    string user = userGroupNode["user"].Value;
                                    int type = userGroupNode["type"].AsInt;

                                    if (myId.Equals(user))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return true;
    }
}

[System.Serializable]
public class SPFriendItem
{
    public string userId;
    public int userType;
    public string profileImageUrl;
    public string name = string.Empty;
    public bool isAllowFriendRequest = true;
}
