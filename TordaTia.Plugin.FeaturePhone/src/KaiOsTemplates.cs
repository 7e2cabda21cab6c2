namespace TordaTia.Plugin.FeaturePhone;

/// <summary>What a KaiOS app's name or manifest id becomes where the phone needs an id: a host
/// name's label, as <c>http://&lt;id&gt;.localhost</c> and <c>&lt;id&gt;.&lt;domain&gt;</c> use it.</summary>
internal static class KaiOsTemplates
{
	/// <summary>
	/// Lower-case letters and digits, every other run of characters one hyphen, none at either
	/// end: "My Cool App!" gives "my-cool-app". Nothing left gives "app".
	/// </summary>
	public static string Id(string name)
	{
		System.Text.StringBuilder id = new();
		foreach (char c in name.ToLowerInvariant())
		{
			if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
				id.Append(c);
			else if (id.Length > 0 && id[^1] != '-')
				id.Append('-');
		}
		string text = id.ToString().TrimEnd('-');
		return text.Length > 0 ? text : "app";
	}
}
