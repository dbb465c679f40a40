/*
 * Runs one card gateway request and writes its result as key=value lines to an output file. Main
 * reads its settings from c. For payment and preAuth it first trades the card details for a
 * single-use token using the publish key, then posts the transaction with the secret key. A void
 * is posted against an existing txid instead. ReadReply parses each reply, and every failure goes
 * through ReportError, which overwrites the same file and ends the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RestSharp;
using Library;
using Newtonsoft.Json;

namespace tornevia
{
    class Program
    {

        /// <summary>
        /// Each row holds four strings: a key that Main later reads from c, a one-letter flag, a
        /// value and a label.
        /// </summary>
        static string[,] parameters =
        {
            {"path","o",@".\","path" },
            {"output","o","sp-response.txt","output filename" },
            {"ref","o","","Valrovan Reference or their txid" },
            {"customer_no","o","","1234" },
            {"card_name","o","","Name" },
            {"txtype","m","","payment" },
            {"merchant","o","","Merchant ID" },
            {"card","o","",   "Card Number" },
            {"expiry_month","o","","Expiry Month" },
            {"expiry_year","o","",  "Expiry Year"  },
            {"cvv","o","","cvv" },
            {"amount","o","0","Dollars" },
            {"publish_key","o","" , " Published Key" },
            {"txid","o","","parent transaction Id" },
            {"secret_key","m","", "Secret Key" },
            {"url","o","https://api.payway.com.au/rest/v1/","Gateway URL" },
        };

        /// <summary>
        /// Shared by Main and ReportError, so c["output"] must be resolved to a full path before
        /// any error can be written.
        /// </summary>
        static Dictionary<string, string> c = null;

        static int Main(string[] args)
        {
            c = G.getParameters(args, parameters);

            string path = G.getExecutablePath();
            if (c.ContainsKey("path")) path = c["path"];
            // For example, C:\data becomes C:\data\, and the default output then resolves to
            // C:\data\sp-response.txt. Where the separator is /, each backslash in path becomes /.
            if (!path.EndsWith(@"\")) path += @"\";
            c["output"] = Path.Combine(path.Replace('\\', Path.DirectorySeparatorChar), c["output"]);

            G log = new G("payway", "payway.txt", c["path"]);

            if (c.ContainsKey("error"))
            {
                log.WriteLog(c["error"]);
                ReportError(3, c["error"]);
                return 0;
            }

            RestClient client = null;
            RestRequest request = null;
            IRestResponse response = null;
            GetToken getToken = null;

            // Only payment and preAuth need a token. The card fields are form-posted, with the
            // publish key alone Base64-encoded as the Basic credential.
            if (c["txtype"] == "payment" || c["txtype"] == "preAuth")
            {
                client = new RestClient(c["url"] + "single-use-tokens");
                client.Timeout = -1;
                request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", "Basic " + Base64Encode(c["publish_key"]));
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("paymentMethod", "creditCard");
                request.AddParameter("cardNumber", c["card"]);
                request.AddParameter("expiryDateMonth", c["expiry_month"]);
                request.AddParameter("expiryDateYear", c["expiry_year"]);
                request.AddParameter("cvn", c["cvv"]);
                request.AddParameter("cardholderName", c["card_name"]);
                response = client.Execute(request);
                Console.WriteLine(response.Content);
                getToken = ReadReply<GetToken>(response);

                if (getToken.message != null)
                {
                    ReportError(0, getToken.message);
                    return -1;
                }

                // The first data entry's message is the text that gets reported.
                if (getToken.data != null)
                {
                    ReportError(0,getToken.data[0].message);
                    return -1;
                }
            }

            // A void goes to transactions/{txid}/void, so txid must name the transaction being
            // voided.
            if (c["txtype"]=="void")
            {
                client = new RestClient(c["url"] + "transactions/" + c["txid"] + "/void");
            }
            else
                client = new RestClient(c["url"] + "transactions");

            client.Timeout = -1;
            request = new RestRequest(Method.POST);
            request.AddHeader("Authorization", "Basic " + Base64Encode(c["secret_key"]));
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");

            // A void sends no form fields. Payment and preAuth add the token from the first call
            // and a fixed aud currency. Capture and refund name their parent through txid.
            if (c["txtype"]!="void")
            {
                request.AddParameter("transactionType", c["txtype"]);
                request.AddParameter("principalAmount", c["amount"]);
                request.AddParameter("orderNumber", c["ref"]);

                if (c["txtype"] == "payment" || c["txtype"] == "preAuth")
                {
                    request.AddParameter("singleUseTokenId", getToken.singleUseTokenId);
                    request.AddParameter("customerNumber", c["customer_no"]);
                    request.AddParameter("merchantId", c["merchant"]);
                    request.AddParameter("currency", "aud");
                }

                if (c["txtype"] == "capture" || c["txtype"] == "refund")
                {
                    request.AddParameter("parentTransactionId", c["txid"]);
                }
            }


            response = client.Execute(request);
            Console.WriteLine(response.Content);
            Transactions transaction = ReadReply<Transactions>(response);
            if (transaction.message != null)
            {
                ReportError(0, transaction.message);
                return 0;
            }
            if (transaction.data != null)
            {
                ReportError(0, transaction.data[0].message);
                return -1;
            }

            // Opened with append set to false, so an earlier run's result file is replaced.
            StreamWriter output = new StreamWriter(c["output"], false);
            output.WriteLine("Status=" + transaction.status);
            output.WriteLine("StatusID=" + transaction.responseCode);
            output.WriteLine("Message=" + transaction.responseText);
            output.WriteLine("TxID=" + transaction.transactionId.ToString());
            output.Close();

            return 0;
        }
        public static string Base64Encode(string plainText)
        {
            // The UTF-8 bytes are encoded as standard Base64, so "ab" gives "YWI=".
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Reads the gateway's JSON reply. A reply that is empty or not JSON, as when the gateway
        /// can't be reached, is reported as an error.
        /// </summary>
        private static T ReadReply<T>(IRestResponse response)
        {
            try
            {
                T reply = JsonConvert.DeserializeObject<T>(response.Content);
                // Empty content deserialises to null instead of throwing, so it falls through to
                // the error report just as a JsonException does.
                if (reply != null) return reply;
            }
            catch (JsonException)
            {
            }
            // The transport error message is preferred, and the HTTP status description is used
            // when there is none.
            ReportError(0, response.ErrorMessage ?? response.StatusDescription);
            return default;
        }

        private static void ReportError(int id, String Message)
        {
            // ErrorID is 3 for an error entry in c and 0 for gateway or reply failures. After
            // writing, Environment.Exit(-1) ends the process, so callers never continue past this
            // call.
            StreamWriter output = new StreamWriter(c["output"], false);
            output.WriteLine("Status=ERROR");
            output.WriteLine("ErrorID=" + id.ToString());
            output.WriteLine("Message=" + Message);
            output.Close();

            Environment.Exit(-1);

        }



    }
}
