/*
 * Writes localized text into a text component on the same object through reflection. Awake picks a
 * target: the assigned component, otherwise guiText, TextMesh or SpriteText. It caches the
 * target's "text" field or "Text"/"text" property, and the script destroys itself if none is
 * found. whenToInitialize decides whether Awake, Start or an outside call does the first Localize.
 * Each public entry forces Start first, so calls made from other objects' Awake still see the
 * cached members.
 */
using UnityEngine;
using System;
using System.Reflection;

#pragma warning disable 162, 618

[AddComponentMenu("IG/Localized")]
public class IgLocalized : MonoBehaviour, IgLocalize
{
	public enum When
	{
		Awake = 0,
		Start = 1,
		Manual = 2
	}

	[HideInInspector]
	public When whenToInitialize = When.Start;
	[LocalizationTag]
	public string tag;
	[HideInInspector]
	public Component component;
	
	[HideInInspector] System.Type objType;
    FieldInfo fieldInfo;
    PropertyInfo propertyInfo;

	/// <summary>
	/// Static and non-public members are included, so private or static text members are also
	/// found.
	/// </summary>
	static BindingFlags BINDINGFLAGS = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static;
	
	/// <summary>
	/// These flags let Awake and Start run their bodies once, even when called by hand before Unity
	/// does.
	/// </summary>
	bool wasAwake = false;
	bool wasStarted = false;

    void Awake()
    {
        if (wasAwake)
            return;
        wasAwake = true;

        
        if (component == null)
            component = this.guiText;
        if (component == null)
            component = (gameObject.GetComponent(typeof(TextMesh)) as TextMesh);
        if (component == null)
            component = (gameObject.GetComponent(typeof(SpriteText)) as SpriteText);
        if (component != null)
        {
            objType = component.GetType ();
            fieldInfo = objType.GetField ("text", BINDINGFLAGS);
            propertyInfo = objType.GetProperty ("Text", BINDINGFLAGS);            
            if(propertyInfo == null)
                propertyInfo = objType.GetProperty ("text", BINDINGFLAGS);
            // A component with no usable text member is dropped, which leads to the script
            // destroying itself below.
            if (fieldInfo == null && propertyInfo == null)
                component = null;
        }
            
        if (component == null)
            Destroy (this);
        else if (whenToInitialize == When.Awake)
        {
            Localize();
        }
    }
    
    void Start()
    {
		// Unity may not have run Awake yet when another script calls in, so it is run here first.
		if (!wasAwake)
			Awake(); // trying again to assign a component (useful if it was so because of its Awake()') 
		if (wasStarted)
			return; 
		wasStarted = true;
		if (whenToInitialize == When.Start)
        {
            Localize();
        }
    }

	public void Localize (IgLocalizationTag _tag)
	{
		if (!wasStarted) {
			// Switching to Manual first stops Start from localizing the old tag before the new one
			// is set.
			whenToInitialize = When.Manual; // since AWAKE will never trigger
			Start();
		}

		tag = _tag.tag;
       	Localize (); 
	}
    public void Localize()
    {
		if (!wasStarted) {
			Start();
		}

		// space.tag is null, so a null tag clears the text. An empty string still goes to
		// GetString and shows "<NO_TAG>".
		if (tag == IgLocalizationTag.space.tag) {
			Set(string.Empty);
		} else { 
	        Set(IgSingletonClassic<IgLocalization>.instance.GetString(new IgLocalizationTag(tag)));
		}
    }

	public void Localize (IgLocalizationTag _tag, params LocalizedCase[] cases)
	{
		Localize (_tag);
	}

	public void LocalizeSpace ()
	{
		Localize (IgLocalizationTag.space);
	}

	public void SetText (string val)
	{	
		if (!wasStarted) 
		{
			// Usually called From Awake, but this is safer (SetText can be called from Awake of other elements)
			Start();
		}
		Set (val);
	}

    /// <summary>
    /// Writes through both the field and the property when both were found.
    /// </summary>
    void Set(object value)
    {
        if (fieldInfo != null)
            fieldInfo.SetValue(component, value);

        if (propertyInfo != null)
            propertyInfo.SetValue(component, value, null);
    }
}

#pragma warning restore 162, 618
