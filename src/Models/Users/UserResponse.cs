/*
 * Replies from user listing and user creation calls.
 */
using System.Collections.Generic;

namespace backstage.Models.Users
{
    public class UserResponse
    {
        public int r { get; set; }
        public string m { get; set; }
        public int userCount { get; set; }
        /// <summary>
        /// Users holds a list and user a single record; either stays null when absent from the
        /// reply.
        /// </summary>
        public List<User> Users { get; set; }
        public User user { get; set; }
    }
    
    public class UserAddResponse
    {
        public int r { get; set; }
        public object m { get; set; }
        /// <summary>
        /// uid is a string here but an int on User.
        /// </summary>
        public string uid { get; set; }
        public string code_time { get; set; }
        public List<object> verifyEmail { get; set; }
        public string flags { get; set; }
    }
}
