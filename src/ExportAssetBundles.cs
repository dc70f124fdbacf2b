/*
 * Declares a class with no members of its own.
 */
using SimpleJSON;

public class ExportAssetBundles {
}
