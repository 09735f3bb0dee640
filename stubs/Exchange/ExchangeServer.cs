// A small working replacement of the exchange's public and trade API, and a plain stand-in for
// the maker's update channel, on 127.0.0.1. State comes from a JSON data file: pairs with their
// limits, volume and order books, one account (key, secret, funds), and the update channel's
// version and content. Orders are matched against the books with a 0.2 % fee taken in the
// quote currency, funds are held for open orders and released on cancel, and every trade call is
// checked for its key, signature and nonce. Replies keep the exchange's field order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

public class ExchangeServer : IDisposable
{
    public class Pair
    {
        public decimal MinPrice, MaxPrice, MinAmount, MinTotal, Volume;
        public bool Hidden;
        public List<decimal[]> Asks = new List<decimal[]>(), Bids = new List<decimal[]>();
    }

    public class Order
    {
        public long Id;
        public string Pair, Type;
        public decimal StartAmount, Amount, Rate, Held;
        public int Status; // 0 open, 1 filled, 2 cancelled, 3 cancelled after a part was filled
        public long Created;
    }

    const decimal Fee = 0.002m;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly HttpListener listener = new HttpListener();
    readonly object gate = new object();
    long nextOrderId = 1001;

    public readonly Dictionary<string, Pair> Pairs = new Dictionary<string, Pair>();
    public readonly Dictionary<string, decimal> Funds = new Dictionary<string, decimal>();
    public readonly List<Order> Orders = new List<Order>();
    /// <summary>Every trade-API method called with a good key, signature and nonce, in order.</summary>
    public readonly List<string> Calls = new List<string>();
    public string Key, Secret, Version, Content;
    public long LastNonce;
    public int Port { get; }

    public ExchangeServer(string dataFile, int port)
    {
        Port = port;
        using (var doc = JsonDocument.Parse(File.ReadAllText(dataFile)))
        {
            var root = doc.RootElement;
            Version = root.GetProperty("version").GetString();
            Content = root.GetProperty("content").GetString();
            var account = root.GetProperty("account");
            Key = account.GetProperty("key").GetString();
            Secret = account.GetProperty("secret").GetString();
            foreach (var f in account.GetProperty("funds").EnumerateObject()) Funds[f.Name] = f.Value.GetDecimal();
            foreach (var p in root.GetProperty("pairs").EnumerateObject())
            {
                var v = p.Value;
                var pair = new Pair
                {
                    MinPrice = v.GetProperty("min_price").GetDecimal(),
                    MaxPrice = v.GetProperty("max_price").GetDecimal(),
                    MinAmount = v.GetProperty("min_amount").GetDecimal(),
                    MinTotal = v.GetProperty("min_total").GetDecimal(),
                    Volume = v.GetProperty("volume").GetDecimal(),
                    Hidden = v.TryGetProperty("hidden", out var h) && h.GetInt32() == 1,
                };
                foreach (var a in v.GetProperty("asks").EnumerateArray()) pair.Asks.Add(new[] { a[0].GetDecimal(), a[1].GetDecimal() });
                foreach (var b in v.GetProperty("bids").EnumerateArray()) pair.Bids.Add(new[] { b[0].GetDecimal(), b[1].GetDecimal() });
                pair.Asks.Sort((x, y) => x[0].CompareTo(y[0]));
                pair.Bids.Sort((x, y) => y[0].CompareTo(x[0]));
                Pairs[p.Name] = pair;
            }
        }
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        try { listener.Close(); } catch (ObjectDisposedException) { }
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception) { return; }
            try
            {
                string reply;
                using (var reader = new StreamReader(ctx.Request.InputStream))
                {
                    string body = reader.ReadToEnd();
                    lock (gate) reply = Handle(ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, body,
                        ctx.Request.Headers["Key"], ctx.Request.Headers["Sign"]);
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.ContentType = reply.StartsWith("<") ? "text/html" : "text/plain";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
        }
    }

    public static string Num(decimal d) => d.ToString("0.##########", Inv);

    static string Error(string message) => "{\"success\":0,\"error\":\"" + message + "\"}";

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    string Handle(string method, string path, string body, string key, string sign)
    {
        if (path.StartsWith("/tapi")) return method == "POST" ? TradeApi(body, key, sign) : Error("invalid method");
        if (path == "/api/3/info") return Info();
        if (path.StartsWith("/api/3/ticker/")) return PublicPairs(path.Substring(14), Ticker);
        if (path.StartsWith("/api/3/depth/")) return PublicPairs(path.Substring(13), Depth);
        if (path == "/en/market") return Market();
        if (path == "/updater/currex/syncversion.php") return Version;
        if (path == "/updater/currex/readcontent.php") return Content;
        return Error("not found");
    }

    string Info()
    {
        var parts = Pairs.Select(p => "\"" + p.Key + "\":{\"decimal_places\":8,\"min_price\":" + Num(p.Value.MinPrice) +
            ",\"max_price\":" + Num(p.Value.MaxPrice) + ",\"min_amount\":" + Num(p.Value.MinAmount) + ",\"min_total\":" +
            Num(p.Value.MinTotal) + ",\"hidden\":" + (p.Value.Hidden ? 1 : 0) + ",\"fee\":0.2}");
        return "{\"server_time\":" + Now + ",\"pairs\":{" + string.Join(",", parts) + "}}";
    }

    // An unknown pair is refused by name; hidden pairs are left out, and none left is an empty list.
    string PublicPairs(string list, Func<string, Pair, string> each)
    {
        var names = list.Split('-').Where(n => n != "").ToList();
        var unknown = names.FirstOrDefault(n => !Pairs.ContainsKey(n));
        if (unknown != null) return Error("Invalid pair name: " + unknown);
        var shown = names.Distinct().Where(n => !Pairs[n].Hidden).ToList();
        if (shown.Count == 0) return Error("Empty pair list");
        return "{" + string.Join(",", shown.Select(n => "\"" + n + "\":" + each(n, Pairs[n]))) + "}";
    }

    static string Ticker(string name, Pair p)
    {
        decimal buy = p.Bids.Count > 0 ? p.Bids[0][0] : 0, sell = p.Asks.Count > 0 ? p.Asks[0][0] : 0;
        return "{\"high\":" + Num(Math.Max(buy, sell)) + ",\"low\":" + Num(Math.Min(buy, sell)) + ",\"avg\":" + Num((buy + sell) / 2) +
            ",\"vol\":" + Num(p.Volume * buy) + ",\"vol_cur\":" + Num(p.Volume) + ",\"last\":" + Num(buy) + ",\"buy\":" + Num(buy) +
            ",\"sell\":" + Num(sell) + ",\"updated\":" + Now + "}";
    }

    static string Book(List<decimal[]> levels) => "[" + string.Join(",", levels.Select(l => "[" + Num(l[0]) + "," + Num(l[1]) + "]")) + "]";

    static string Depth(string name, Pair p) => "{\"asks\":" + Book(p.Asks) + ",\"bids\":" + Book(p.Bids) + "}";

    string Market()
    {
        var rows = new StringBuilder("<table>\n<tr><th>Pair</th><th>Price</th><th>Change</th><th>Volume</th></tr>\n");
        foreach (var p in Pairs.Where(p => !p.Value.Hidden).OrderByDescending(p => p.Value.Volume))
        {
            string shown = p.Key.ToUpperInvariant().Replace('_', '/');
            decimal last = p.Value.Bids.Count > 0 ? p.Value.Bids[0][0] : 0;
            rows.Append("<tr class='grey1'>\n<td width='20%'><a href='/en/trade/" + shown + "'>" + shown + "</a></td>\n<td>" + Num(last) +
                "</td>\n<td>0%</td>\n<td width='15%' data-sort='" + Num(p.Value.Volume) + "'>" + Num(p.Value.Volume) + "</td>\n</tr>\n");
        }
        return rows.Append("</table>").ToString();
    }

    string FundsJson(bool withOrders)
    {
        return "{" + string.Join(",", Funds.Select(f => "\"" + f.Key + "\":" + Num(f.Value + (withOrders ? Held(f.Key) : 0)))) + "}";
    }

    decimal Held(string coin) => Orders.Where(o => o.Status == 0 && Coin(o) == coin).Sum(o => o.Held);

    // The coin an open order holds: the quote for a buy, the traded coin for a sell.
    static string Coin(Order o) => o.Pair.Split('_')[o.Type == "buy" ? 1 : 0];

    string TradeApi(string body, string key, string sign)
    {
        if (key != Key) return Error("invalid key");
        using (var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(Secret)))
        {
            string expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
            if (sign != expected) return Error("invalid sign");
        }
        var form = body.Split('&').Where(s => s.Contains('=')).Select(s => s.Split('=', 2))
            .ToDictionary(s => Uri.UnescapeDataString(s[0]), s => Uri.UnescapeDataString(s[1].Replace('+', ' ')));
        if (!form.TryGetValue("nonce", out var n) || !long.TryParse(n, out long nonce) || nonce <= LastNonce)
            return Error("invalid nonce (has already been used)");
        LastNonce = nonce;
        form.TryGetValue("method", out var method);
        Calls.Add(method);
        switch (method)
        {
            case "getInfo":
                return "{\"success\":1,\"return\":{\"funds\":" + FundsJson(false) + ",\"funds_incl_orders\":" + FundsJson(true) +
                    ",\"rights\":{\"info\":1,\"trade\":1,\"deposit\":0,\"withdraw\":0},\"transaction_count\":0,\"open_orders\":" +
                    Orders.Count(o => o.Status == 0) + ",\"server_time\":" + Now + "}}";
            case "Trade": return Trade(form);
            case "OrderInfo":
                {
                    var o = Find(form);
                    if (o == null) return Error("invalid order_id");
                    return "{\"success\":1,\"return\":{\"" + o.Id + "\":{\"pair\":\"" + o.Pair + "\",\"type\":\"" + o.Type + "\",\"start_amount\":" +
                        Num(o.StartAmount) + ",\"amount\":" + Num(o.Amount) + ",\"rate\":" + Num(o.Rate) + ",\"timestamp_created\":" + o.Created +
                        ",\"status\":" + o.Status + "}}}";
                }
            case "CancelOrder":
                {
                    var o = Find(form);
                    if (o == null || o.Status != 0) return Error("invalid order_id");
                    Funds[Coin(o)] = Funds.GetValueOrDefault(Coin(o)) + o.Held;
                    o.Held = 0;
                    o.Status = o.Amount < o.StartAmount ? 3 : 2;
                    return "{\"success\":1,\"return\":{\"order_id\":" + o.Id + ",\"funds\":" + FundsJson(false) + "}}";
                }
            case "ActiveOrders":
                return OpenOrders(o => o.Pair == form.GetValueOrDefault("pair"));
            case "OrderList":
                return OpenOrders(o => form.GetValueOrDefault("pair", "all") == "all" || o.Pair == form["pair"]);
            default:
                return Error("invalid method");
        }
    }

    Order Find(Dictionary<string, string> form) =>
        long.TryParse(form.GetValueOrDefault("order_id"), out long id) ? Orders.FirstOrDefault(o => o.Id == id) : null;

    string OpenOrders(Func<Order, bool> which)
    {
        var open = Orders.Where(o => o.Status == 0 && which(o)).ToList();
        if (open.Count == 0) return "{\"success\":1}";
        return "{\"success\":1,\"return\":{" + string.Join(",", open.Select(o => "\"" + o.Id + "\":{\"pair\":\"" + o.Pair + "\",\"type\":\"" +
            o.Type + "\",\"amount\":" + Num(o.Amount) + ",\"rate\":" + Num(o.Rate) + ",\"timestamp_created\":" + o.Created + ",\"status\":0}")) + "}}";
    }

    static bool Parse(Dictionary<string, string> form, string name, out decimal value) =>
        decimal.TryParse(form.GetValueOrDefault(name), NumberStyles.Float, Inv, out value) && value > 0;

    string Trade(Dictionary<string, string> form)
    {
        string name = form.GetValueOrDefault("pair", ""), type = form.GetValueOrDefault("type");
        if (!Pairs.TryGetValue(name, out var pair) || pair.Hidden) return Error("Invalid pair name: " + name);
        if (type != "buy" && type != "sell") return Error("invalid type");
        if (!Parse(form, "rate", out decimal rate)) return Error("invalid rate");
        if (!Parse(form, "amount", out decimal amount)) return Error("invalid amount");
        if (rate < pair.MinPrice || rate > pair.MaxPrice) return Error("Price per unit is out of range");
        if (amount < pair.MinAmount) return Error("Amount is less than minimal amount " + Num(pair.MinAmount));
        if (rate * amount < pair.MinTotal) return Error("Total transaction amount is less than minimal total: " + Num(pair.MinTotal));
        string coin = name.Split('_')[0], quote = name.Split('_')[1];
        if (type == "sell" && Funds.GetValueOrDefault(coin) < amount)
            return Error("Insufficient funds in wallet of the first currency of the pair");
        if (type == "buy" && Funds.GetValueOrDefault(quote) < rate * amount * (1 + Fee))
            return Error("Insufficient funds in wallet of the second currency of the pair");

        decimal left = amount;
        var book = type == "buy" ? pair.Asks : pair.Bids;
        while (left > 0 && book.Count > 0 && (type == "buy" ? book[0][0] <= rate : book[0][0] >= rate))
        {
            decimal take = Math.Min(left, book[0][1]), price = book[0][0];
            if (type == "buy")
            {
                Funds[quote] = Funds.GetValueOrDefault(quote) - price * take * (1 + Fee);
                Funds[coin] = Funds.GetValueOrDefault(coin) + take;
            }
            else
            {
                Funds[coin] = Funds.GetValueOrDefault(coin) - take;
                Funds[quote] = Funds.GetValueOrDefault(quote) + price * take * (1 - Fee);
            }
            left -= take;
            book[0][1] -= take;
            if (book[0][1] <= 0) book.RemoveAt(0);
        }
        var order = new Order { Id = nextOrderId++, Pair = name, Type = type, StartAmount = amount, Amount = left, Rate = rate, Created = Now, Status = left > 0 ? 0 : 1 };
        if (left > 0)
        {
            order.Held = type == "buy" ? rate * left * (1 + Fee) : left;
            Funds[Coin(order)] -= order.Held;
        }
        Orders.Add(order);
        return "{\"success\":1,\"return\":{\"received\":" + Num(amount - left) + ",\"remains\":" + Num(left) + ",\"order_id\":" + order.Id +
            ",\"funds\":" + FundsJson(false) + "}}";
    }
}
