/*
 * Resolves a file name against Unity's persistent data or streaming assets folder with
 * Path.Combine, and checks whether a path exists. An unknown PathType yields a null base folder.
 */
using UnityEngine;
using System.IO;

public class FileUtil : MonoBehaviour
{
	public enum PathType
	{
		PersistentData,
		StreamingAssets,
	}
	
	public static string GetPathForPathType(PathType type)
	{
		switch(type)
		{
		case PathType.PersistentData:
			return Application.persistentDataPath;
		case PathType.StreamingAssets:
			return Application.streamingAssetsPath;
		default:
			return null;
		}
	}
	
	public static string GetPathOfFile(string fileName, PathType type)
	{
		return Path.Combine(GetPathForPathType(type), fileName);
	}
	
	public static bool FileExistAtPath(string path)
	{
		return File.Exists(path);
	}
}
