/*
 * Replies from login and single-user lookups; a login reply carries a token string.
 */
using System.Collections.Generic;
using backstage.Models.Users;

namespace backstage.Models.Users
{
    public class UserLogin
    {
        public int r { get; set; }
        public string token { get; set; }
        public string m { get; set; }
        public string flags { get; set; }
    }

    public class GetUserResponse
    {
        public int r { get; set; }
        public string m { get; set; }
        public User user { get; set; }
        /// <summary>
        /// This email list sits beside the user, separate from User.email.
        /// </summary>
        public List<emaildata> email { get; set; }
    }

}
