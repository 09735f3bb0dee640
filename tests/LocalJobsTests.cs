/*
 * Runs the program with no exchange, so every web request goes to a local port where nothing
 * answers, and checks only what needs no network. Each test types console lines and then reads the
 * screen, PlayerPrefs.json in the run's folder, or UI state such as field label colours. Some
 * tests restart with Open to see which settings come back.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The jobs that need no exchange: requests go to a local port where nothing answers.</summary>
public class LocalJobsTests
{
    /// <summary>
    /// The colour of a field's child label "Text (1)"; only the green channel is compared, which
    /// tells yellow from the label's other colour.
    /// </summary>
    static Color Label(string field) => GameObject.Find(field).transform.Find("Text (1)").GetComponent<Text>().color;

    [Fact]
    public void Tutorial_walks_its_stages_and_does_not_come_back_once_finished()
    {
        using (var game = new Game())
        {
            game.Until("This app is designed to find spreads");
            game.Do("click Core.TutorialGo");
            Assert.Contains("At the top left", game.Text);
            // The tutorial's second stage is expected to mark the profit margin field in yellow.
            Assert.Equal(Color.yellow.g, Label("InputField_ProfitMargin").g);
            game.Do("click Core.TutorialGo");
            Assert.Contains("At the top right", game.Text);
            Assert.NotEqual(Color.yellow.g, Label("InputField_ProfitMargin").g);
            game.Do("click Core.TutorialGo", "click Core.TutorialGo", "click Core.TutorialGo");
            Assert.Contains("QUICK KEYS:", game.Text);
            // Prefs reads the file on disk, so the tutorial flag must not be written before the
            // last stage.
            Assert.False(game.Prefs.TryGetProperty("tutfinished", out _));
            game.Do("click Core.TutorialGo");
            Assert.EndsWith("POPUP closed", game.Text.Trim());
            // Prefs values carry a type prefix, here i: for an integer.
            Assert.Equal("i:1", game.Prefs.GetProperty("tutfinished").GetString());

            // The restarted run has the same prefs file, so half a second must pass without the
            // tutorial's opening text.
            game.Open();
            game.Run(0.5);
            Assert.DoesNotContain("This app is designed to find spreads", game.Text);
        }
    }

    [Fact]
    public void User_trade_list_adds_deletes_saves_and_refuses_blank_duplicate_and_absent_names()
    {
        using (var game = new Game())
        {
            // The console trims the whole line, so the field gets "LTC"; the test expects the name
            // lowered to ltc.
            game.Do("set InputField_CurrencyName LTC ", "click Core.UI_add_Curr");
            Assert.Contains("LeftTextBox: ltc Added", game.Text);
            game.Do("set InputField_CurrencyName trx", "click Core.UI_add_Curr", "set InputField_CurrencyName ltc", "click Core.UI_add_Curr");
            Assert.Contains("ltc already added", game.Text);
            // After trimming, nothing follows the object name, so the field is set to an empty
            // text.
            game.Do("set InputField_CurrencyName  ", "click Core.UI_add_Curr");
            Assert.Contains("Cannot Be Blank", game.Text);
            // Neither the duplicate nor the blank add may change the saved list.
            Assert.Equal("s:ltc,trx", game.Prefs.GetProperty("tradelist").GetString());

            game.Do("set InputField_CurrencyName zec", "click Core.UI_del_curr");
            Assert.Contains("User List Does Not Contain zec", game.Text);
            game.Do("set InputField_CurrencyName ltc", "click Core.UI_del_curr", "key q", "key u");
            Assert.Contains("ltc Deleted", game.Text);
            Assert.Contains("Entire User Trade list: ", game.Text);
            Assert.Contains("LeftTextBox: trx ; ", game.Text);
            game.Do("set InputField_CurrencyName trx", "click Core.UI_del_curr");
            // Deleting the last name is expected to remove the key from the file, not leave an
            // empty value.
            Assert.False(game.Prefs.TryGetProperty("tradelist", out _));
        }
    }

    [Fact]
    public void Settings_are_saved_and_back_after_a_restart()
    {
        using (var game = new Game())
        {
            game.Until("POPUP: You need to enter API Key");
            // The test expects 0.2 to be saved as 0.5, and as 0.6 once full circle is on.
            game.Do("set InputField_ProfitMargin 0.2", "click Core.UpdateProfitMargin");
            Assert.Contains("Profit Margin Saved: 0.5", game.Text);
            game.Do("toggle Toggle_FullCircle on", "set InputField_ProfitMargin 0.2", "click Core.UpdateProfitMargin");
            Assert.Contains("Profit Margin Saved: 0.6", game.Text);
            // A trailing % is accepted, and the restarted run is expected to load 1.5.
            game.Do("set InputField_ProfitMargin 1.5%", "click Core.UpdateProfitMargin");
            game.Do("set InputField_MAXTIMER 600", "click Core.setTimer", "select Dropdown_CompCurrency 2", "click Core.change_comp");
            game.Do("set InputField_maxAmount 0.01", "click Core.ChangeMaxAmount", "set InputField_Nonce 5000", "click Core.UpdateNonce");
            game.Do("click Core.addnonce100", "toggle Toggle_Double on", "toggle Toggle_AutoList off", "quit");
            game.Open();
            game.Until("Profit Margin Loaded: 1.5");
            Assert.Equal("600", game.Show("InputField_MAXTIMER"));
            Assert.Equal("0.01", game.Show("InputField_maxAmount"));
            // At least 5000 plus 100; the program may raise the nonce further before it is shown.
            Assert.True(int.Parse(game.Show("InputField_Nonce")) >= 5100);
            Assert.Equal("on", game.Show("Toggle_Double"));
            Assert.Equal("on", game.Show("Toggle_FullCircle"));
            Assert.Equal("off", game.Show("Toggle_AutoList"));
        }
    }

    [Fact]
    public void Reserves_by_hand_are_added_in_the_comparison_currency_listed_and_removed()
    {
        using (var game = new Game())
        {
            // Names hold spaces. Because the longest name is tried first,
            // "InputField_ReservesBASE_Force (1)" wins over any shorter name that also starts the
            // line, and the value is just "usd".
            game.Do("set InputField_ReservesCUR_Force ltc", "set InputField_ReservesBASE_Force (1) usd",
                "set InputField_ReservesVALUE_Force (2) 5", "click Core.ForceAddReserves", "click Core.Display_Reserves");
            Assert.Contains("ltc Added to reserves", game.Text);
            Assert.Contains("LeftTextBox: ltc 5 usd", game.Text);
            game.Do("set InputField_ReservesBASE_Force (1) btc", "click Core.ForceAddReserves");
            // With no exchange answering, btc has no price, so the second add is refused and the
            // saved reserves stay as they were.
            Assert.Contains("btc does not have a value, try again", game.Text);
            Assert.Equal("s:ltc,5;", game.Prefs.GetProperty("reservesList").GetString());

            game.Do("click Core.Force_remove_Res");
            Assert.Contains("Reserves removed ltc", game.Text);
            Assert.Equal("s:", game.Prefs.GetProperty("reservesList").GetString());
        }
    }

    [Fact]
    public void Log_lists_every_reserve_change_newest_first()
    {
        using (var game = new Game())
        {
            game.Do("set InputField_ReservesCUR_Force ltc", "set InputField_ReservesBASE_Force (1) usd",
                "set InputField_ReservesVALUE_Force (2) 5", "click Core.ForceAddReserves", "click Core.Force_remove_Res");
            game.Clear();
            game.Do("click Core.DisplayLog");
            // The screen after the clear holds only the log display, and blank lines are dropped.
            var lines = game.Text.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToList();
            // The forced removal is expected to log two entries above the add, newest first, with
            // the "Log:" header after all of them.
            Assert.StartsWith("LeftTextBox: Force Removed ltc from Reserves ", lines[0]);
            Assert.StartsWith("LeftTextBox: Reserves Removed ltc ", lines[1]);
            Assert.StartsWith("LeftTextBox: Added ltc to reserves ", lines[2]);
            Assert.Equal("LeftTextBox: Log:", lines[3]);
        }
    }

    [Fact]
    public void Links_hand_their_address_to_the_browser()
    {
        using (var game = new Game())
        {
            game.Do("click Core.do_download", "click Core.googleplaypage", "click Core.windowsstorepage", "click ObjEventHandler.DoEvent");
            string link = GameObject.Find("Button_UpdatePC").GetComponent<ObjEventHandler>().HttpLink;
            // "OPEN URL: " is 10 characters long, so Substring(10) keeps only the address.
            var urls = game.Text.Split('\n').Where(l => l.StartsWith("OPEN URL: ")).Select(u => u.Substring(10).Trim()).ToList();
            Assert.Equal(4, urls.Count);
            Assert.StartsWith(link, urls[0]);
            Assert.StartsWith("https://play.google.com/store/apps/details?id=com.example.", urls[1]);
            Assert.Equal(new[] { "http://www.", link }, urls.Skip(2));
        }
    }

    [Fact]
    public void Quick_keys_switch_mode_and_jump_the_timer_and_popups_close_by_hand_or_in_time()
    {
        using (var game = new Game())
        {
            // Outside quick key mode, s must not start the program.
            game.Do("key s");
            Assert.DoesNotContain("starting...", game.Text);
            game.Do("key q", "key q");
            Assert.Contains("Quick Key Mode Enabled", game.Text);
            Assert.Contains("Quick Key Mode Disabled", game.Text);

            game.Until("POPUP: You need to enter API Key");
            game.Do("click Core.ClosePopUp");
            Assert.EndsWith("POPUP closed", game.Text.Trim());
            // The timer text ends in a slash, which is removed before parsing.
            int before = int.Parse(game.Show("timertext").TrimEnd('/'));
            // The empty line only adds a frame, because an empty command does nothing. The = quick
            // key is expected to add at least 10 to the timer.
            game.Do("key q", "key =", "");
            Assert.True(int.Parse(game.Show("timertext").TrimEnd('/')) >= before + 10);

            game.Clear();
            // Opened directly on Core with a lifetime of 2; the popup is printed at the end of the
            // next frame.
            game.Core.openPopUp("short note", 2);
            game.Run(0.1);
            Assert.Contains("POPUP: short note", game.Text);
            Assert.DoesNotContain("POPUP closed", game.Text);
            // Two more game seconds must be enough for the popup to close by itself.
            game.Run(2);
            Assert.Contains("POPUP closed", game.Text);
        }
    }
}
