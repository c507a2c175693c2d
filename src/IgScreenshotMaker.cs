/*
 * Coroutine that captures the whole screen as PNG bytes into the caller's ScreenShot. It turns
 * antialiasing off while capturing, so the pixels are read from a frame rendered without it. The
 * result is filled only when the coroutine finishes.
 */
using System.Collections;
using UnityEngine;

public static class IgScreenshotMaker 
{
  public class ScreenShot
  {//contains screenshot in PNG format
    public byte[] screenShot;
  }

  public static IEnumerator MakeScreenshot(ScreenShot result)
  {
    yield return new WaitForEndOfFrame();

    var storedAntialiasing = QualitySettings.antiAliasing;
    if (storedAntialiasing != 0)
    {
      QualitySettings.antiAliasing = 0;
      // Waiting one frame and then for end of frame lets a whole frame be drawn with the new
      // setting.
      yield return null; //waiting for one frame
      yield return new WaitForEndOfFrame();
    }

    var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
    texture.name = "Screenshot";
    texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
    texture.Apply();

    yield return null;

    if (storedAntialiasing != 0)
      QualitySettings.antiAliasing = storedAntialiasing;

    result.screenShot = texture.EncodeToPNG(); //encodes whole screen image to PNG image            
    Object.DestroyObject(texture);
  }
}
