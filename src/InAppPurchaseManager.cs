/*
 * A scene singleton found through the GameObject named "IAP". It exposes transaction completed and
 * failed events as add/remove wrappers over private delegates. PrintFile walks a path, and for
 * each entry calls Log with its size, or a "D" mark for a directory, plus its path relative to a
 * base. Log appends the line to an in-memory text and pins the scroll position to the end.
 */
using UnityEngine;
using System;
using System.IO;


public class InAppPurchaseManager : MonoBehaviour
{
    /// <summary>
    /// Buy acts only when this is true.
    /// </summary>
    private bool isInitializeComplete = false;
    /// <summary>
    /// Grows by one line per Log call, starting from a fixed header.
    /// </summary>
    private string _log = "Debug log:";
    private Vector2 _scrollPosition = Vector2.zero;

    private static InAppPurchaseManager mInstance;

    private Callback onTransactionCompletedCallback;
    private Callback onTransactionFailedCallback;

    public event Callback OnTransactionCompletedEvent
    {
        add
        {
            this.onTransactionCompletedCallback += value;
        }
        remove
        {
            this.onTransactionCompletedCallback -= value;
        }
    }

    public event Callback OnTransactionFailedEvent
    {
        add
        {
            this.onTransactionFailedCallback += value;
        }
        remove
        {
            this.onTransactionFailedCallback -= value;
        }
    }

    public static InAppPurchaseManager Instance
    {
        get
        {
            if (mInstance == null)
            {
                // The result is cached after the first lookup. GameObject.Find sees only active
                // objects, and when none is named "IAP" it returns null, so GetComponent throws a
                // NullReferenceException.
                mInstance = GameObject.Find("IAP").GetComponent<InAppPurchaseManager>();
            }

            return mInstance;
        }
    }


    public void InitIAP(String[] productIDs)
    {
   
    }


    void OnDestroy()
    {
    }


    public void Buy(String productId)
    {
        if (productId != null && isInitializeComplete)
        {
        }
    }


    public void Consume()
    {
    }


    void PrintFile(string filePath, string basePath)
    {
        try
        {

            if (Directory.Exists(filePath))
            {
                Log("D" + "\t" + MakeRelativePath(basePath, filePath));
                // Directory.GetFiles returns files only, so each file directly inside filePath is
                // logged with its size. Nested directories are not descended into.
                string[] subDirs = Directory.GetFiles(filePath);

                foreach (string subDir in subDirs)
                {
                    PrintFile(subDir, basePath);
                }
            }
            else
            {
                FileInfo file = new FileInfo(filePath);
                Log(file.Length + "\t" + MakeRelativePath(basePath, filePath));
            }
        }
        catch (Exception e)
        {

            // Any IO or Uri error is printed and ends this branch of the walk.
            print("Exception: " + e);
        }
    }

    public static string MakeRelativePath(string fromPath, string toPath)
    {
        // Both paths must be absolute, because the Uri constructor rejects relative strings. For
        // example, from "/data/app/" to "/data/app/Languages/English.xml" gives
        // "Languages/English.xml". Without the trailing slash, "app" is treated as a file and the
        // result becomes "app/Languages/English.xml".
        Uri fromUri = new Uri(fromPath);
        Uri toUri = new Uri(toPath);

        Uri relativeUri = fromUri.MakeRelativeUri(toUri);
        // Unescaping turns %20 and similar escapes back into the original characters.
        String relativePath = Uri.UnescapeDataString(relativeUri.ToString());

        return relativePath.Replace('/', Path.DirectorySeparatorChar);
    }


    void Log(string str)
    {
        _log += "\n" + str;
        _scrollPosition.y = Mathf.Infinity;
    }
}
