/*
 * User account data as exchanged with the API, plus email and phone records.
 */
using System;
using System.Collections.Generic;

namespace backstage.Models.Users
{
    public class User
    {
        public int id { get; set; }
        public int uid { get; set; }
        public string name { get; set; }
        public string name_en { get; set; }
        public string username { get; set; }
        /// <summary>
        /// pwd, password and newPassword are three separate fields with no link between them here.
        /// </summary>
        public string pwd { get; set; }
        public string password { get; set; }
        public string newPassword { get; set; }
        public List<emaildata> email { get; set; }
        public int locked { get; set; }
        /// <summary>
        /// New instances start enabled with lang "zhg" unless these values are set.
        /// </summary>
        public int enabled { get; set; } = 1;
        public DateTime created_date { get; set; }
        public DateTime creation_date { get; set; }
        public DateTime birthdate { get; set; }
        public string marital_status { get; set; }
        public string lang { get; set; } = "zhg";
        public string gender { get; set; }
        public string education { get; set; }
        public string natid { get; set; }
        public bool isAdmin { get; set; }
        /// <summary>
        /// masks holds ids as ints, while masksText and masksSettingText are separate strings.
        /// </summary>
        public List<int> masks { get; set; }
        public string masksText { get; set; }
        public string masksSettingText { get; set; }
        /// <summary>
        /// Starts as a one-element array holding 0, not an empty array.
        /// </summary>
        public int[] admin_rold_id { get; set; } = new int[1];
        /// <summary>
        /// The allow_ fields are int flags, not bool like isAdmin.
        /// </summary>
        public int allow_decrypt { get; set; }
        public int allow_new { get; set; }
        public int allow_update { get; set; }
        public int allow_del { get; set; }
        public int default_mask_id { get; set; }
    }

    /// <summary>
    /// One email address of a user, with its id and type; phonedata has the same shape for phone
    /// numbers.
    /// </summary>
    public class emaildata
    {
        public int id { get; set; }
        public string email { get; set; }
        public string type { get; set; }
    }

    public class phonedata
    {
        public int id { get; set; }
        public string phone { get; set; }
        public string type { get; set; }
    }
}
