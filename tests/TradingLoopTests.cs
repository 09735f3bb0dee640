/*
 * Drives the trading loop end to end against a simulated exchange and checks what it prints, which
 * orders it places and how wallet funds change. Each test builds a Game, configures it with text
 * commands passed to Do, and waits on printed text with Until before asserting on game.Text,
 * game.Log, the exchange's orders and funds, and lists kept on game.Core. Most tests start through
 * ExchangeJobsTests.StartWithSavedKey; the rest enter the key and secret at the API key popup
 * themselves. The expected numbers follow from the exchange's book data, for example ltc asked at
 * 0.003 btc and bid at 0.0615 eth, with btc at 20000 usd and eth at 1000 usd.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The price loop against the replacement: passes, trades, reserves, restarts and pruning.</summary>
public class TradingLoopTests
{
    /// <summary>
    /// A 100 usd cap is 0.005 btc at 20000 usd, enough for one 60 usd ltc buy at 0.003 btc.
    /// </summary>
    const string MaxAmount = "set InputField_maxAmount 100";

    /// <summary>
    /// Filters the exchange's orders to one pair. Tests assert on the order in which orders were
    /// placed, so the filter keeps that order.
    /// </summary>
    static ExchangeServer.Order[] Orders(Game game, string pair) => game.Exchange.Orders.Where(o => o.Pair == pair).ToArray();

    /// <summary>
    /// Gives the wallet the given ltc, then starts with a forced ltc reserve priced in usd at the
    /// given price. The remove flag sets Toggle_RemoveReserves, which decides whether a sold
    /// reserve also drops the coin from the lists.
    /// </summary>
    static void Reserve(Game game, decimal ltc, string price, bool remove)
    {
        game.Exchange.Funds["ltc"] = ltc;
        ExchangeJobsTests.StartWithSavedKey(game, "set InputField_ReservesCUR_Force ltc", "set InputField_ReservesBASE_Force (1) usd",
            "set InputField_ReservesVALUE_Force (2) " + price, "click Core.ForceAddReserves", "toggle Toggle_RemoveReserves " + (remove ? "on" : "off"));
    }

    [Fact]
    public void A_pass_prints_the_main_coin_rates_and_the_routes_and_moves_the_profit_counts()
    {
        using (var game = new Game(exchange: true))
        {
            game.Until("POPUP: You need to enter API Key");
            // A 2.4% margin sits between the two routes' profits, so exactly one of them
            // qualifies.
            game.Do(ExchangeJobsTests.Key, ExchangeJobsTests.Secret, "set InputField_ProfitMargin 2.4", "click Core.UpdateProfitMargin", "key q", "key a");
            game.Until("LeftTextBox: New Trade List:");
            game.Do("click Core.StopProgram", "key p");
            game.Until("Pre Trades");
            foreach (var rate in new[] { "btc = 20000 usd", "eth = 1000 usd", "doge = 0.1 usd", "waves = 2 usd" }) Assert.Contains(rate, game.Text);
            // Buying one ltc costs 0.003 btc, which is 60 usd, and selling it brings 0.0615 eth,
            // which is 61.5 usd. The profit is 1.5 / 61.5, or 2.4390242%, measured against the
            // sell value.
            Assert.Contains("RightTextBox: BUY ltc_btc > SELL ltc_eth 2.4390242%", game.Text);
            Assert.Contains("RightTextBox: BUY ltc_doge > SELL ltc_eth 2.3414674%", game.Text);
            Assert.Contains("highesttext: 2.4390242%", game.Text);
            Assert.Contains("Possilbe Trade: ltc_btc > ltc_eth", game.Text);
            // The doge route at 2.3414674% is under the 2.4% margin, so it is printed but not
            // offered as a trade.
            Assert.DoesNotContain("Possilbe Trade: ltc_doge > ltc_eth", game.Text);
            Assert.Contains("Starting Trades / Deals: 1", game.Text);
            Assert.True(game.Core.autolist.profitCount["ltc"] > 12);
        }
    }

    [Fact]
    public void A_route_over_the_margin_is_bought_and_sold_on_the_exchange_and_logged()
    {
        using (var game = new Game(exchange: true))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount");
            game.Until("RightTextBox: Remains: 0", 30);
            var buy = Orders(game, "ltc_btc").Single();
            var sell = Orders(game, "ltc_eth").Single();
            // The buy is placed at the ask rate of 0.003.
            Assert.Equal(("buy", 1m, 0.003m, 1), (buy.Type, buy.StartAmount, buy.Rate, buy.Status));
            Assert.Equal(("sell", 1m, 0.061254002m, 1), (sell.Type, sell.StartAmount, sell.Rate, sell.Status));
            // The buy takes 0.003 btc plus a 0.2% fee, that is 0.003 × 1.002, out of the starting
            // btc.
            Assert.Equal(0.05123456m - 0.003m * 1.002m, game.Exchange.Funds["btc"]);
            // The eth credit is the 0.0615 book bid less 0.2%, even though the order's own rate is
            // the lower 0.061254002.
            Assert.Equal(1.23456789m + 0.0615m * 0.998m, game.Exchange.Funds["eth"]);
            Assert.Equal(0m, game.Exchange.Funds["ltc"]);
            game.Do("click Core.DisplayLog");
            Assert.Contains("LeftTextBox: Bought 1 ltc_btc for 0.003 + 0.003 ", game.Text);
            Assert.Contains("LeftTextBox: Sold 1 ltc_eth for 0.061254002 + 0.061254002 2.0479984% ", game.Text);
        }
    }

    [Fact]
    public void Book_levels_under_the_minimum_total_are_bought_at_the_next_rate_and_the_sell_total_counts_the_bought_quantity()
    {
        using (var game = new Game(exchange: true, setup: x =>
        {
            // The new top ask level is worth 0.0029 × 0.01 btc, which is under the minimum total.
            // Its 0.01 ltc is therefore bought at the next rate, 0.003, giving 1.01 ltc.
            x.Pairs["ltc_btc"].Asks.Insert(0, new[] { 0.0029m, 0.01m });
            x.Pairs["ltc_eth"].Bids.Insert(0, new[] { 0.0616m, 0.001m });
        }))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount");
            game.Until("RightTextBox: Remains: 0", 30);
            var buy = Orders(game, "ltc_btc").Single();
            Assert.Equal((0.003m, 1.01m, 1), (buy.Rate, buy.StartAmount, buy.Status));
            // The sell total is 0.0615 × 1.01 = 0.062115, so it uses the quantity actually bought
            // rather than one coin.
            Assert.Contains("RightTextBox: SELL ltc_eth at 0.0615 X 2.001qty = 0.062115", game.Text);
        }
    }

    [Fact]
    public void A_sell_that_only_partly_fills_is_waited_on_cancelled_and_the_rest_goes_to_reserves()
    {
        using (var game = new Game(exchange: true))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount", "toggle Toggle_Wait2 on");
            // The script waits until only the buy exists, then thins the eth bid to 0.4 so the
            // coming sell can fill only part of its one ltc.
            Assert.True(Player.RunUntil(() => game.Exchange.Orders.Count == 1, 30));
            game.Exchange.Pairs["ltc_eth"].Bids[0][1] = 0.4m;
            game.Until("LeftTextBox: ltc Added to reserves", 30);
            Assert.Contains("Canceling sell Order", game.Text);
            var sell = Orders(game, "ltc_eth").Single();
            // After the cancel, 0.6 of the 1 ltc is left unsold, and that 0.6 stays in the wallet
            // as the reserve.
            Assert.Equal((1m, 0.6m, 3), (sell.StartAmount, sell.Amount, sell.Status));
            Assert.Equal(0.6m, game.Exchange.Funds["ltc"]);
            Assert.Contains("RightTextBox: Sold: 0.39999998", game.Text);
            game.Do("click Core.Display_Reserves");
            Assert.Contains("LeftTextBox: ltc 60 usd", game.Text);
        }
    }

    [Fact]
    public void A_reserve_whose_bid_beats_its_price_is_sold_and_removed_from_reserves()
    {
        using (var game = new Game(exchange: true))
        {
            Reserve(game, 1.23456789m, "55", remove: false);
            game.Until("LeftTextBox: Reserves removed ltc", 30);
            var sell = Orders(game, "ltc_btc").Single();
            // The 1.23456789 ltc is cut to seven decimals, 1.2345678, which leaves 0.00000009 in
            // the wallet. The bid of 0.003 btc, or 60 usd, beats the 55 usd reserve price.
            Assert.Equal(("sell", 1.2345678m, 0.002988m, 1), (sell.Type, sell.StartAmount, sell.Rate, sell.Status));
            Assert.Equal(0.00000009m, game.Exchange.Funds["ltc"]);
            // With remove off, a sold reserve is not banned.
            Assert.DoesNotContain("ltc", game.Core.banList);
            game.Do("click Core.DisplayLog");
            Assert.Contains("LeftTextBox: Reserves Sold All 1.2345678 ltc_btc for 0.002988 ", game.Text);
        }
    }

    [Fact]
    public void A_sold_reserve_with_remove_reserves_on_takes_the_coin_off_every_list()
    {
        using (var game = new Game(exchange: true))
        {
            Reserve(game, 1.23456789m, "55", remove: true);
            game.Until("LeftTextBox: Removed Currency:ltc", 30);
            Assert.Contains("ltc", game.Core.banList);
            Assert.DoesNotContain("ltc", game.Core.TradeList);
        }
    }

    [Fact]
    public void A_reserve_sell_refused_for_lack_of_funds_asks_for_less_on_the_next_pass()
    {
        using (var game = new Game(exchange: true))
        {
            // A 62 usd price is above the 60 usd bid, so the first pass reports the profit as too
            // low.
            Reserve(game, 1.23456789m, "62", remove: false);
            game.Until("RightTextBox: ltc_btc Profit too low", 30);
            // Funds fall just below the 1.2345678 that will be asked, while the bid rises to
            // 0.0033, which is 66 usd. The sell is then attempted and refused.
            game.Exchange.Funds["ltc"] = 1.2345677m;
            game.Exchange.Pairs["ltc_btc"].Bids[0][0] = 0.0033m;
            game.Until("Insufficient funds in wallet of the first currency of the pair", 30);
            game.Until("LeftTextBox: Reserves removed ltc", 30);
            // The retry asks 0.0000001 less, 1.2345676, which fits under the reduced 1.2345677
            // funds.
            Assert.Equal(1.2345676m, Orders(game, "ltc_btc").Single().StartAmount);
        }
    }

    [Fact]
    public void A_reserve_is_not_sold_when_its_bid_beats_its_price_by_less_than_0_4_percent()
    {
        using (var game = new Game(exchange: true))
        {
            // At 59.7 usd the bid of about 60 usd is only slightly higher, so the pass reports the
            // profit as too low and places no sell.
            Reserve(game, 1.23456789m, "59.7", remove: false);
            game.Until("RightTextBox: ltc_btc Profit too low 0.3", 30);
            game.Until("End Reserves");
            Assert.Empty(Orders(game, "ltc_btc"));
        }
    }

    [Fact]
    public void Minimum_totals_downloaded_with_key_i_replace_the_bundled_ones()
    {
        // A 0.01 btc minimum total makes the 0.003 btc ltc buy too small once the downloaded
        // minimums replace the bundled ones.
        using (var game = new Game(exchange: true, setup: x => x.Pairs["ltc_btc"].MinTotal = 0.01m))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount");
            game.Until("LeftTextBox: Minimum Purchase List Loaded");
            // Clearing comes first so that the second wait matches the reload triggered by key i
            // and not the first load.
            game.Clear();
            game.Do("key q", "key i");
            game.Until("LeftTextBox: Minimum Purchase List Loaded");
            game.Until("BUYING total is below the MINIMUM buy total", 30);
            game.Until("End Trades");
            Assert.Empty(Orders(game, "ltc_btc"));
        }
    }

    [Fact]
    public void Under_a_comma_decimal_culture_the_exchange_s_numbers_are_still_read()
    {
        var culture = CultureInfo.CurrentCulture;
        // Copies the invariant culture with a comma as decimal separator, so any parsing that
        // depends on the current culture would misread the exchange's dot-decimal numbers.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = comma;
        try
        {
            // The fractional trx volume has to be read correctly for trx to reach the trade list.
            using (var game = new Game(exchange: true, setup: x => x.Pairs["trx_btc"].Volume = 700.5m))
            {
                game.Until("POPUP: You need to enter API Key");
                game.Do(ExchangeJobsTests.Key, ExchangeJobsTests.Secret, "key q", "key a");
                game.Until("LeftTextBox: New Trade List:");
                Assert.Equal(new[] { "ltc", "trx", "zec" }, game.Core.TradeList);
                game.Do("click Core.StopProgram", "key p");
                game.Until("Pre Trades");
                Assert.Contains("doge = 0.1 usd", game.Text);
                Assert.Contains("RightTextBox: BUY ltc_btc > SELL ltc_eth 2.4390242%", game.Text);
            }
        }
        finally
        {
            // Restored in finally so a failed assertion cannot leave the comma culture set for
            // later tests.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Passes_repeat_restart_after_the_max_timer_switch_endpoints_and_stop()
    {
        using (var game = new Game(exchange: true))
        {
            ExchangeJobsTests.StartWithSavedKey(game, "set InputField_MAXTIMER 20", "click Core.setTimer");
            game.Until("starting...", 20);
            Assert.True(Player.RunUntil(() => game.Log.Contains("saletimer Restart"), 60));
            game.Until("timertext: 20/");
            var hosts = game.Log.Split('\n').Where(l => l.StartsWith("HTTP_request: https://www.")).Select(l => "https://" + l.Split('/')[2]).ToList();
            Assert.Equal(game.Core.exchangeURIs.OrderBy(h => h), hosts.Distinct().OrderBy(h => h));
            // Splitting on the marker gives one more piece than the number of occurrences, hence
            // the minus one.
            int passes = game.Log.Split("begin findprofits").Length - 1;
            Assert.True(passes >= 5, passes.ToString());

            game.Do("click Core.StopProgram");
            Assert.Contains("stopping...", game.Text);
            // This count and the later one use the same formula, so equal values mean no pass
            // began after the stop.
            int stopped = game.Log.Split("begin findprofits").Length;
            game.Run(20);
            Assert.Equal(stopped, game.Log.Split("begin findprofits").Length);
        }
    }

    [Fact]
    public void A_short_base_coin_is_counted_for_the_r_key()
    {
        using (var game = new Game(exchange: true, setup: x => x.Funds["btc"] = 0))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount");
            // With no btc, the ltc_btc buy cannot be funded, and key r then lists btc with
            // priority 1.
            game.Until("You Do Not Have Any BTC", 30);
            game.Do("key q", "key r");
            Assert.Contains("LeftTextBox: btc Priority:1", game.Text);
            Assert.Empty(Orders(game, "ltc_btc"));
        }
    }

    [Fact]
    public void A_short_base_coin_is_bought_from_the_heaviest_wallet_when_transfers_are_on()
    {
        // btc is emptied and eth is nearly emptied, and the doge bid is given 1000 depth, so the
        // doge sale can cover the missing btc.
        using (var game = new Game(exchange: true, setup: x => { x.Funds["btc"] = 0; x.Funds["eth"] = 0.01m; x.Pairs["doge_btc"].Bids[0][1] = 1000; }))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount", "toggle Toggle_AllowTransfers on");
            Assert.True(Player.RunUntil(() => Orders(game, "doge_btc").Length >= 1, 30));
            Assert.Empty(Orders(game, "eth_btc"));
            var transfer = Orders(game, "doge_btc")[0];
            Assert.Equal(("sell", 0.000005m, 1), (transfer.Type, transfer.Rate, transfer.Status));
            // To raise 0.003 btc at 0.000005 btc per doge takes 600 doge, and with the 0.2% fee
            // that is 601.2 doge, compared to three decimals.
            Assert.Equal(0.003m / 0.000005m * 1.002m, transfer.StartAmount, 3);
            Assert.True(Player.RunUntil(() => Orders(game, "ltc_btc").Length == 1, 30));
        }
    }

    [Fact]
    public void A_buy_under_the_minimum_total_is_not_placed()
    {
        using (var game = new Game(exchange: true))
        {
            // A 1 usd cap is 0.00005 btc, below the minimum buy total.
            ExchangeJobsTests.StartWithSavedKey(game, "set InputField_maxAmount 1", "click Core.ChangeMaxAmount");
            game.Until("BUYING total is below the MINIMUM buy total", 30);
            game.Until("End Trades");
            Assert.Empty(Orders(game, "ltc_btc"));
        }
    }

    [Fact]
    public void A_buy_is_cut_to_the_max_buy_amount()
    {
        using (var game = new Game(exchange: true))
        {
            ExchangeJobsTests.StartWithSavedKey(game, "set InputField_maxAmount 30", "click Core.ChangeMaxAmount");
            game.Until("RightTextBox: Remains: 0", 30);
            var buy = Orders(game, "ltc_btc").Single();
            Assert.Equal(0.003m, buy.Rate);
            // A 30 usd cap is 0.0015 btc. After the 0.2% fee, that buys 0.0015 × 0.998 / 0.003 =
            // 0.499 ltc.
            Assert.Equal(0.0015m * 0.998m / 0.003m, buy.StartAmount, 6);
        }
    }

    [Fact]
    public void Invalid_pairs_and_empty_pair_lists_remove_and_ban_the_coin_and_the_watchdog_restarts_the_stalled_loop()
    {
        using (var game = new Game(exchange: true, setup: x =>
        {
            // Only zec keeps a balance, and all zec pairs are hidden, so zec is held but has no
            // tradable pair.
            foreach (var k in x.Funds.Keys.ToList()) x.Funds[k] = 0;
            x.Funds["zec"] = 3.123m;
            foreach (var p in x.Pairs.Where(p => p.Key.StartsWith("zec"))) p.Value.Hidden = true;
        }))
        {
            game.Until("POPUP: You need to enter API Key");
            game.Do(ExchangeJobsTests.Key, ExchangeJobsTests.Secret, "key q", "key b");
            game.Until("LeftTextBox: zec=");
            game.Do("key v");
            game.Until("LeftTextBox: Trade List Cleaned", 20);
            Assert.Contains("LeftTextBox: Will Remove: zec", game.Text);
            Assert.Contains("LeftTextBox: Removed Currency:zec", game.Text);
            Assert.Contains("zec", game.Core.banList);

            game.Clear();
            // xyz is not a coin the exchange lists, so cleaning with key c removes and bans it.
            game.Do("set InputField_CurrencyName xyz", "click Core.UI_add_Curr", "key a");
            game.Until("LeftTextBox: New Trade List:");
            game.Do("key c");
            game.Until("LeftTextBox: Trade List Cleaned", 20);
            Assert.Contains("LeftTextBox: Will Remove: xyz", game.Text);
            Assert.Contains("xyz", game.Core.banList);

            // The 20-unit max timer goes with the later waits for "Retrieving Wallets..." and
            // "starting...", which follow the removal of abc.
            game.Do("set InputField_MAXTIMER 20", "click Core.setTimer", "set InputField_CurrencyName abc", "click Core.UI_add_Curr", "click Core.StartProgram");
            game.Until("LeftTextBox: Removed Currency:abc", 20);
            Assert.Contains("abc", game.Core.banList);
            Assert.DoesNotContain("abc", game.Core.User_TradeList);
            game.Clear();
            game.Until("LeftTextBox: Retrieving Wallets...", 40);
            game.Until("LeftTextBox: starting...", 20);
        }
    }

    [Fact]
    public void Remote_pairs_from_the_update_channel_are_traded_once_in_ascension_mode()
    {
        // The update channel supplies trx_btc twice, first with the buy rate 0.00000401 and then
        // with the sell rate 0.0000042.
        using (var game = new Game(exchange: true, setup: x => x.Content = "trx_btc;0.00000401,trx_btc;0.0000042"))
        {
            ExchangeJobsTests.StartWithSavedKey(game, MaxAmount, "click Core.ChangeMaxAmount", "set InputField_TradeLength 0", "click AutoList.changelists");
            Assert.True(Player.RunUntil(() => Orders(game, "trx_btc").Length == 2, 40), game.Text);
            var buy = Orders(game, "trx_btc")[0];
            var sell = Orders(game, "trx_btc")[1];
            Assert.Equal(("buy", 0.00000401m, 1), (buy.Type, buy.Rate, buy.Status));
            // The sell stays open with status 0 and reuses the bought quantity as its amount.
            Assert.Equal(("sell", 0.0000042m, 0, buy.StartAmount), (sell.Type, sell.Rate, sell.Status, sell.StartAmount));
            int passes = game.Log.Split("begin findprofits").Length;
            // Three or more further passes add no trx orders, so the remote pairs are traded only
            // once.
            Assert.True(Player.RunUntil(() => game.Log.Split("begin findprofits").Length > passes + 3, 40));
            Assert.Equal(2, Orders(game, "trx_btc").Length);
        }
    }
}
