/*
 * Merchant record as exchanged with the API, holding contact, tax and verification details.
 */
using System;

namespace backstage.Models.Users
{

    public class Department
    {
        /// <summary>
        /// These initializers give fallback values when a field isn't set; address defaults to the
        /// literal text "null", not a null reference.
        /// </summary>
        public string address { get; set; } = "null";
        public string country_id { get; set; } = "Taiwan";
        public string postcode { get; set; } = "123";
        public string phone { get; set; }
        public string fax { get; set; }
        public string vatid { get; set; }
        public int enabled { get; set; } = 1;
        public string name { get; set; }
        public string name_en { get; set; }
        /// <summary>
        /// Date fields left unset stay at DateTime.MinValue.
        /// </summary>
        public DateTime creation_date { get; set; }
        public DateTime VATID_verify { get; set; }
        public DateTime deposit_book_verify { get; set; }
        public DateTime vatdeposit_book_verify { get; set; }
        public DateTime user_natid_verify { get; set; }
        public DateTime enabled_transaction { get; set; }
        public string merchant_type { get; set; }
        public string merchant_level { get; set; }
        public int tts { get; set; }
        public int merchant_id { get; set; }
    }
}
