// Stand-in for the store's web API (CPM_STORE_URL, paths under /cp/ as WPServer calls them) and
// for Stripe's API (CPM_BILLING_URL, paths under /v1/ as StripeService calls them through
// Stripe.net). Accounts, cards and purchases come from data/accounts.json; purchases and download
// counts recorded later live in memory. The billing stand-in never takes a payment: every charge
// and payment intent is declined.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns;

public class Card { public string token { get; set; } public string last4 { get; set; } public string brand { get; set; } public string exp { get; set; } }

public class Purchase
{
    public string SKU { get; set; }
    public int dl_count { get; set; }
    public string date_purchased { get; set; }
    public string price { get; set; }
    public string oder_id { get; set; }
    public int quantity { get; set; }
}

public class Account
{
    public int id { get; set; }
    public string username { get; set; }
    public string email { get; set; }
    public string password { get; set; }
    public string first_name { get; set; }
    public string last_name { get; set; }
    public string business_name { get; set; }
    public string vat_number { get; set; }
    public string customer { get; set; }
    public List<Card> cards { get; set; } = new();
    public List<Purchase> purchases { get; set; } = new();
    public HashSet<string> nonces = new();
}

public class Store
{
    readonly List<Account> accounts;
    readonly Packs packs;
    readonly Dictionary<string, JsonObject> billingObjects = new();
    int counter = 1000;

    public Store(string dataDir, Packs packs)
    {
        this.packs = packs;
        var doc = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "accounts.json")));
        accounts = doc["accounts"].Deserialize<List<Account>>();
    }

    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    object SignInInfo(Account a, string nonce) => new
    {
        id = a.id.ToString(), a.username, a.email, a.first_name, a.last_name, a.business_name,
        nonce, tokens = a.cards, a.vat_number
    };

    // The account named by user_id whose nonce was handed out by gettoken, else null.
    Account User(HttpRequest q)
    {
        var a = accounts.FirstOrDefault(x => x.id.ToString() == q.Query["user_id"]);
        return a != null && a.nonces.Contains(q.Query["nonce"].ToString()) ? a : null;
    }

    public void Map(WebApplication app)
    {
        var cp = app.MapGroup("/store/cp");
        cp.MapGet("/gettoken", (HttpRequest q) =>
        {
            lock (this)
            {
                var a = accounts.FirstOrDefault(x => string.Equals(x.email, q.Query["username"], StringComparison.OrdinalIgnoreCase)
                                                     && x.password == q.Query["password"]);
                if (a == null) return Results.Text("{\"error\":\"Missing!!! No account with that email and password\"}", "application/json");
                var nonce = Random(8);
                a.nonces.Add(nonce);
                return Results.Json(SignInInfo(a, nonce));
            }
        });
        cp.MapGet("/getcardinfo", (HttpRequest q) =>
        {
            var a = User(q);
            return a == null ? Results.Text("nouser") : Results.Json(SignInInfo(a, q.Query["nonce"]));
        });
        cp.MapGet("/cloudpacks_g", (HttpRequest q) =>
        {
            lock (this)
            {
                var a = User(q);
                return a == null ? Results.Text("nouser") : Results.Json(new { id = a.id, email = a.email, name = (a.first_name + " " + a.last_name).Trim(), cloudpacks = a.purchases });
            }
        });
        cp.MapGet("/cloudpacks_p", (HttpRequest q) =>
        {
            lock (this)
            {
                var a = User(q);
                if (a == null) return Results.Text("nouser");
                string sku = q.Query["SKU"];
                if (packs.Find(sku) == null) return Results.Text("error: unknown SKU " + sku);
                int.TryParse(q.Query["quantity"], out var quantity);
                var when = DateTime.TryParse(q.Query["date"], out var d) ? d : DateTime.Now;
                a.purchases.RemoveAll(p => p.SKU == sku);
                a.purchases.Add(new Purchase
                {
                    SKU = sku, dl_count = 3, price = q.Query["price"], oder_id = q.Query["order_id"],
                    quantity = quantity == 0 ? 1 : quantity, date_purchased = when.ToString("yyyy-MM-ddTHH:mm:ss")
                });
                return Results.Text("OK");
            }
        });
        cp.MapGet("/cloudpacks_p4", (HttpRequest q) =>
        {
            lock (this)
            {
                var a = User(q);
                if (a == null) return Results.Text("nouser");
                var p = a.purchases.FirstOrDefault(x => x.SKU == q.Query["SKU"]);
                if (p == null) return Results.Text("error: " + q.Query["SKU"] + " not purchased by this user");
                if (!int.TryParse(q.Query["dl_count"], out var n)) return Results.Text("error: dl_count is not a number");
                p.dl_count = n;
                return Results.Text("OK");
            }
        });
        // Opaque values: random base64 per user; the program reads them with its own key.
        cp.MapGet("/getstmetadata", (HttpRequest q) =>
            User(q) is { } a ? Results.Json(Opaque(a, "st")) : Results.Text("nouser"));
        cp.MapGet("/getmailjetmetadata", (HttpRequest q) =>
            User(q) is { } a ? Results.Json(new { u = Opaque(a, "u"), p = Opaque(a, "p") }) : Results.Text("nouser"));
        cp.MapGet("/logout", () => Results.Text("OK"));

        MapBilling(app);
    }

    readonly Dictionary<string, string> opaque = new();
    string Opaque(Account a, string kind)
    {
        lock (opaque)
        {
            var key = a.id + kind;
            if (!opaque.TryGetValue(key, out var v)) opaque[key] = v = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            return v;
        }
    }

    // ---- Billing (Stripe API shapes) ----

    static IResult StripeError(int status, string type, string message, string code = null, string decline = null)
    {
        var err = new JsonObject { ["type"] = type, ["message"] = message };
        if (code != null) err["code"] = code;
        if (decline != null) err["decline_code"] = decline;
        return Results.Json(new JsonObject { ["error"] = err }, statusCode: status);
    }

    static IResult Decline() => StripeError(402, "card_error", "Your card was declined. (billing stand-in: no payments are taken)", "card_declined", "generic_decline");

    static JsonObject CardJson(Card c) => new()
    {
        ["brand"] = c.brand, ["last4"] = c.last4,
        ["exp_month"] = int.Parse(c.exp.Split('/')[0]), ["exp_year"] = int.Parse(c.exp.Split('/')[1])
    };

    static string PmId(Card c) => "pm_" + c.token.Replace("src_", "");

    static JsonObject PaymentMethod(string id, Card c, string customer) => new()
    {
        ["id"] = id, ["object"] = "payment_method", ["type"] = "card", ["customer"] = customer, ["card"] = CardJson(c)
    };

    IEnumerable<(Account a, Card c)> AllCards() => accounts.SelectMany(a => a.cards.Select(c => (a, c)));

    JsonObject Create(string prefix, string obj, IFormCollection form)
    {
        lock (billingObjects)
        {
            var o = new JsonObject { ["id"] = $"{prefix}_standin_{++counter}", ["object"] = obj, ["livemode"] = false };
            // Copies only plain fields whose Stripe type is text or a number, so Stripe.net can read them back.
            foreach (var key in new[] { "name", "currency", "product", "customer", "description", "collection_method" })
                if (form.ContainsKey(key)) o[key] = form[key].ToString();
            if (long.TryParse(form["unit_amount"], out var amount)) o["unit_amount"] = amount;
            billingObjects[o["id"].ToString()] = o;
            return o;
        }
    }

    void MapBilling(WebApplication app)
    {
        var v1 = app.MapGroup("/billing/v1");
        v1.AddEndpointFilter(async (ctx, next) =>
        {
            var auth = ctx.HttpContext.Request.Headers.Authorization.ToString();
            // Any non-empty key after "Bearer " is accepted here. Stripe itself also answers 401
            // to keys it does not know.
            if (!auth.StartsWith("Bearer ") || auth.Length <= 7)
                return StripeError(401, "invalid_request_error", "You did not provide an API key.");
            return await next(ctx);
        });

        v1.MapGet("/sources/{id}", (string id) =>
        {
            var (a, c) = AllCards().FirstOrDefault(x => x.c.token == id);
            if (c == null) return StripeError(404, "invalid_request_error", $"No such source: '{id}'", "resource_missing");
            return Results.Json(new JsonObject
            {
                ["id"] = c.token, ["object"] = "source", ["type"] = "card", ["status"] = "chargeable",
                ["customer"] = a.customer, ["owner"] = new JsonObject { ["email"] = a.email }, ["card"] = CardJson(c)
            });
        });
        v1.MapGet("/payment_methods", (HttpRequest q) =>
        {
            var a = accounts.FirstOrDefault(x => x.customer == q.Query["customer"]);
            if (a == null) return StripeError(404, "invalid_request_error", $"No such customer: '{q.Query["customer"]}'", "resource_missing");
            var data = new JsonArray(a.cards.Select(c => (JsonNode)PaymentMethod(PmId(c), c, a.customer)).ToArray());
            return Results.Json(new JsonObject { ["object"] = "list", ["data"] = data, ["has_more"] = false, ["url"] = "/v1/payment_methods" });
        });
        v1.MapGet("/payment_methods/{id}", (string id) =>
        {
            var (a, c) = AllCards().FirstOrDefault(x => PmId(x.c) == id);
            if (c != null) return Results.Json(PaymentMethod(id, c, a.customer));
            lock (billingObjects)
                return billingObjects.TryGetValue(id, out var o) ? Results.Json(o)
                    : StripeError(404, "invalid_request_error", $"No such PaymentMethod: '{id}'", "resource_missing");
        });
        // Clone of a customer's payment method onto the connected account named in Stripe-Account.
        v1.MapPost("/payment_methods", (HttpRequest q, IFormCollection form) =>
        {
            var (a, c) = AllCards().FirstOrDefault(x => PmId(x.c) == form["payment_method"]);
            if (c == null) return StripeError(404, "invalid_request_error", $"No such PaymentMethod: '{form["payment_method"]}'", "resource_missing");
            var pm = Create("pm", "payment_method", new FormCollection(new()));
            pm["type"] = "card"; pm["card"] = CardJson(c); pm["account"] = q.Headers["Stripe-Account"].ToString();
            return Results.Json(pm);
        }).DisableAntiforgery();
        v1.MapPost("/tokens", (IFormCollection form) =>
        {
            string number = form["card[number]"];
            // Here any card number of 12 or more characters passes, with no further test of its
            // digits. Stripe itself rejects numbers that are not valid card numbers.
            if (string.IsNullOrEmpty(number) || number.Length < 12)
                return StripeError(402, "card_error", "Your card number is incorrect.", "incorrect_number");
            var t = Create("tok", "token", new FormCollection(new()));
            t["type"] = "card";
            t["card"] = new JsonObject { ["last4"] = number[^4..], ["exp_month"] = form["card[exp_month]"].ToString(), ["exp_year"] = form["card[exp_year]"].ToString(), ["name"] = form["card[name]"].ToString() };
            return Results.Json(t);
        }).DisableAntiforgery();
        v1.MapPost("/charges", () => Decline());
        v1.MapPost("/payment_intents", () => Decline());
        v1.MapPost("/transfers", () => StripeError(400, "invalid_request_error",
            "Insufficient funds in the platform balance. (billing stand-in: no payments are taken)", "balance_insufficient"));
        v1.MapPost("/products", (IFormCollection f) => Results.Json(Create("prod", "product", f))).DisableAntiforgery();
        v1.MapPost("/prices", (IFormCollection f) => Results.Json(Create("price", "price", f))).DisableAntiforgery();
        v1.MapPost("/invoiceitems", (IFormCollection f) => Results.Json(Create("ii", "invoiceitem", f))).DisableAntiforgery();
        v1.MapPost("/invoices", (IFormCollection f) =>
        {
            var inv = Create("in", "invoice", f);
            inv["status"] = "draft";
            return Results.Json(inv);
        }).DisableAntiforgery();
        v1.MapPost("/invoices/{id}/send", (string id) =>
        {
            lock (billingObjects)
            {
                if (!billingObjects.TryGetValue(id, out var inv))
                    return StripeError(404, "invalid_request_error", $"No such invoice: '{id}'", "resource_missing");
                inv["status"] = "open";
                return Results.Json(inv);
            }
        });
        // Every other path gets this 404 here, including endpoints such as /v1/customers that
        // Stripe itself serves.
        v1.Map("/{**rest}", (string rest, HttpRequest q) =>
            StripeError(404, "invalid_request_error", $"Unrecognized request URL ({q.Method}: /v1/{rest}). (billing stand-in)"));
    }
}
