/*
 * Holds an image URL and pixel size read from JSON: for PopNode from the node GetPopImage returns,
 * for ImageNode from the node itself.
 */
using SimpleJSON;

public class ImageObject
{
    public string url;
    public int width;
    public int height;

	public enum ParamType
	{
		PopNode,
		ImageNode
	}

	public ImageObject()
	{
	}

	public ImageObject(JSONNode node, ParamType type)
	{
		// A null node leaves url null and both sizes zero.
		if(node == null)
		{
			return;
		}

		JSONNode targetNode = null;
		if(type == ParamType.PopNode)
		{
			targetNode = node.GetPopImage(); 
		}
		if(type == ParamType.ImageNode)
		{
			targetNode = node;
		}

		url = targetNode.GetImageUrl();
		width = Global.GetImageWidth (targetNode);
        height = Global.GetImageHeight (targetNode);
	}
}
