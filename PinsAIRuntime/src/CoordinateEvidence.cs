/*
 * Confirms that the coordinates in a proposed slew_mount, center_target, add_target or
 * plan_targets call already appear in the conversation history, and ignores every other tool name.
 * Evidence comes from two sources: user messages that label RA with a unit and also give a Dec,
 * and find_targets tool results that returned exactly one object. If any proposed target matches
 * none of the collected pairs, an ArgumentException is thrown.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Pins.AI.Runtime;

public static class CoordinateEvidence
{
	/// <summary>
	/// Accepts either a comma or a dot as the decimal mark, and the parsing below turns "5,5" into
	/// 5.5.
	/// </summary>
	private const string Number = "([+-]?\\d+(?:[.,]\\d+)?)";
	public static void Validate(string name, JsonObject arguments, JsonArray history)
	{
		if (name is not ("slew_mount" or "center_target" or "add_target" or "plan_targets")) return;
		var pairs = new List<(double RaHours, double DecDegrees)>();
		foreach (var node in history)
		{
			if (node?["role"]?.GetValue<string>() == "user")
			{
				var content = node["content"]!.GetValue<string>();
				// An RA value counts only when a unit follows it, and group 2 keeps that unit. The
				// lookbehind stops the label from matching inside a longer word, such as the "ar"
				// in "solar". Each pattern is limited to a 100 ms timeout.
				var ra = Regex.Matches(content, "(?:(?<![\\p{L}\\p{N}])(?:RA|AR|right ascension|Rektaszension)|赤経|赤经)\\s*[:=]?\\s*" + Number + "\\s*(hours?|h\\b|Stunden|heures?|ore|horas?|uur|godzin\\w*|時間|小时|degrees?|Grad|degrés|gradi|graus|graden|stopni|度)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
				// Dec takes no unit and is always read as degrees.
				var dec = Regex.Matches(content, "(?:(?<![\\p{L}\\p{N}])(?:Dec|declination|Deklination|déclinaison|declinazione|declinação|declinación|deklinacja|declinatie)|赤緯|赤纬)\\s*[:=]?\\s*" + Number, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
				// RA and Dec values are paired by position. When the counts differ, the whole
				// message is skipped, so "RA 5h Dec 10 Dec 20" contributes no pair.
				if (ra.Count != dec.Count) continue;
				for (int i = 0; i < ra.Count; i++)
				{
					var raValue = double.Parse(ra[i].Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
					// An RA given in degrees is converted to hours, so "RA 90 degrees" is stored
					// as 6.0.
					if (Regex.IsMatch(ra[i].Groups[2].Value.ToLowerInvariant(), "degree|grad|degré|gradi|graus|stopni|度", RegexOptions.CultureInvariant)) raValue /= 15.0;
					pairs.Add((raValue, double.Parse(dec[i].Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture)));
				}
			}
			// Accept the coordinates of a single, error-free catalog lookup result.
			if (node?["role"]?.GetValue<string>() == "tool")
			{
				if (node["name"]?.GetValue<string>() != "find_targets") continue;
				var result = JsonNode.Parse(node["content"]!.GetValue<string>());
				if (result?["isError"]?.GetValue<bool>() == true) continue;
				var objects = result?["objects"] as JsonArray;
				// A lookup that returns two or more objects, or lacks numeric raHours or
				// decDegrees, adds no pair.
				if (objects is { Count: 1 } && objects[0]?["raHours"] is JsonValue ra && ra.TryGetValue<double>(out var raValue) && objects[0]?["decDegrees"] is JsonValue dec && dec.TryGetValue<double>(out var decValue)) pairs.Add((raValue, decValue));
			}
		}
		// Reject proposed targets whose coordinates match none of the established pairs.
		var targets = name == "plan_targets" ? arguments["targets"]!.AsArray().Select(t => t!.AsObject()) : [arguments];
		foreach (var target in targets)
		{
			// For plan_targets, each entry in arguments["targets"] is checked. For the other three
			// tools, the arguments object itself must carry ra in hours and dec in degrees.
			var ra = target["ra"]!.GetValue<double>();
			var dec = target["dec"]!.GetValue<double>();
			// The 1e-8 tolerance requires an essentially exact match. After "RA 90 degrees", ra
			// must be 6.0, and 5.99 is rejected.
			if (!pairs.Any(p => Math.Abs(p.RaHours - ra) < 1e-8 && Math.Abs(p.DecDegrees - dec) < 1e-8)) throw new ArgumentException("Coordinate origin could not be established. Supply explicit J2000 RA with hours/degrees and Dec, or resolve one catalog match. No action was proposed.");
		}
	}
}
