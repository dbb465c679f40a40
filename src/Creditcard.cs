/*
 * Plain data classes that Newtonsoft.Json fills from the gateway's JSON replies in Program.
 * GetToken holds the single-use token reply and Transactions the transaction reply, and both nest
 * CreditCard, Link, Merchant and Datum objects. Properties are matched to JSON fields by name, so
 * any field a reply leaves out stays null, zero or false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Library;

namespace tornevia
{
    public class CreditCard
    {
        public string maskedCardNumber { get; set; }
        public string expiryDateMonth { get; set; }
        public string expiryDateYear { get; set; }
        public string cardScheme { get; set; }
        public string cardType { get; set; }
        public string cardholderName { get; set; }
        public double surchargePercentage { get; set; }
    }

    /// <summary>
    /// One entry of a reply's data list. Main reads only the message of the first entry.
    /// </summary>
    public class Datum
    {
        public string fieldName { get; set; }
        public string message { get; set; }
        public string fieldValue { get; set; }
    }

    public class Link
    {
        public string rel { get; set; }
        public string href { get; set; }
    }

    /// <summary>
    /// Main treats a non-null message or data as a failed token call and reports the error.
    /// </summary>
    public class GetToken
    {
        /// <summary>
        /// Sent as singleUseTokenId in the following transaction request, so the card details go
        /// only to the token call.
        /// </summary>
        public string singleUseTokenId { get; set; }
        public string paymentMethod { get; set; }
        public CreditCard creditCard { get; set; }
        public List<Datum> data { get; set; }
        public string message { get; set; }
        public List<Link> links { get; set; }
    }

    public class Merchant
    {
        public string merchantId { get; set; }
        public string merchantName { get; set; }
        public List<Link> links { get; set; }
    }

    public class Transactions
    {
        /// <summary>
        /// Main writes this value as TxID, along with status, responseCode and responseText, when
        /// the transaction succeeds.
        /// </summary>
        public long transactionId { get; set; }
        public string receiptNumber { get; set; }
        public string status { get; set; }
        public string responseCode { get; set; }
        public string responseText { get; set; }
        public string transactionType { get; set; }
        public string customerNumber { get; set; }
        public string customerName { get; set; }
        public string orderNumber { get; set; }
        public string currency { get; set; }
        public double principalAmount { get; set; }
        public double surchargeAmount { get; set; }
        public double paymentAmount { get; set; }
        public string paymentMethod { get; set; }
        public CreditCard creditCard { get; set; }
        public Merchant merchant { get; set; }
        public string transactionDateTime { get; set; }
        public string settlementDate { get; set; }
        public bool isVoidable { get; set; }
        public bool isRefundable { get; set; }
        public List<Link> links { get; set; }
        public string message { get; set; }
        public List<Datum> data { get; set; }
    }

}
