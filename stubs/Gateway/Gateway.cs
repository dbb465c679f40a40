// Stand-in of the card gateway's REST API, for running and testing here: it is not the real
// gateway. It serves single-use-tokens, transactions and transactions/{id}/void on 127.0.0.1,
// keeps its state in memory and computes every reply from the request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace Stubs
{
    public class Transaction
    {
        public long transactionId;
        public string transactionType, status, responseCode, responseText;
        public decimal principalAmount;
        [JsonIgnore] public decimal refunded;
        [JsonIgnore] public bool captured;
    }

    public class Gateway
    {
        HttpListener listener = new HttpListener();
        string publishableKey, secretKey;
        Dictionary<string, NameValueCollection> tokens = new Dictionary<string, NameValueCollection>();
        Dictionary<long, Transaction> transactions = new Dictionary<long, Transaction>();
        long lastId = 1000;

        static void Main(string[] args)
        {
            new Gateway(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Gateway stand-in on http://127.0.0.1:" + args[0] + "/rest/v1/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Gateway(int port, string publishableKey, string secretKey)
        {
            this.publishableKey = publishableKey;
            this.secretKey = secretKey;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/rest/v1/");
            listener.Start();
            new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        void Handle(HttpListenerContext context)
        {
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string path = context.Request.Url.AbsolutePath.Substring("/rest/v1/".Length);
            string auth = context.Request.Headers["Authorization"];
            Match isVoid = Regex.Match(path, @"^transactions/(\d{1,18})/void$");
            object reply;
            if (auth != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(path == "single-use-tokens" ? publishableKey : secretKey)))
                reply = Status(context, 401, new { message = "Invalid API key" });
            else if (path == "single-use-tokens")
                reply = Token(context, form);
            else if (path == "transactions")
                reply = Charge(context, form);
            else if (isVoid.Success && transactions.TryGetValue(long.Parse(isVoid.Groups[1].Value), out Transaction transaction))
                reply = Void(context, transaction);
            else
                reply = Status(context, 404, new { message = "Resource not found" });
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static object Status(HttpListenerContext context, int code, object reply)
        {
            context.Response.StatusCode = code;
            return reply;
        }

        static void Check(List<object> data, NameValueCollection form, string field, bool ok, string message)
        {
            if (!ok) data.Add(new { fieldName = field, message, fieldValue = form[field] });
        }

        static bool Luhn(string number)
        {
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1) digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return sum % 10 == 0;
        }

        object Token(HttpListenerContext context, NameValueCollection form)
        {
            string card = form["cardNumber"] ?? "";
            List<object> data = new List<object>();
            Check(data, form, "cardNumber", Regex.IsMatch(card, @"^\d{12,19}$") && Luhn(card), "Invalid card number");
            Check(data, form, "expiryDateMonth", Regex.IsMatch(form["expiryDateMonth"] ?? "", "^(0[1-9]|1[0-2])$"), "Invalid expiry month");
            Check(data, form, "expiryDateYear", Regex.IsMatch(form["expiryDateYear"] ?? "", @"^\d\d$"), "Invalid expiry year");
            Check(data, form, "cvn", Regex.IsMatch(form["cvn"] ?? "", @"^\d{3,4}$"), "Invalid cvn");
            Check(data, form, "cardholderName", !string.IsNullOrWhiteSpace(form["cardholderName"]), "Cardholder name missing");
            if (data.Count > 0) return Status(context, 422, new { data });
            string id = Guid.NewGuid().ToString();
            tokens[id] = form;
            return new
            {
                singleUseTokenId = id,
                paymentMethod = "creditCard",
                creditCard = new { maskedCardNumber = card.Substring(0, 6) + "..." + card.Substring(card.Length - 3), expiryDateMonth = form["expiryDateMonth"], expiryDateYear = form["expiryDateYear"], cardholderName = form["cardholderName"] }
            };
        }

        object Charge(HttpListenerContext context, NameValueCollection form)
        {
            string type = form["transactionType"];
            decimal amount;
            bool amountOk = decimal.TryParse(form["principalAmount"], NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0;
            long parentId;
            long.TryParse(form["parentTransactionId"], out parentId);
            Transaction parent = transactions.GetValueOrDefault(parentId);
            bool charge = type == "payment" || type == "preAuth";
            NameValueCollection card = charge ? tokens.GetValueOrDefault(form["singleUseTokenId"] ?? "") : null;
            List<object> data = new List<object>();
            Check(data, form, "transactionType", new[] { "payment", "preAuth", "capture", "refund" }.Contains(type), "Invalid transaction type");
            Check(data, form, "principalAmount", amountOk, "Amount not above 0");
            if (charge)
            {
                Check(data, form, "singleUseTokenId", card != null, "Token unknown or used");
                Check(data, form, "merchantId", !string.IsNullOrEmpty(form["merchantId"]), "Merchant missing");
            }
            else if (type == "capture")
            {
                Check(data, form, "parentTransactionId", parent != null && parent.transactionType == "preAuth" && parent.status == "approved" && !parent.captured, "Not an open approved preAuth");
                Check(data, form, "principalAmount", parent == null || amount <= parent.principalAmount, "Amount is above the preAuth");
            }
            else if (type == "refund")
            {
                Check(data, form, "parentTransactionId", parent != null && (parent.transactionType == "payment" || parent.transactionType == "capture") && parent.status == "approved", "Not an approved payment or capture");
                Check(data, form, "principalAmount", parent == null || amount <= parent.principalAmount - parent.refunded, "Amount is above what is left to refund");
            }
            if (data.Count > 0) return Status(context, 422, new { data });

            Transaction transaction = new Transaction { transactionId = ++lastId, transactionType = type, principalAmount = amount, status = "approved", responseCode = "00", responseText = "Approved" };
            if (charge)
            {
                tokens.Remove(form["singleUseTokenId"]);
                DateTime expiry = new DateTime(2000 + int.Parse(card["expiryDateYear"]), int.Parse(card["expiryDateMonth"]), 1).AddMonths(1);
                if (expiry <= DateTime.Today)
                {
                    transaction.status = "declined";
                    transaction.responseCode = "54";
                    transaction.responseText = "Expired card";
                }
            }
            if (type == "capture") parent.captured = true;
            if (type == "refund") parent.refunded += amount;
            transactions[transaction.transactionId] = transaction;
            return transaction;
        }

        object Void(HttpListenerContext context, Transaction transaction)
        {
            if (transaction.status != "approved" || transaction.refunded > 0)
                return Status(context, 422, new { data = new[] { new { fieldName = "transactionId", message = "Transaction cannot be voided", fieldValue = transaction.transactionId } } });
            transaction.status = "voided";
            return transaction;
        }
    }
}
