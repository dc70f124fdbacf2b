/*
 * Evaluates one display condition read from JSON: a parameter name, an operator string and a
 * value. IsTrue maps the operator to one of five ParamIs methods, and each dispatches on the name
 * to a platform or version check; an unknown operator or name gives false. Version checks split
 * both the condition value and Utilities.Instance.GetVersion() on dots, then compare major, minor
 * and build as integers in that order, with a missing component read as 0. For platform only
 * equality can be true, and it matches the value against the android constant.
 */
using System;
using UnityEngine;
using LitJson;

public class AppMessageCondition {
	// operator
	const string CONDITION_LESS_THAN = "<";
	const string CONDITION_LESS_THAN_EQUAL = "<=";
	const string CONDITION_EQUAL = "=";
	const string CONDITION_GREATER_THAN = ">";
	const string CONDITION_GREATER_THAN_EQUAL = ">=";

	const string CHECKING_PARAM_PLATFORM = "platform";

	// platform
	const string IOS_PLATFORM = "ios";
	const string ANDROID_PLATFORM = "android";

	// param name
	const string CHECKING_PARAM_VERSION = "version";

	// params in json
	const string PARAM_NAME = "name";
	const string PARAM_VALUE = "value";
	const string CONDITION = "condition";

	public string value;
	public string paramName;
	public string operatorStr;

	public AppMessageCondition(JsonData theData)
	{
		if(theData != null)
		{
			// All three keys are read through the indexer with no Keys check, and each value is
			// cast to string.
			paramName = (string)theData[PARAM_NAME];
			operatorStr = (string)theData[CONDITION];
			value = (string)theData[PARAM_VALUE];
		}
	}

	public bool ParamIsLessThan(string param, object argument)
	{
		// The match is exact and case-sensitive: only "platform" or "version" are handled; any
		// other name returns false.
		if(string.Equals(param, CHECKING_PARAM_PLATFORM))
		{
			return PlatformIsLessThan(param, argument);
		}
		else if(string.Equals(param, CHECKING_PARAM_VERSION))
		{
			return VersionIsLessThan(param, argument);
		}
		return false;
	}

	public bool ParamIsLessThanEqual(string param, object argument)
	{
		if(string.Equals(param, CHECKING_PARAM_PLATFORM))
		{
			return PlatformIsLessThanEqual(param, argument);
		}
		else if(string.Equals(param, CHECKING_PARAM_VERSION))
		{
			return VersionIsLessThanEqual(param, argument);
		}
		return false;
	}

	public bool ParamIsEqual(string param, object argument)
	{
		if(string.Equals(param, CHECKING_PARAM_PLATFORM))
		{
			return PlatformIsEqual(param, argument);
		}
		else if(string.Equals(param, CHECKING_PARAM_VERSION))
		{
			return VersionIsEqual(param, argument);
		}
		return false;
	}

	public bool ParamIsGreaterThan(string param, object argument)
	{
		if(string.Equals(param, CHECKING_PARAM_PLATFORM))
		{
			return PlatformIsGreaterThan(param, argument);
		}
		else if(string.Equals(param, CHECKING_PARAM_VERSION))
		{
			return VersionIsGreaterThan(param, argument);
		}
		return false;
	}

	public bool ParamIsGreaterThanEqual(string param, object argument)
	{
		if(string.Equals(param, CHECKING_PARAM_PLATFORM))
		{
			return PlatformIsGreaterThanEqual(param, argument);
		}
		else if(string.Equals(param, CHECKING_PARAM_VERSION))
		{
			return VersionIsGreaterThanEqual(param, argument);
		}
		return false;
	}

	/// <summary>
	/// For platform, each ordering check returns false for every argument.
	/// </summary>
	public bool PlatformIsLessThan(string param, object argument)
	{
		return false;
	}

	public bool PlatformIsLessThanEqual(string param, object argument)
	{
		return false;
	}

	public bool PlatformIsEqual(string param, object argument)
	{
		// object.Equals compares string contents, so this holds only when the condition's value is
		// exactly "android"; the result depends on that value alone.
		return object.Equals(argument, ANDROID_PLATFORM);
	}

	public bool PlatformIsGreaterThan(string param, object argument)
	{
		return false;
	}

	public bool PlatformIsGreaterThanEqual(string param, object argument)
	{
		return false;
	}

	public bool VersionIsLessThan(string param, object argument)
	{
		// assume that version has format A.B.C
		// A : major
		// B : minor
		// C : buildnumber
		string[] comparingVersion = GetVersionComponents(argument);
		// The app version is the left operand: true means app version < value. Example: app
		// "1.2.3", value "1.3" gives major 1 = 1, then minor 2 < 3, so true.
		string[] appVersion = GetVersionComponents(Utilities.Instance.GetVersion());
		if(comparingVersion != null && appVersion != null)
		{
			int majorComparingVersion = GetMajorVersion(comparingVersion);
			int majorAppVersion = GetMajorVersion(appVersion);
			if(majorAppVersion < majorComparingVersion)
			{
				return true;
			}
			else if(majorAppVersion > majorComparingVersion)
			{
				return false;
			}
			else
			{
				int minorComparingVersion = GetMinorVersion(comparingVersion);
				int minorAppVersion = GetMinorVersion(appVersion);
				if(minorAppVersion < minorComparingVersion)
				{
					return true;
				}
				else if(minorAppVersion > minorComparingVersion)
				{
					return false;
				}
				else
				{
					int buildComparingVersion = GetBuildNumber(comparingVersion);
					int buildAppVersion = GetBuildNumber(appVersion);
					if(buildAppVersion < buildComparingVersion)
					{
						return true;
					}
					else if(buildAppVersion > buildComparingVersion)
					{
						return false;
					}
				}
			}
		}
		// Reached when either side is not a string or all three components are equal, so equal
		// versions are not less-than.
		return false;
	}

	public bool VersionIsLessThanEqual(string param, object argument)
	{
		// assume that version has format A.B.C
		// A : major
		// B : minor
		// C : buildnumber
		string[] comparingVersion = GetVersionComponents(argument);
		string[] appVersion = GetVersionComponents(Utilities.Instance.GetVersion());
		if(comparingVersion != null && appVersion != null)
		{
			int majorComparingVersion = GetMajorVersion(comparingVersion);
			int majorAppVersion = GetMajorVersion(appVersion);
			if(majorAppVersion < majorComparingVersion)
			{
				return true;
			}
			else if(majorAppVersion > majorComparingVersion)
			{
				return false;
			}
			else
			{
				int minorComparingVersion = GetMinorVersion(comparingVersion);
				int minorAppVersion = GetMinorVersion(appVersion);
				if(minorAppVersion < minorComparingVersion)
				{
					return true;
				}
				else if(minorAppVersion > minorComparingVersion)
				{
					return false;
				}
				else
				{
					int buildComparingVersion = GetBuildNumber(comparingVersion);
					int buildAppVersion = GetBuildNumber(appVersion);
					if(buildAppVersion < buildComparingVersion)
					{
						return true;
					}
					else if(buildAppVersion > buildComparingVersion)
					{
						return false;
					}
					// All components are equal, so <= holds. Example: app "2.0" against "2.0.0"
					// compares build 0 with 0 and returns true.
					return true;
				}
			}
		}
		return false;
	}

	public bool VersionIsEqual(string param, object argument)
	{
		// assume that version has format A.B.C
		// A : major
		// B : minor
		// C : buildnumber
		string[] comparingVersion = GetVersionComponents(argument);
		string[] appVersion = GetVersionComponents(Utilities.Instance.GetVersion());
		if(comparingVersion != null && appVersion != null)
		{
			int majorComparingVersion = GetMajorVersion(comparingVersion);
			int majorAppVersion = GetMajorVersion(appVersion);
			// The first differing component returns false. Because a missing part counts as 0,
			// "1.2" equals "1.2.0".
			if(majorAppVersion != majorComparingVersion)
			{
				return false;
			}
			else
			{
				int minorComparingVersion = GetMinorVersion(comparingVersion);
				int minorAppVersion = GetMinorVersion(appVersion);
				if(minorAppVersion != minorComparingVersion)
				{
					return false;
				}
				else
				{
					int buildComparingVersion = GetBuildNumber(comparingVersion);
					int buildAppVersion = GetBuildNumber(appVersion);
					if(buildAppVersion != buildComparingVersion)
					{
						return false;
					}
					return true;
				}
			}
		}
		return false;
	}

	public bool VersionIsGreaterThan(string param, object argument)
	{
		// assume that version has format A.B.C
		// A : major
		// B : minor
		// C : buildnumber
		// we compare every components until value in argument is less than value of
		// application version. If value of argument is greater, return false.
		string[] comparingVersion = GetVersionComponents(argument);
		string[] appVersion = GetVersionComponents(Utilities.Instance.GetVersion());
		if(comparingVersion != null && appVersion != null)
		{
			int majorComparingVersion = GetMajorVersion(comparingVersion);
			int majorAppVersion = GetMajorVersion(appVersion);
			// True means app version > value. Example: app "2.0.0", value "1.9.9" gives major 2 >
			// 1, so true without reading minor or build.
			if(majorAppVersion > majorComparingVersion)
			{
				return true;
			}
			else if(majorAppVersion < majorComparingVersion)
			{
				return false;
			}
			else
			{
				int minorComparingVersion = GetMinorVersion(comparingVersion);
				int minorAppVersion = GetMinorVersion(appVersion);
				if(minorAppVersion > minorComparingVersion)
				{
					return true;
				}
				else if(minorAppVersion < minorComparingVersion)
				{
					return false;
				}
				else
				{
					int buildComparingVersion = GetBuildNumber(comparingVersion);
					int buildAppVersion = GetBuildNumber(appVersion);
					if(buildAppVersion > buildComparingVersion)
					{
						return true;
					}
					else if(buildAppVersion < buildComparingVersion)
					{
						return false;
					}
				}
			}
		}
		// Equal versions fall through to here, so > is false for them.
		return false;
	}

	public bool VersionIsGreaterThanEqual(string param, object argument)
	{
		// assume that version has format A.B.C
		// A : major
		// B : minor
		// C : buildnumber
		// we compare every components until value in argument is less than value of
		// application version. If value of argument is greater, return false.
		string[] comparingVersion = GetVersionComponents(argument);
		string[] appVersion = GetVersionComponents(Utilities.Instance.GetVersion());
		if(comparingVersion != null && appVersion != null)
		{
			int majorComparingVersion = GetMajorVersion(comparingVersion);
			int majorAppVersion = GetMajorVersion(appVersion);
			if(majorAppVersion > majorComparingVersion)
			{
				return true;
			}
			else if(majorAppVersion < majorComparingVersion)
			{
				return false;
			}
			else
			{
				int minorComparingVersion = GetMinorVersion(comparingVersion);
				int minorAppVersion = GetMinorVersion(appVersion);
				if(minorAppVersion > minorComparingVersion)
				{
					return true;
				}
				else if(minorAppVersion < minorComparingVersion)
				{
					return false;
				}
				else
				{
					int buildComparingVersion = GetBuildNumber(comparingVersion);
					int buildAppVersion = GetBuildNumber(appVersion);
					if(buildAppVersion > buildComparingVersion)
					{
						return true;
					}
					else if(buildAppVersion < buildComparingVersion)
					{
						return false;
					}
					// All components are equal, so >= holds.
					return true;
				}
			}
		}
		return false;
	}

	private string[] GetVersionComponents(object argument)
	{
		// The exact type check makes any non-string argument, such as a boxed number, return null.
		// Every Version method turns that null into false.
		if(argument != null && argument.GetType() == typeof(string))
		{
			string argumentString = (string)argument;
			// Splitting on '.' turns "1.10.2" into ["1","10","2"]. Since parts are compared as
			// integers, 1.10 ranks above 1.9.
			return argumentString.Split(VERSION_SEPARATOR.ToCharArray());
		}
		return null;
	}

	const string VERSION_SEPARATOR = ".";
	const int MAJOR_VERSION_INDEX = 0;
	const int MINOR_VERSION_INDEX = 1;
	const int BUILD_NUMBER_INDEX = 2;

	private int GetMajorVersion(string[] versionComponents)
	{
		if(versionComponents != null && versionComponents.Length > 0)
		{
			string majorComponent = versionComponents[MAJOR_VERSION_INDEX];
			// Int32.Parse throws FormatException on a part such as "2b", or on the empty piece
			// from "1..2". Nothing in this file or AppMessage catches it, so it passes out of
			// IsTrue and ShouldShowMessage.
			return Int32.Parse(majorComponent);
		}
		return 0;
	}

	private int GetMinorVersion(string[] versionComponents)
	{
		if(versionComponents != null && versionComponents.Length > 1)
		{
			string minorComponent = versionComponents[MINOR_VERSION_INDEX];
			return Int32.Parse(minorComponent);
		}
		// A missing component reads as 0, so "3" compares equal to "3.0.0".
		return 0;
	}

	private int GetBuildNumber(string[] versionComponents)
	{
		if(versionComponents != null && versionComponents.Length > 2)
		{
			string buildComponent = versionComponents[BUILD_NUMBER_INDEX];
			return Int32.Parse(buildComponent);
		}
		return 0;
	}

	public bool IsTrue()
	{
		// operatorStr must match one of the five strings exactly. A null operator, or one such as
		// "==" or "!=", gives false.
		if(string.Equals(operatorStr, CONDITION_LESS_THAN))
		{
			return ParamIsLessThan(paramName, value);
		}
		else if(string.Equals(operatorStr, CONDITION_LESS_THAN_EQUAL))
		{
			return ParamIsLessThanEqual(paramName, value);
		}
		else if(string.Equals(operatorStr, CONDITION_EQUAL))
		{
			return ParamIsEqual(paramName, value);
		}
		else if(string.Equals(operatorStr, CONDITION_GREATER_THAN))
		{
			return ParamIsGreaterThan(paramName, value);
		}
		else if(string.Equals(operatorStr, CONDITION_GREATER_THAN_EQUAL))
		{
			return ParamIsGreaterThanEqual(paramName, value);
		}
		return false;
	}
}
