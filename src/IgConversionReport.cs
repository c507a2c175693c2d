/*
 * Sends conversion reports to an Android Java helper class through Unity's JNI wrappers; on any
 * other platform both JNI methods return at once. Report runs Initialize lazily on first use. It
 * then looks the name up in the database's conversion list and forwards the entry's id, label,
 * value and repeatable flag. Names with no entry are ignored.
 */
using UnityEngine;
using System.Collections.Generic;

public static class IgConversionReport
{
    static bool initialized = false;

    public static void IgUtils_EnableAutomatedUsageReportingWithConversionID(string id)
    {
        if( Application.platform != RuntimePlatform.Android )
            return;
        // The using blocks release the Java references for the player class, the current activity
        // and the helper once the static call returns.
        using( AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer") )
        using( AndroidJavaObject ctx = jc.GetStatic<AndroidJavaObject>("currentActivity") )
        using( AndroidJavaClass tools = new AndroidJavaClass("ru.dalvivio.Tools") )
            tools.CallStatic("EnableAutomatedUsageReporting", ctx, id);
    }

    public static void IgUtils_ReportWithConversionID(string id, string label, string value, bool repeatable)
    {
        if( Application.platform != RuntimePlatform.Android )
            return;
        using( AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer") )
        using( AndroidJavaObject ctx = jc.GetStatic<AndroidJavaObject>("currentActivity") )
        using( AndroidJavaClass tools = new AndroidJavaClass("ru.dalvivio.Tools") )
            tools.CallStatic("ReportWithConversionId", ctx, id, label, value, repeatable);
    }

    public static void Report(string name)
    {
        if( !initialized )
            Initialize();

        IgDatabase.ConversionInfo info = IgSingletonClassic<IgDatabase>.i.FindConversion(name);
        if( info == null )
            return;

        IgUtils_ReportWithConversionID(info.id, info.label, info.value, info.repeatable);
    }

    public static void Initialize()
    {
        // Skips ids already seen in the list, so each distinct id is enabled once per Initialize
        // call; calling Initialize directly again repeats the enabling.
        HashSet<string> idStorage = new HashSet<string>();

        foreach( var info in IgSingletonClassic<IgDatabase>.i.conversionInfo )
        {
            if( idStorage.Contains(info.id) )
                continue;
            idStorage.Add(info.id);

            IgUtils_EnableAutomatedUsageReportingWithConversionID(info.id);
        }
        initialized = true;
    }
}
