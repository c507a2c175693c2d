// Plain stand-in for the Android dialogs plug-in as IgUtils calls it: not on Android, so no system
// dialog is shown and no button is ever pressed (the press code stays negative).
using System;
using UnityEngine;

public static class AndroidTools
{
    public static void MessageBox(string title, string message) { }

    public static void MessageBoxYesNo(string title, string message, string yes, string no, Action onYes, Action onNo, MonoBehaviour obj) { }

    public static void ShowDialogButtons3(string title, string message, string button1, string button2, string button3, string image) { }

    /// <summary>The code of the button last pressed in a system dialog; -1: none.</summary>
    public static int GetLastPressedSystemMessageButton() { return -1; }
}
