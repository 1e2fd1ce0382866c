namespace Zalmevan.Common.Utils;

/// <summary>
/// The Environment class is quite limited out of the box in that it unfortunately doesn't offer much support for the ExpandEnvironmentVariables method. 
/// The ExpandEnvironmentVariables method works well for environment variables that are defined in your current shell but doesn't offer much support for environment variables defined at the System or User level. 
/// </summary>
public class EnvironmentUtil
{
	public static string ExpandEnvironmentVariablesWithFallback(string input)
	{
		string expandedInput = Environment.ExpandEnvironmentVariables(input);

// Check if any environment variables were not expanded
		if (expandedInput.Contains("%"))
		{
		
			Log.Info("Input failed to expand environment variable, attempting manual expansion. Input: " + input +", Expanded Input: " + expandedInput);
			expandedInput = ExpandEnvironmentVariablesManual(expandedInput);
		}

		return expandedInput;
	}
	
	public static string ExpandEnvironmentVariablesManual(string input, EnvironmentVariableTarget environmentVariableTarget = EnvironmentVariableTarget.Machine)
	{
		int startIndex = input.IndexOf('%');
		while (startIndex != -1)
		{
			int endIndex = input.IndexOf('%', startIndex + 1);
			if (endIndex == -1)
			{
				break;
			}

			string variableName = input.Substring(startIndex + 1, endIndex - startIndex - 1);
			string variableValue = Environment.GetEnvironmentVariable(variableName, environmentVariableTarget);
			if (variableValue != null)
			{
				input = input.Substring(0, startIndex) + variableValue + input.Substring(endIndex + 1);
				// Searching resumes after the inserted value, so a '%' inside a substituted value
				// is never expanded.
				startIndex = input.IndexOf('%', startIndex + variableValue.Length);
			}
			else
			{
				// An unknown variable is left as it stands. Its closing '%' is then tried as the
				// opening '%' of the next name.
				startIndex = endIndex;
			}
		}

		Log.Info("Expanded input: " + input);
		return input;
	}
}
