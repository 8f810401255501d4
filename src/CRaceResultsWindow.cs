/*
 * Shows race standings as up to eight text lines in child labels named "Slot01" to "Slot08".
 * FillResults writes one formatted line per driver in finishing order and clears the slots left
 * over. The winner's line shows total race time, and every other line shows the gap to the winner.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Framework;
using Framework.Gui;
using Framework.Gfx;
using Framework.Text;

public class CRaceResultsWindow : CWindow
{
  public CRaceResultsWindow (string name, Rectangle rect, int renderOrder)
    : base (name, rect, CEngine.GetScene ((int)ESceneId.MAIN), renderOrder, true)
  {
  }

  public static CWindow Create (string name, Rectangle rect, int renderOrder)
  {
    return (new CRaceResultsWindow (name, rect, renderOrder));
  }

  protected override void OnOpen ()
  {
  }

  protected override void OnClose ()
  {
  }

  protected override void OnUpdate (TTime elapsed)
  {
  }

  private void SetTextLine (int line, String text)
  {
    CWindow window = GetChild ("Slot0" + line.ToString ());
    if (window != null)
    {
      CLabel label = window as CLabel;
      if (label != null)
        label.ChangeText (text);
    }
  }

  public void FillResults (CArray<CDriver> results, int [] points)
  {
    // All eight slots are visited. results.Get(0) is treated as the winner, and a null points
    // array passes -1, which drops the points column.
    for (int idx = 0; idx < 8; ++idx)
    {
      if (idx < results.Size ())
      {
        CDriver driver = results.Get(idx);
        SetTextLine (idx + 1,BuildResultString (idx + 1, driver, results.Get(0),
                                             points == null ? -1 : points [idx]));
      }
      else
        SetTextLine (idx + 1, null);
    }
  }

  private string BuildResultString (int driverIndex, CDriver driver, CDriver winner, int points)
  {
    int min, sec, ms;
    string timeStr = "+";
    TTime time;

    // The winner is found by reference comparison. Its line shows total time after a space, while
    // other lines show "+" and the gap, for example "+00:03.250".
    if (driver == winner)
    {
      time = driver.GetTotalRaceTime ();
      time.GetAsStopWatch (out min, out sec, out ms);
      timeStr = " ";
    }
    else
    {
      time = driver.GetTotalRaceTime() - winner.GetTotalRaceTime ();
      time.GetAsStopWatch (out min, out sec, out ms);
    }

    // Time is not critical, but it should never be more than 2 digits
    min = CMathUtils.Clamp (min, 0, 99);

    // Columns are position in width 1, name left-aligned in 20, time as mm:ss.mmm, and points
    // right-aligned in 5.
    if (points < 0)
      return string.Format ("{0,1:D}   {1,-20}    {2}{3:D2}:{4:D2}.{5:D3}",
                            driverIndex, driver.GetName (), timeStr, min, sec, ms);
    else
      return string.Format ("{0,1:D}   {1,-20}    {2}{3:D2}:{4:D2}.{5:D3}  {6,5:D}",
                             driverIndex, driver.GetName (), timeStr, min, sec, ms, points);
  }
}
