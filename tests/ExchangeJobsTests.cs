/*
 * Drives the program through its console against the local exchange server. Each test builds a
 * Game in a fresh temporary folder, waits for screen text with Until, types lines with Do, and
 * checks the screen, the log file, Core's lists or the server's record of calls. Several tests
 * restart the program with Open in the same folder, so what the first run saved is read back by
 * the second. The last test skips the program and posts to the server over HTTP, signing each body
 * itself.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>The jobs that talk to the exchange, against the replacement on a free local port.</summary>
public class ExchangeJobsTests
{
    /// <summary>
    /// Console lines for Do: "set" picks the active object whose name starts the rest of the line,
    /// and whatever follows that name becomes the field's text.
    /// </summary>
    public const string Key = "set InputField_APIKEY LOCALKEY01", Secret = "set InputField_APISECRET localsecret0123456789";

    /// <summary>A first run saves the key and secret; then the program starts again with them.</summary>
    internal static void StartWithSavedKey(Game game, params string[] firstRun)
    {
        // Waits for the start-up popup that asks for a key, so the key fields are in the scene
        // before they are typed into.
        game.Until("POPUP: You need to enter API Key");
        // Each line is typed in a frame of its own. The closing quit ends the first run before
        // Open builds the scene again, reading the prefs file in the same folder.
        game.Do(new[] { Key, Secret, "click Core.StartProgram" }.Concat(firstRun).Concat(new[] { "quit" }).ToArray());
        // Open resets the player and gives it a new screen, so from here on the screen holds only
        // the second run.
        game.Open();
    }

    [Fact]
    public void Start_up_loads_the_saved_settings_fetches_wallets_builds_the_list_and_starts_trading()
    {
        using (var game = new Game(exchange: true))
        {
            StartWithSavedKey(game, "set InputField_CurrencyName ltc", "click Core.UI_add_Curr");
            // The restart cycle gets 20 game seconds instead of Until's default of 10.
            game.Until("starting...", 20);
            Assert.Contains("codeversion: V1.9", game.Text);
            // IndexOf gives -1 for a missing line, which fails the All check. Sorted positions
            // equal to the found positions mean the four lines came in this order, judged by the
            // first place each one shows.
            string[] order = { "LeftTextBox: Balances:", "LeftTextBox: New Trade List:", "LeftTextBox: RESTARTING", "LeftTextBox: starting..." };
            var at = order.Select(s => game.Text.IndexOf(s)).ToList();
            Assert.True(at.All(i => i >= 0) && at.SequenceEqual(at.OrderBy(i => i)), string.Join(",", at));
            // The test expects the user's ltc joined by trx and zec.
            Assert.Equal(new[] { "ltc", "trx", "zec" }, game.Core.TradeList);
            // Because the key was saved in the first run, the second run must not ask for it
            // again.
            Assert.DoesNotContain("POPUP: You need to enter API Key", game.Text);
            Assert.Equal("LOCALKEY01", game.Show("InputField_APIKEY"));
        }
    }

    [Fact]
    public void Balances_are_listed_and_totalled_the_low_wallet_popup_shows_once_and_the_max_buy_amount_follows()
    {
        // setup runs before the server starts, so the waves wallet is empty from the first request
        // onward.
        using (var game = new Game(exchange: true, setup: x => x.Funds["waves"] = 0))
        {
            game.Until("POPUP: You need to enter API Key");
            // The first "key q" turns quick key mode on, as the local tests check, so "key p" is
            // then read as a quick key.
            game.Do("click Core.ClosePopUp", Key, Secret, "key q", "key p");
            game.Until("TOTALText: ");
            game.Until("POPUP: WAVES wallet is EMPTY");
            Assert.Contains("LeftTextBox: doge=5000.1235 ; eth=1.2345678 ; btc=0.051234547 ; ", game.Text);
            // Show clears the screen and types "show TOTALText", then reads the value after
            // "TOTALText = ". The " usd" suffix is cut before parsing.
            float total = float.Parse(game.Show("TOTALText").Replace(" usd", ""));
            Assert.InRange(total, 2759.2, 2759.3);
            // The precision of 3 rounds both sides to three decimals; a total of 2759.25, for
            // example, needs a max amount of about 275.925.
            Assert.Equal(total / 10, float.Parse(game.Show("InputField_maxAmount")), 3);

            game.Do("click Core.ClosePopUp");
            // Clearing the screen after closing the popup means the later check sees only the
            // second balance fetch.
            game.Clear();
            game.Do("click Core.GetBalances");
            game.Until("LeftTextBox: Balances:");
            // Half a game second gives any popup a chance to appear before the test asserts that
            // none was shown.
            game.Run(0.5);
            Assert.DoesNotContain("POPUP:", game.Text);
        }
    }

    [Fact]
    public void Wallet_values_price_every_wallet_in_the_comparison_currency()
    {
        using (var game = new Game(exchange: true))
        {
            game.Until("POPUP: You need to enter API Key");
            game.Do(Key, Secret, "click Core.GetBalances");
            game.Until("LeftTextBox: Balances:");
            game.Do("key q", "key v");
            game.Until("Retrieving Wallet Values in usd...");
            game.Run(0.5);
            // Log first writes an empty line through Debug. It opens Player.log with ReadWrite
            // sharing, so the file can be read while the program still holds it.
            string log = game.Log;
            Assert.Contains("doge BuyOrder: 0.1price * 5000.1235qty = 500.01236 usd", log);
            Assert.Contains("waves BuyOrder: 2price * 100.5677qty = 201.1354 usd", log);
            Assert.Contains("eth BuyOrder: 1000price * 1.2345678qty = 1234.5677 usd", log);
            Assert.Contains("btc BuyOrder: 20000price * 0.051234547qty = 1024.6909 usd", log);
        }
    }

    [Fact]
    public void Auto_trade_list_reads_the_market_page_leaves_out_banned_and_main_coins_and_keeps_its_length()
    {
        using (var game = new Game(exchange: true))
        {
            game.Until("POPUP: You need to enter API Key");
            game.Core.banList.Add("zec");
            // Set before the list is built: zec is banned and the length is 0, and the test then
            // expects only ltc.
            game.Do("set InputField_TradeLength 0", "click AutoList.changelists", "key q", "key a");
            game.Until("LeftTextBox: New Trade List:");
            Assert.Equal(new[] { "ltc" }, game.Core.TradeList);
            // The assertion right after Do needs NewList to have finished within the single frame
            // of its click. With zec banned, a length of 5 is expected to give just ltc and trx.
            game.Do("set InputField_TradeLength 5", "click AutoList.NewList");
            Assert.Equal(new[] { "ltc", "trx" }, game.Core.TradeList);
            game.Do("key l");
            Assert.Contains("LeftTextBox: ltc 0; trx 0; ", game.Text);
            Assert.Contains("LeftTextBox: Count: 2", game.Text);
        }
    }

    [Fact]
    public void Currency_info_downloads_the_minimum_order_list_and_loads_it()
    {
        using (var game = new Game(exchange: true))
        {
            game.Until("POPUP: You need to enter API Key");
            game.Clear();
            game.Do("key q", "key i");
            game.Until("LeftTextBox: Minimum Purchase List Loaded");
            Assert.Contains("Downloading Minimum Purchase Total List", game.Text);
            // The folder's minInfo.txt starts as a copy from the repository; after the download it
            // must be a single line in the server's pair format.
            var line = Assert.Single(File.ReadAllLines(Path.Combine(game.Dir, "Assets", "Resources", "minInfo.txt")));
            Assert.Contains("\"ltc_btc\":{\"decimal_places\":8,\"min_price\":0.00000001", line);
        }
    }

    [Fact]
    public void Update_channel_says_up_to_date_and_a_higher_version_shows_the_notice_then_quits()
    {
        using (var game = new Game(exchange: true))
        {
            // The version check runs even before a key is entered.
            game.Until("LeftTextBox: Version Up to Date");
            // Raised on the running server before the restart, so only the second run sees a newer
            // version.
            game.Exchange.Version = "2.0";
            StartWithSavedKey(game);
            game.Until("POPUP: THIS VERSION IS OUT OF DATE. PLEASE DOWNLOAD NEW VERSION");
            Assert.True(GameObject.Find("Button_UpdatePC").activeInHierarchy);
            game.Until("starting...", 20);
            Assert.False(Player.ended);
            // After the program has started, 60 more game seconds must be enough for it to quit by
            // itself.
            game.Run(60);
            Assert.True(Player.ended);
        }
    }

    [Fact]
    public void Update_channel_content_adds_remote_pairs_and_a_quit_in_it_quits()
    {
        // Three entries of pair;value, split by commas: a new ltc_btc, a second ltc_btc value and
        // a trx_btc.
        using (var game = new Game(exchange: true, setup: x => x.Content = "ltc_btc;0.0031,ltc_btc;0.003,trx_btc;0.000004"))
        {
            game.Until("LeftTextBox: Version Up to Date");
            game.Run(0.5);
            string log = game.Log;
            Assert.Contains("Added New U_pair: ltc_btc , 0.0031", log);
            Assert.Contains("Updated Existing U_pair: ltc_btc + 0.003", log);
            Assert.Contains("ltc_btc,0.003,0.0031", log);
            // 0.000004 appears as 4E-06 because that is how .NET formats such a small number by
            // default.
            Assert.Contains("trx_btc,4E-06", log);
            Assert.False(Player.ended);

            // Changed on the live server, then the program is restarted so that its update check
            // reads the new content.
            game.Exchange.Content = "quit now";
            game.Open();
            game.Run(1);
            Assert.True(Player.ended);
        }
    }

    [Fact]
    public void Open_orders_are_asked_for_at_start_up_and_at_each_restart()
    {
        using (var game = new Game(exchange: true))
        {
            StartWithSavedKey(game);
            // Clears the first run's calls; Open runs no frame, so nothing from the second run has
            // been recorded yet.
            game.Exchange.Calls.Clear();
            game.Until("RESTARTING", 20);
            // Only the first three calls are compared, in order: open orders, then account info,
            // then open orders again at the restart.
            Assert.Equal(new[] { "OrderList", "getInfo", "OrderList" }, game.Exchange.Calls.Take(3));
        }
    }

    static string Post(ExchangeServer x, string body, string secret)
    {
        using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(secret)))
        using (var client = new HttpClient())
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + x.Port + "/tapi/") { Content = new StringContent(body) };
            request.Headers.Add("Key", x.Key);
            // The signature is the HMAC-SHA512 of the exact body, keyed with the secret and
            // written as lower-case hex, sent next to the Key header.
            request.Headers.Add("Sign", System.Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant());
            return client.Send(request).Content.ReadAsStringAsync().Result;
        }
    }

    [Fact]
    public void Exchange_refuses_a_bad_signature_an_old_nonce_and_a_sell_beyond_the_funds()
    {
        using (var game = new Game(exchange: true))
        {
            var x = game.Exchange;
            // This refusal must not use up nonce 5, since the correctly signed request with nonce
            // 5 on the next line is accepted.
            Assert.Equal("{\"success\":0,\"error\":\"invalid sign\"}", Post(x, "method=getInfo&nonce=5", "wrong"));
            Assert.StartsWith("{\"success\":1,", Post(x, "method=getInfo&nonce=5", x.Secret));
            // Sending nonce 5 again after it was accepted is refused.
            Assert.Contains("invalid nonce", Post(x, "method=getInfo&nonce=5", x.Secret));
            // Nonce 6 passes the nonce check, so the refusal here comes from the wallet: the sell
            // of 1 ltc is more than the funds hold.
            Assert.Equal("{\"success\":0,\"error\":\"Insufficient funds in wallet of the first currency of the pair\"}",
                Post(x, "method=Trade&pair=ltc_btc&type=sell&rate=0.003&amount=1&nonce=6", x.Secret));
        }
    }
}
