/*
 * Creates the referenced prefab only when Condition matches the build defines. Condition is a
 * whitespace-separated list of names, each optionally prefixed with '!' to negate it, and one
 * satisfied item is enough.
 */
using System;
using UnityEngine;



[AddComponentMenu("IG/Conditional Prefab Reference")]
public class IgConditionalPrefabRef : IgPrefabRef
{
	public string Condition;

	protected override GameObject CreateInstance ()
	{
		bool success = false;

		var items = Condition.Split(new char[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

		foreach (var i in items) {
			var item = i.Trim();

			if (item.IsBlank())
				continue;

			var notMode = false;

			if (item[0] == '!') {
				notMode = true;
				item = item.Substring(1).Trim();
			}

			if (item.IsBlank())
				continue;
			
			item = item.ToUpper();
			
			// Items are upper-cased but compared exactly, so only upper-case define names can
			// match. For "!DEMO FULL", a build without DEMO succeeds on the first item.
			var have = Array.IndexOf(IgApp.buildDefines, item) != -1;
			
			if ((!notMode && have) || (notMode && !have)) {
				success = true;
				break;
			}
		}

		if (success) {
			return base.CreateInstance();
		} else {
			return null;
		}
	}
}
