/*
 * A plain holder for database connection settings, with every value, the port included, kept as a
 * string.
 */
using System;

namespace RenneVex
{
    public class MySqlSetting
    {
        public String serverip { get; set; }
        public String port { get; set; }
        public String login_type { get; set; }
        public String userid { get; set; }
        public String password_aes { get; set; }
        public String password { get; set; }
    }
}
