/*
 * Fills a results table with one formatted row per championship driver and sets a race counter
 * label. The static FillResults picks the target window by championship mode. Rally championships
 * go to the window registered as "RallyResultsWindow" and show finishing times. Every other mode
 * goes to "ChampionshipResultsWindow" and shows points. Both fill paths set the race label first,
 * then write row i+1 for driver index i, so the driver order supplied by CChampionship is the
 * order shown. Rows are written into child labels found by name, and a missing child is skipped
 * without error.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Framework;
using Framework.Gui;
using Framework.Gfx;
using Framework.Input;


public class CChampionshipResultsWindow : CWindow
{
	//===========================================================================================
	//===========================================================================================
    public CChampionshipResultsWindow(string name, Rectangle rect, int renderOrder) : 
    base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
	{
	}


    //===========================================================================================
    //===========================================================================================
    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        // Static factory that returns the new window typed as its base CWindow.
        return new CChampionshipResultsWindow(name, rect, renderOrder);
    }


	//===========================================================================================
	// WINDOW OVERRIDEABLES
	//===========================================================================================
    protected override void OnOpen()
    {
    }


	//===========================================================================================
	//===========================================================================================
    protected override void OnClose()
    {
    }


	//===========================================================================================
	//===========================================================================================
    protected override void OnUpdate(TTime elapsed)
    {
    }


    //===========================================================================================
    //===========================================================================================
    void SetTextLine(int line, string text)
    {
        // Row labels are children named "Slot0" followed by the row number, so row 3 is "Slot03".
        // A missing child, or one that is not a CLabel, leaves its text unchanged.
        CWindow childWindow = GetChild("Slot0" + line);
        if (childWindow != null)
        {
            CLabel label = childWindow as CLabel;
            if (label != null)
            {
                label.ChangeText(text);
            }
        }
    }


    //===========================================================================================
    //===========================================================================================
    void FillResultsPoints(CChampionship champ)
    {
        SetRaceNumberLabel(champ.GetCurrentEvent(), champ.GetTotalEvents());

        for (int i = 0; i < champ.GetNumDrivers(); ++i)
        {
            // Position is right-aligned at least one wide, the name is left-aligned and padded to
            // 20 characters, and points are right-aligned in 3. Row 2 with 15 points reads "2",
            // three spaces, the padded name, five spaces, then " 15".
            string result = string.Format("{0,1:D}   {1,-20}     {2,3:D}", i + 1, champ.GetDriverName(i), champ.GetDriverPoints(i));
            SetTextLine(i + 1, result);
        }
    }


    //===========================================================================================
    //===========================================================================================
    void FillResultsTime(CChampionship champ)
    {
        SetRaceNumberLabel(champ.GetCurrentEvent(), champ.GetTotalEvents());
        
        for (int i = 0; i < champ.GetNumDrivers(); ++i)
        {
            // Driver 0 is the reference for every row. It is flagged as winner only when i == 0,
            // and its time is passed as winnerTime each time, so every other row shows its gap to
            // driver 0.
            string result = BuildResultString(i+1, champ.GetDriverName(i), i == 0, 
                                              champ.GetDriverTime(i), champ.GetDriverTime(0));
            SetTextLine(i+1, result);
        }
    }


    //===========================================================================================
    //===========================================================================================
    public static void FillResults(CChampionship champ)
    {
        // Only RALLY championships show times; all other modes show points. If the named window is
        // not registered or is not a CChampionshipResultsWindow, the as-cast gives null and
        // nothing is filled.
        if (champ.GetMode() == CChampionship.EMode.RALLY)
        {
            CChampionshipResultsWindow window = CWindowManager.GetWindow("RallyResultsWindow") as CChampionshipResultsWindow;
            if (window != null)
            {
                window.FillResultsTime(champ);
            }
        }
        else
        {
            CChampionshipResultsWindow window = CWindowManager.GetWindow("ChampionshipResultsWindow") as CChampionshipResultsWindow;
            if (window != null)
            {
                window.FillResultsPoints(champ);
            }
        }
    }


    //===========================================================================================
    //===========================================================================================
    string BuildResultString(int position, string name, bool winner, TTime driverTime, TTime winnerTime)
    {
        int min, sec, ms;
        // The winner row shows its own total time after a space, and other rows show their gap
        // after a plus sign, so both kinds of row keep the same column width.
        string diff = "+";

        if (winner)
        {
            winnerTime.GetAsStopWatch(out min, out sec, out ms);
            diff = " ";
        }
        else
        {
            // Gap example: with a winner at 1:02.500 and this driver at 1:05.250 the difference is
            // 2.750 seconds. If GetAsStopWatch yields 0, 2 and 750, the row ends in "+000:02.750".
            TTime dif = driverTime - winnerTime;
            dif.GetAsStopWatch(out min, out sec, out ms);
        }

        // Minutes are zero-padded to three digits, seconds to two and milliseconds to three, after
        // the same position and name columns as the points rows.
        return string.Format("{0,1:D}   {1,-20}     {2}{3:D3}:{4:D2}.{5:D3}",
                                      position, name, diff, min, sec, ms);
    }

    //===========================================================================================
    //===========================================================================================
    void SetRaceNumberLabel(int current, int total)
    {
        CWindow child = GetChild("RaceNumber");
        if (child != null)
        {
            CLabel label = child as CLabel;
            if (label != null)
            {
                // current is zero-based, so current 2 with total 6 shows "RACE 3/6".
                string raceNumText = string.Format("RACE {0,1:D}/{1,1:D}", current+1, total);
                label.ChangeText(raceNumText);
            }
        }
    }
}
