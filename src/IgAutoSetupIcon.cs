/*
 * Turns an icon tag into a sprite on this object's SpriteRoot through IgIconsManager, as a plain,
 * grayscale or contour icon. For heroes or enemies it builds a prefixed tag instead and tints the
 * sprite by character class. SetupIcon(string) copies the gray and contour flags and skips the
 * work when nothing has changed since the last setup.
 */
using UnityEngine;

public class IgAutoSetupIcon : MonoBehaviour
{
	public enum PrefixType
	{
		ROUND,
		DEF,
	}

	public bool isHeroOrEnemy = false;

	public PrefixType prefix = PrefixType.DEF;
	
	public string icontag = string.Empty;

	public static readonly string empty_tag = "EMPTY";
	public bool IsEmpty { get { return icontag == empty_tag; } }

	private SpriteRoot sr;

	private bool setup = false;

	public bool grayRegim = false;
	public bool contourRegim = false;
	public bool useAlphaGrayscale = false;
	
	private bool _grayRegim = false;
	private bool _contourRegim = false;
	
	private bool wasStarted = false;
	
	/// <summary>
	/// Reading the sprite triggers the one-time setup, so the property works even before Unity
	/// calls Start.
	/// </summary>
	public SpriteRoot sprite { get { if (!wasStarted) Start(); return sr; } }
	
	void Start()
	{
		if (wasStarted) return;
		wasStarted = true;
		
		sr = GetComponent<SpriteRoot>();
		
		SetupIcon();
	}
	
	private void SetupIcon()
	{
		if (!wasStarted) {
			sr = GetComponent<SpriteRoot>();
			wasStarted = true;
		}
		
		if (string.IsNullOrEmpty(icontag))
			icontag = empty_tag;
		
		// setup stays false when the manager or the sprite is missing, so a later call with the
		// same tag tries again.
		if (IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated && sr != null) {
			// For heroes or enemies the tag is upper-cased and suffixed with the prefix; for
			// example, "abc" with ROUND becomes "ABC_ROUND". EMPTY is never prefixed.
			string _icontag = isHeroOrEnemy && icontag != empty_tag ? icontag.ToUpper() + "_" + prefix.ToString() : icontag;
			if (!isHeroOrEnemy) {
				setup = true;
				IgIconDesc iconDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(_icontag);
				if (_grayRegim && _contourRegim)
					IgIconsTools.SetupContourGrayscaleIcon(sr, iconDesc);
				if (_grayRegim && !_contourRegim) {
					if (useAlphaGrayscale)
						IgIconsTools.SetupGrayscaleAlphaIcon(sr, iconDesc);
					else
						IgIconsTools.SetupGrayscaleIcon(sr, iconDesc);
				}
				if (!_grayRegim && _contourRegim)
					IgIconsTools.SetupContourIcon(sr, iconDesc);
				if (!_grayRegim && !_contourRegim)
					IgIconsTools.SetupIcon(sr, iconDesc);
			}
			else if (IgSingletonClassic<IgDatabase>.isInstantiated) {
				setup = true;
				IgIconsTools.SetupIcon(sr, IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(_icontag));
				// The class tint is looked up by the tag without the prefix.
				IgDatabase.Stat s = IgSingletonClassic<IgDatabase>.i.GetStatById(icontag);
				if (s != null)
					sr.SetColor(IgSingletonMonoBehaviour<IgIconsManager>.i.CharacterGradientColor(s.clas));
			}
		}
	}

	public bool SetupIcon(string _icontag)
	{
		// Returns false and changes nothing when the icon is already set up with the same tag and
		// flags.
		if (setup && icontag == _icontag && grayRegim == _grayRegim && contourRegim == _contourRegim)
			return false;
		_contourRegim = contourRegim;
		_grayRegim = grayRegim;
		icontag = _icontag;
		SetupIcon();
		return true;
	}

	public bool SetupCurrencyIcon(IgCurrency cur)
	{
		return SetupIcon(IgCurrencyConverter.IconTagByPrice(cur));
	}

	public bool SetupAmmunitionIcon(IgDatabase.Ammunition.AmmunitionType at)
	{
		if (at == IgDatabase.Ammunition.AmmunitionType.BODY)
			return SetupIcon("SKINS");
		else
			return SetupIcon("WEAPONS");
	}

	public bool SetupChestIcon(string chestId)
	{
		return SetupIcon(chestId);
	}
	
	public bool SetupEmptyIcon() {
		contourRegim = false;
		return SetupIcon(empty_tag);
	}
	
	/// <summary>
	/// Marks the tag as set without drawing, so a later SetupIcon call with the same tag and flags
	/// is skipped.
	/// </summary>
	public void SetupTagWithoutIcon(string _icontag) {
		setup = true;
		icontag = _icontag;
	}
}
