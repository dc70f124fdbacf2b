/*
 * Reads a parameter name, an operator string and an integer value from JSON. IsTrue then runs the
 * comparison that matches the operator. Only the parameter name "score" can yield true, and any
 * other name or an unrecognised operator gives false. Each comparison puts the param field on the
 * left and value on the right, so with operator "<", param 3 and value 5 the result is true.
 */
using UnityEngine;
using SimpleJSON;

public class CouponCondition {

	private const string CONDITION_LESS_THAN = "<";
	private const string CONDITION_LESS_THAN_EQUAL = "<=";
	private const string CONDITION_EQUAL = "=";
	private const string CONDITION_GREATER_THAN = ">";
	private const string CONDITION_GREATER_THAN_EQUAL = ">=";

	private const string CHECKING_PARAM_SCORE = "score";

	private const string IOS_PLATFORM = "ios";
	private const string ANDROID_PLATFORM = "android";

	private const string PARAM_NAME = "name";
	private const string PARAM_VALUE = "value";
	private const string CONDITION = "condition";

	/// <summary>
	/// This is the left operand of every comparison. The constructor does not read it from JSON, so
	/// it stays 0 unless it is assigned before IsTrue.
	/// </summary>
	public int param;
	public int value;
	
	public string paramName;
	public string operatorStr;
	
	/// <summary>
	/// Null data leaves paramName and operatorStr null, so IsTrue returns false.
	/// </summary>
	public CouponCondition(JSONNode theData)
	{
		if (theData != null)
		{
			paramName = theData[PARAM_NAME].Value;
			operatorStr = theData[CONDITION].Value;
			value = theData[PARAM_VALUE].AsInt;
		}
	}
	
	/// <summary>
	/// Each Param method compares only when param equals "score" exactly, with case sensitivity;
	/// any other name returns false without calling the comparison.
	/// </summary>
	public bool ParamIsLessThan(string param, object argument)
	{
		return (string.Equals(param, CHECKING_PARAM_SCORE) 
			&& ScoreIsLessThan(param, argument));
	}
	
	public bool ParamIsLessThanEqual(string param, object argument)
	{
		return (string.Equals(param, CHECKING_PARAM_SCORE) 
			&& ScoreIsLessThanEqual(param, argument));
	}
	
	public bool ParamIsEqual(string param, object argument)
	{
		return (string.Equals(param, CHECKING_PARAM_SCORE) 
			&& ScoreIsEqual(param, argument));
	}

	public bool ParamIsGreaterThan(string param, object argument)
	{
		return (string.Equals(param, CHECKING_PARAM_SCORE) 
			&& ScoreIsGreaterThan(param, argument));
	}
	
	public bool ParamIsGreaterThanEqual(string param, object argument)
	{
		return (string.Equals(param, CHECKING_PARAM_SCORE) 
			&& ScoreIsGreaterThanEqual(param, argument));
	}

	
	//param is NOT USED; added for potential expansion
	//expecting argument to be Int!
	public bool ScoreIsLessThan(string param, object argument)
	{
		// The cast unboxes the argument, so it must be a boxed int, and any other type throws
		// InvalidCastException.
		return (this.param < (int)argument);
	}
	
	public bool ScoreIsLessThanEqual(string param, object argument)
	{
		return (this.param <= (int)argument);
	}
	
	public bool ScoreIsEqual(string param, object argument)
	{
		return (this.param == (int)argument);
	}
	
	public bool ScoreIsGreaterThan(string param, object argument)
	{
		return (this.param > (int)argument);
	}
	
	public bool ScoreIsGreaterThanEqual(string param, object argument)
	{
		return (this.param >= (int)argument);
	}

	/// <summary>
	/// Each operator is matched as a whole string, so "&lt;=" never matches the "&lt;" branch, and
	/// the order of the checks does not change the result.
	/// </summary>
	public bool IsTrue() 
	{
		if (string.Equals(operatorStr,CONDITION_LESS_THAN))
		{
			return ParamIsLessThan(paramName, value);
		}
		else if (string.Equals(operatorStr, CONDITION_LESS_THAN_EQUAL))
		{
			return ParamIsLessThanEqual(paramName, value);
		}
		else if (string.Equals(operatorStr, CONDITION_EQUAL))
		{
			return ParamIsEqual(paramName, value);
		}
		else if (string.Equals(operatorStr, CONDITION_GREATER_THAN))
		{
			return ParamIsGreaterThan(paramName, value);
		}
		else if (string.Equals(operatorStr, CONDITION_GREATER_THAN_EQUAL))
		{
			return ParamIsGreaterThanEqual(paramName, value);
		}
		// Reached for a null operator or any text other than the five supported operators.
		return false;
	}

}
