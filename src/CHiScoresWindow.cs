/*
 * Fills a high-score window made of ten slot labels plus a label for the current profile's score.
 * Opening the window first blanks every slot. Each shown slot is written through SetLabelText,
 * which formats rank, name and score into one line. Entries marked local are drawn in a separate
 * colour and use the profile's player name.
 */
using System;
using Microsoft.Xna.Framework;
using Framework.Gui;
using Framework.Gfx;
using Framework.Input;
using Framework;
using Highscores;

/// <summary>
/// Type definitions
/// </summary>

/// <summary>
/// Declarations
/// </summary>
public class CHiScoresWindow: CWindow
{
    /// <summary>
    /// Constants
    /// </summary>
    const int mNumSlots = 10;

    /// <summary>
    /// Attributes
    /// </summary>
    private TColor mDefaultColor;
    private TColor mSpecialColor;

    /// <summary>
    /// Methods
    /// </summary>
    public CHiScoresWindow(string name, Rectangle rect, int renderOrder) :
        base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
    {
        // Equal red and green with no blue for ordinary entries. The colour below is green for
        // local entries.
        mDefaultColor = new TColor(0.74509805f, 0.74509805f, 0.0f);
        mSpecialColor = new TColor(0.000000f, 0.9411765f, 0.000000f);
    }
    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CHiScoresWindow(name, rect, renderOrder);
    }
    protected override void OnOpen()
    {
        // Clean up
        ClearAllLabels();

        // Create a new highscore list
        CDictionary<string, bool> gamers = new CDictionary<string, bool>();

        //Fill the High Score Window
        Highscore[] scores = new Highscore[50];
        int numRead = 0;

        if (numRead > 0)
        {
            int nextSlot = 1;
            for (int i = 0; ((i < numRead) && (nextSlot <= mNumSlots)); i++)
            {
                if (scores[i] != null)
                {
                    bool found;
                    string gamer = scores[i].Gamer;
                    if (gamers.Get(gamer, out found) == false)
                    {
                        // Insert new gamer
                        gamers.Add(gamer, true);

                        SetLabelText(nextSlot, scores[i]);

                        ++nextSlot;
                    }
                }
            }
        }

        // Your Score
        if (CProfileManager.Global().CanGetProfile() == true)
        {
            // Update Your score
            CWindow wnd = GetChild("YourScoreNumber");
            if (wnd != null)
            {
                CLabel label = (wnd as CLabel);
                if (label != null)
                {
                    label.ChangeText(CProfileManager.Global().GetProfile().GetCurrentScore().ToString());
                }
            }
        }
    }
    protected override void OnClose()
    {
    }
    protected override void OnUpdate(TTime elapsed)
    {

    }
    private void SetLabelText(int line, Highscore score)
    {
        // Slot labels are children named Slot1 to Slot10. Missing or non-label children are
        // skipped without error.
        CWindow wnd = GetChild("Slot" + line.ToString());
        if (wnd != null)
        {
            CLabel label = (wnd as CLabel);
            if (label != null)
            {
                TColor color = mDefaultColor;
                // A local entry with no available profile is shown as Unknown.
                string name = "Unknown";
                if (score != null)
                {
                    if (score.IsLocal == true)
                    {
                        color = mSpecialColor;
                        if (CProfileManager.Global().CanGetProfile() == true)
                        {
                            name = CProfileManager.Global().GetProfile().GetPlayerName();
                        }
                    }
                    else
                    {
                        name = score.Gamer;
                    }
                }
                // A null score blanks the line. Otherwise the rank is right-aligned in 2
                // characters, the name left-aligned in 20 and the score right-aligned in 6.
                string text = (score == null) ? "" : String.Format("{0,2:D}     {1,-20}   {2,6:D}", line, name, score.Score);
                label.ChangeText(text);
                label.ChangeColor(color);
            }
        }
    }
    private void ClearAllLabels()
    {
        // Slots are numbered from 1, matching the rank shown in each line.
        for (int line = 1; line <= mNumSlots; line++)
        {
            SetLabelText(line, null);
        }
    }
}
