/*
 * Data holders for users, each with name, login, department and group list, plus the user, group
 * and per-user-group exceptions that accompany them; EntraIDElement gathers all four.
 */
using System.Collections.Generic;

namespace SyncAD.Model
{
    class EntraIDElement
    {
        public List<EntraIdUser> EntraIdUsers { get; set; }
        public List<UserGroupException> UserGroupsExceptions { get; set; }
        public GroupExceptions GroupExceptions { get; set; }
        public List<string> UserExceptions { get; set; }
    }

    public class EntraIdUser
    {
        public string FirstName { get; set; }
        public string SurName { get; set; }
        public string Login { get; set; }
        public string Department { get; set; }
        public List<string> Groups { get; set; }
    }

    public class UserGroupException
    {
        public string Login { get; set; }
        public string Group { get; set; }
    }

    /// <summary>
    /// Holds three separate string lists, sorted by the kind of match named on each.
    /// </summary>
    public class GroupExceptions
    {
        public List<string> Exact { get; set; }
        public List<string> Prefix { get; set; }
        public List<string> Suffix { get; set; }
    }
}
