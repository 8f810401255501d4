/*
 * Builds windows from small XML layouts through CWindowManager and drives them directly with
 * OnAccept, OnSelectUp/Down, OnCancel and StepSpinner. The tests check focus order, spinner limits
 * and change reports, dialog results and close callbacks on a custom window class. Each callback
 * appends to a log, and the assertions compare the log's order. The window manager's state is
 * static, so the tests share the "Gui" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Framework.Gui;
using Microsoft.Xna.Framework;
using Xunit;

/// <summary>The GUI rules the menus rest on, on windows loaded from small layouts.</summary>
[Collection("Gui")]
public class GuiTests
{
    /// <summary>A window class reached through a layout's class key; exposes CloseThis.</summary>
    class CTestWindow : CWindow
    {
        /// <summary>
        /// Matches the (name, rect, order) shape that the creator callback in the close test hands
        /// in.
        /// </summary>
        public CTestWindow(string name, Rectangle rect, int order) : base(name, rect, null, order, true) { }
        public void Close() { CloseThis(); }
    }

    public GuiTests()
    {
        // Menu sounds play through the audio engine, which a game run earlier in the test run may have left without content.
        CWindowManager.EnableSounds(false);
    }

    /// <summary>Writes the layout under the program folder and loads it by a backslash path.</summary>
    static CWindow Load(string name, string xml)
    {
        // The folder must exist before WriteAllText. Each call rewrites the file, so a rerun
        // reuses the same path.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "guitest"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "guitest", name + ".xml"), xml);
        return CWindowManager.LoadWindow("guitest\\" + name + ".xml", 2);
    }

    [Fact]
    public void FocusMovesOverFocusableVisibleChildrenOnly()
    {
        // A is a button, L a label, B a hidden button, C a window given focus with focus='1', and
        // D a button taken out of focus with focus='0'.
        CWindow w = Load("FocusWin", "<Window name='FocusWin'><Button name='A'/><Label name='L'/><Button name='B' hidden='1'/>"
            + "<Window name='C' focus='1'/><Button name='D' focus='0'/></Window>");
        List<string> log = new List<string>();
        foreach (string c in new[] { "A", "L", "B", "C", "D" }) {
            // Each callback captures its own copy of the child name for its log entry.
            string n = c;
            CWindowManager.SetAcceptCallback("FocusWin", c, () => log.Add("accept " + n));
        }
        CWindowManager.OpenWindow("FocusWin");
        // Focus starts on A. Down skips L and B to reach C; down again skips D and wraps to A; up
        // from A wraps back to C. The log reads A, C, A, C.
        w.OnAccept();
        w.OnSelectDown();
        w.OnAccept();
        w.OnSelectDown();
        w.OnAccept();
        w.OnSelectUp();
        w.OnAccept();
        Assert.Equal(new[] { "accept A", "accept C", "accept A", "accept C" }, log);

        // Shown again, B takes focus; taken out of focus, C is skipped.
        log.Clear();
        // Focus is on C here. Once B is shown and C is out of focus, up from C lands on B, and
        // down from B skips C and D and wraps to A.
        CWindowManager.HideChildWindow("FocusWin", "B", false);
        CWindowManager.EnableChildWindowFocus("FocusWin", "C", false);
        w.OnSelectUp();
        w.OnAccept();
        w.OnSelectDown();
        w.OnAccept();
        Assert.Equal(new[] { "accept B", "accept A" }, log);
        CWindowManager.CloseWindow("FocusWin");
    }

    [Fact]
    public void SpinnerStepsWithinLimitsAndReportsUserChangesOnly()
    {
        CWindow w = Load("SpinWin", "<Window name='SpinWin'><Window name='Row' focus='1'>"
            + "<Spinner name='S' values='MPH|KMH|M/S' value='0'/></Window>"
            + "<Window name='Laps' focus='1'><Spinner name='N' min='1' max='9' value='2'/></Window></Window>");
        // S sits inside the Row window, so it takes two GetChild steps to reach.
        CSpinner s = w.GetChild("Row").GetChild("S") as CSpinner;
        List<int> changes = new List<int>();
        s.SetChangeValueCallback(v => changes.Add(v));
        CWindowManager.OpenWindow("SpinWin");
        // Capping at index 1 means the second step up stays on KMH. It fires no second change, so
        // the log gets 1, then 0 from the first step down; the second step down stops at 0.
        s.SetMaxValue(1);
        // StepSpinner on the outer window moves S, the spinner in Row, the first child that can
        // take focus.
        w.StepSpinner(1);
        w.StepSpinner(1);
        Assert.Equal("KMH", s.GetValueLabel());
        w.StepSpinner(-1);
        w.StepSpinner(-1);
        // A value set from code changes the spinner without calling the change callback, so the
        // log stays 1, 0.
        s.SetValue(1);
        Assert.Equal(new[] { 1, 0 }, changes);
        Assert.Equal(1, s.GetValue());

        // Without labels the value is its own label; SetValue(label) finds it, SetMinValue pulls it up.
        CSpinner n = w.GetChild("Laps").GetChild("N") as CSpinner;
        // With no labels, "7" is taken as value 7. "12" is above max 9 and matches nothing, so the
        // value stays 7. A new minimum of 8 then pulls it up to 8.
        n.SetValue("7");
        Assert.Equal(7, n.GetValue());
        n.SetValue("12");
        Assert.Equal("7", n.GetValueLabel());
        n.SetMinValue(8);
        Assert.Equal(8, n.GetValue());
        CWindowManager.CloseWindow("SpinWin");
    }

    [Fact]
    public void DialogClosesItselfAndReportsAcceptOrCancel()
    {
        CWindow d = Load("YesNoDialog", "<Dialog name='YesNoDialog'><Label name='Text' text='Sure?'/></Dialog>");
        List<string> log = new List<string>();
        CWindowManager.SetAcceptCallback("YesNoDialog", () => log.Add("accept"));
        CWindowManager.SetCancelCallback("YesNoDialog", () => log.Add("cancel"));
        CWindowManager.SetCloseCallback("YesNoDialog", () => log.Add("close"));
        CWindowManager.SetDialogCallback("YesNoDialog", r => log.Add(r.ToString()));
        CWindowManager.OpenWindow("YesNoDialog");
        // A dialog closes on accept and on cancel. The order is the close callback, then the
        // accept or cancel callback, then the dialog result, as the log shows.
        d.OnAccept();
        Assert.False(d.mOpen);
        CWindowManager.OpenWindow("YesNoDialog");
        d.OnCancel();
        Assert.False(d.mOpen);
        Assert.Equal(new[] { "close", "accept", "ACCEPTED", "close", "cancel", "CANCELLED" }, log);

        // A menu window: a child accept fires the child's callback, cancel its callback; it stays open.
        CWindow m = Load("MenuWin", "<Window name='MenuWin'><Button name='Continue'/></Window>");
        log.Clear();
        CWindowManager.SetAcceptCallback("MenuWin", "Continue", () => log.Add("continue"));
        CWindowManager.SetCancelCallback("MenuWin", () => log.Add("cancel"));
        CWindowManager.OpenWindow("MenuWin");
        // On a plain window, accept goes to the focused child, Continue. Cancel only fires the
        // window's cancel callback and leaves the window open.
        m.OnAccept();
        m.OnCancel();
        Assert.True(m.mOpen);
        Assert.Equal(new[] { "continue", "cancel" }, log);
        CWindowManager.CloseWindow("MenuWin");
    }

    [Fact]
    public void CloseCallbackFiresOnCloseThisAndCloseWindow()
    {
        // The creator must be registered before Load so that class='TestWin' yields a CTestWindow;
        // otherwise the `as` cast gives null.
        CWindowManager.RegisterWindowCreatorCallback("TestWin", (n, r, o) => new CTestWindow(n, r, o));
        // The window's name differs from its class key. Callbacks are found by name, not class.
        CTestWindow w = Load("OtherName", "<Window name='OtherName' class='TestWin' close='cancel'/>") as CTestWindow;
        Assert.NotNull(w);
        int closes = 0;
        CWindowManager.SetCloseCallback("OtherName", () => closes++);
        CWindowManager.OpenWindow("OtherName");
        w.Close();
        CWindowManager.OpenWindow("OtherName");
        CWindowManager.CloseWindow("OtherName");
        CWindowManager.CloseWindow("OtherName");
        CWindowManager.OpenWindow("OtherName");
        w.OnCancel();
        // The three closes match the three opens. The second CloseWindow comes while the window is
        // already closed, and OnCancel closes it through close='cancel'.
        Assert.Equal(3, closes);
    }
}
