/*
 * Reply to a merchant query, carrying one merchant, a list of them, or both, plus a count.
 */
using System.Collections.Generic;

namespace backstage.Models.Users
{
    public class DepartmentsResponse
    {
        public int r { get; set; }
        public int uid { get; set; }
        /// <summary>
        /// m is object, so any JSON shape deserializes into it.
        /// </summary>
        public object m { get; set; }
        public string flags { get; set; }
        public int count { get; set; }
        public Department merchant { get; set; }
        public List<Department> merchants { get; set; }
    }
}
