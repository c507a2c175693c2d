/// <summary>
/// Parameterless delegate that returns a bool, typed for camera wait checks.
/// </summary>
public delegate bool IgCameraWaitFn ();
