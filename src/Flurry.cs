using System;
using System.Text;
using System.Globalization;
using UnityEngine;


//====================================================================================================
public class Flurry
{
  //--------------------------------------------------------------------------------------------------
  public static readonly string ApiKeyAsset = "Data/FlurryApiKey";

  //--------------------------------------------------------------------------------------------------
  public static string AppVersion ()
  {
    const int maxVersionLength = 64;

    string version = IgStatistics.appSign;

    return version.Length <= maxVersionLength ? version : version.Substring (0, maxVersionLength);
  }

  //--------------------------------------------------------------------------------------------------
  public static void StartSession ()
  {
  }

  //--------------------------------------------------------------------------------------------------
  static void LogEvent (string token, string[] prms, TypeOfEvent type)
  {
    if (type != TypeOfEvent.TimedEnd)
      IgUtils.ArrayAppend (ref prms, "timestamp", DateTime.UtcNow.ToString (CultureInfo.InvariantCulture));

    PushParams (prms);


#if UNITY_EDITOR
    Trace (type.ToString (), token, prms);
#endif

#if !UNITY_EDITOR && UNITY_ANDROID
      switch (type)
      {
      case TypeOfEvent.Single:
        FlurryAgent.i.LogEvent (token, prms, false, false);
        break;
      case TypeOfEvent.TimedBegin:
        FlurryAgent.i.LogEvent (token, prms, true , false);
        break;
      case TypeOfEvent.TimedEnd:
        FlurryAgent.i.LogEvent (token, prms, true , true);
        break;
    }
#endif
  }

  //--------------------------------------------------------------------------------------------------
  public static void Event    (string token, params string[] prms)
  {
    LogEvent (token, prms, TypeOfEvent.Single);
  }

  //--------------------------------------------------------------------------------------------------
  public static void EventA   (string token,            string[] prms)
  {
    LogEvent (token, prms, TypeOfEvent.Single);
  }

  //--------------------------------------------------------------------------------------------------
  public static void EventBgn (string token, params string[] prms)
  {
    LogEvent (token, prms, TypeOfEvent.TimedBegin);
  }

  //--------------------------------------------------------------------------------------------------
  public static void EventBgnA(string token,            string[] prms)
  {
    LogEvent (token, prms, TypeOfEvent.TimedBegin);
  }

  //--------------------------------------------------------------------------------------------------
  public static void EventEnd (string token, params string[] prms)
  {
    LogEvent (token, prms, TypeOfEvent.TimedEnd);
  }

  //--------------------------------------------------------------------------------------------------
  public static void EventEndA(string token,            string[] prms)
  {
    LogEvent (token, prms, TypeOfEvent.TimedEnd);
  }

  //--------------------------------------------------------------------------------------------------
  static void PushParams (string[] prms)
  {
    if (prms.Length % 2 != 0)
    {
#if UNITY_EDITOR
      Debug.LogWarning ("odd number of key-value pairs");
#endif
      return;
    }

    int max = 10;
    if (prms.Length / 2 > max)
    {
#if UNITY_EDITOR
      Debug.LogWarning ("size of key-value pairs has execeed " + max + " elements");
#endif
      return;
    }
  }

  //--------------------------------------------------------------------------------------------------
  static void Trace (string fn, string token, string[] prms)
  {
    StringBuilder b = new StringBuilder ("Flurry.", 128);

    b.Append (fn);
    b.Append (" '");

    b.Append (token);
    b.Append ("' { ");

    for (int i = 0; i < prms.Length; i += 2)
    {
      if (i > 0)
        b.Append (", ");

      b.Append (prms [i + 0]);
      b.Append ("='");

      b.Append (prms [i + 1]);
      b.Append ("'");
    }

    b.Append (" }");

#if UNITY_EDITOR
    Debug.Log (b);
#endif
  }

  //--------------------------------------------------------------------------------------------------
  public static string ReadApiKey ()
  {
#if UNITY_IOS || UNITY_ANDROID
    string text = IgUtils.LoadTextResource (ApiKeyAsset);
    if (text == null)
      return string.Empty;

    return text.Trim ();
#else
    return string.Empty;
#endif
  }

  
  //==================================================================================================
  public class FlurryAgent : IDisposable
  {
    private static FlurryAgent instance;

    private AndroidJavaClass flurryAgent;
    private bool             openSession;


    //--------------------------------------------------------
    private FlurryAgent ()
    {
      flurryAgent = new AndroidJavaClass ("com.flurry.android.FlurryAgent");

      SessionActivate (true);

      IgSingletonMonoBehaviourAuto <IgApp>.i.onPause += (bool pause) =>
      {
        SessionActivate (!pause);
      };

      IgSingletonMonoBehaviourAuto <IgApp>.i.onQuit += () =>
      {
        Dispose ();
        instance = null;
      };
    }

    //--------------------------------------------------------
    public static FlurryAgent i
    {
      get
      {
        if (instance == null)
          instance = new FlurryAgent ();

        return instance;
      }
    }

    //--------------------------------------------------------
    public bool active
    {
      get
      {
        return openSession;
      }
      set
      {
        SessionActivate (value);
      }
    }

    //--------------------------------------------------------
    public void Dispose ()
    {
      if (flurryAgent == null)
        return;

      SessionActivate (false);

      flurryAgent.Dispose ();
      flurryAgent = null;
    }

    //--------------------------------------------------------
    void SessionActivate (bool active)
    {
      if (flurryAgent == null)
        return;

      if (active == openSession)
        return;

      openSession = active;


      using (AndroidJavaClass player = new AndroidJavaClass ("com.unity3d.player.UnityPlayer"))
      {
        using (AndroidJavaObject unityActivity = player.GetStatic <AndroidJavaObject> ("currentActivity"))
        {
          try
          {
            if (active)
            {
              flurryAgent.CallStatic ("setVersionName", AppVersion ());
              flurryAgent.CallStatic ("setCaptureUncaughtExceptions", true);

              flurryAgent.CallStatic ("onStartSession", unityActivity, ReadApiKey ());
            }
            else
            {
              flurryAgent.CallStatic ("onEndSession", unityActivity);
            }
          }
          catch (ExecutionEngineException)
          {
          }

          // flurry may come through an exception pop
          if (AndroidJNI.ExceptionOccurred() != IntPtr.Zero)
          {
            AndroidJNI.ExceptionDescribe ();
            AndroidJNI.ExceptionClear ();
          }
        }
      }
    }


    //--------------------------------------------------------
    public void LogEvent (string token, string[] prms, bool timed, bool end)
    {
      if (flurryAgent == null)
        return;


      if (!openSession)
        return;

      // flurry may come through an exception pop
      if (AndroidJNI.ExceptionOccurred() != IntPtr.Zero)
      {
        AndroidJNI.ExceptionDescribe ();
        AndroidJNI.ExceptionClear ();
      }

      if (prms == null || prms.Length == 0)
      {
        if (!end)
          flurryAgent.CallStatic ("logEvent"    , token, timed);
        else
          flurryAgent.CallStatic ("endTimedEvent", token);

        return;
      }

      // Otherwise create a java.util.Map
      // NOTE: explicitly manage local refs to avoid memory leak in zero-fps corner case
      AndroidJNI.PushLocalFrame (10); 


      using (AndroidJavaObject paramMap = new AndroidJavaObject ("java.util.HashMap"))
      {
        IntPtr putMethod = AndroidJNIHelper.GetMethodID (paramMap.GetRawClass (), "put", "(Ljava/lang/Object;Ljava/lang/Object;)Ljava/lang/Object;");

        object[] args = new object[2];
        for (int i = 0; i < prms.Length; i += 2)
        {
          using (AndroidJavaObject k = new AndroidJavaObject ("java.lang.String", prms [i + 0]))
          using (AndroidJavaObject v = new AndroidJavaObject ("java.lang.String", prms [i + 1]))
          {
            args [0] = k;
            args [1] = v;

            AndroidJNI.CallObjectMethod (paramMap.GetRawObject (), putMethod, AndroidJNIHelper.CreateJNIArgArray (args));
          }
        }

        if (!end)
          flurryAgent.CallStatic ("logEvent",     token, paramMap, timed);
        else
          flurryAgent.CallStatic ("endTimedEvent",token, paramMap);
      }

      AndroidJNI.PopLocalFrame (IntPtr.Zero);
    }
  }
  //==================================================================================================

  private enum TypeOfEvent
  {
    Single,
    TimedBegin,
    TimedEnd,
  }
}
