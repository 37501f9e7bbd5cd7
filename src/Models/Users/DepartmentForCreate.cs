/*
 * Body for creating a merchant, with text defaults for optional fields.
 */
namespace backstage.Models.Users
{
    public class DepartmentForCreate
    {
        public int main_uid { get; set; } = 1;
        /// <summary>
        /// Several fields default to the literal text "null" rather than a null reference.
        /// </summary>
        public string address { get; set; } = "null";
        public string countryid { get; set; } = "Taiwan";
        public string postcode { get; set; } = "null";
        public string phone { get; set; } = "null";
        public string fax { get; set; }
        /// <summary>
        /// VATID_verify is a string here, unlike the DateTime field of the same name on Department.
        /// </summary>
        public string VATID_verify { get; set; }
        public string name { get; set; }
        public string name_en { get; set; } = "null";
        public int enabled { get; set; }
        public string merchant_type { get; set; }
        public string merchant_level { get; set; }
        public int tts { get; set; }
    }
}
